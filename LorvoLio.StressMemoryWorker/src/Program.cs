/*
 * Runs a memory load in its own process and reports progress only through files. It reads its
 * options from the command line, then allocates the target amount in 64 MiB blocks and fills every
 * page of each block with a 4096-byte pattern. It checks the first --max-blocks blocks against
 * their patterns, then rewrites one block every 250 ms until a --stop or --complete file exists.
 * One WorkerResult object is changed in place and written out again after each step. At the end
 * the blocks are released, a final result is written, and the exit code is 1 only when an
 * allocation ran out of memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace LorvoLio.StressMemoryWorker
{
    /// <summary>
    /// The RAM load of the stress test, run apart from the app so that its memory goes back to the
    /// system when the process ends. The app talks to it only through files: this program rewrites
    /// the --result JSON as its state changes, and ends when the --stop or --complete file appears.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// 67,108,864 bytes per block; only the last block can be smaller, holding whatever is left
        /// of the target.
        /// </summary>
        private const int BlockSize = 64 * 1024 * 1024;
        /// <summary>
        /// Length of each fill pattern; Fill repeats it across a block and Verify compares page by
        /// page against it.
        /// </summary>
        private const int PageSize = 4096;

        private static int Main(string[] args)
        {
            Dictionary<string, string> options = ParseArgs(args);
            long targetBytes;
            // A missing or unparsable value leaves 0, so no block is allocated and the worker goes
            // straight to Ready with nothing verified.
            long.TryParse(GetOption(options, "--target-bytes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out targetBytes);
            int maxBlocks;
            // When the value is 0 or missing, Verify checks no block and reports that no check was
            // done.
            int.TryParse(GetOption(options, "--max-blocks"), NumberStyles.Integer, CultureInfo.InvariantCulture, out maxBlocks);
            bool randomPattern = string.Equals(GetOption(options, "--random-pattern"), "true", StringComparison.OrdinalIgnoreCase);
            string resultPath = GetOption(options, "--result");
            string stopPath = GetOption(options, "--stop");
            string completePath = GetOption(options, "--complete");

            WorkerResult result = new WorkerResult { Status = "Started" };
            WriteResult(resultPath, result);

            // Kept in step with blocks: patterns[i] is the pattern block i was filled with, which
            // Verify and the refill loop both rely on.
            List<byte[]> blocks = new List<byte[]>();
            List<byte[]> patterns = new List<byte[]>();
            // Block i gets seed + i, so with random patterns each block has its own bytes.
            int seed = Environment.TickCount;
            string endStatus = null;
            try
            {
                result.Status = "Allocating";
                WriteResult(resultPath, result);
                while (result.AllocatedBytes < targetBytes && endStatus == null)
                {
                    // Example: a 150 MiB target gives blocks of 64, 64 and 22 MiB; the cast cannot
                    // overflow because the size never exceeds BlockSize.
                    byte[] block = new byte[(int)Math.Min(BlockSize, targetBytes - result.AllocatedBytes)];
                    byte[] pattern = CreatePattern(randomPattern, seed + blocks.Count);
                    // Writing every byte puts real data in each page, so the memory is actually in
                    // use rather than only reserved.
                    Fill(block, pattern);
                    blocks.Add(block);
                    patterns.Add(pattern);
                    result.AllocatedBytes += block.Length;
                    UpdatePeak(result);
                    WriteResult(resultPath, result);
                    // Checked after every block, so a stop during allocation ends the loop and
                    // skips both verification and the running loop.
                    endStatus = ReadSignal(stopPath, completePath);
                }

                if (endStatus == null)
                {
                    Verify(blocks, patterns, maxBlocks, result);
                    result.Status = "Ready";
                    WriteResult(resultPath, result);
                }

                // Each pass writes the pattern into the next block again, so the pages stay in use
                // for as long as the test runs.
                int next = 0;
                while (endStatus == null)
                {
                    Thread.Sleep(250);
                    // With a zero target there are no blocks, so only the status and peak are
                    // refreshed.
                    if (blocks.Count > 0)
                    {
                        Fill(blocks[next], patterns[next]);
                        next = (next + 1) % blocks.Count;
                    }

                    result.Status = "Running";
                    UpdatePeak(result);
                    WriteResult(resultPath, result);
                    endStatus = ReadSignal(stopPath, completePath);
                }
            }
            catch (OutOfMemoryException ex)
            {
                // An allocation failure in either loop ends the run with Failed and keeps the
                // bytes already allocated in the result.
                endStatus = "Failed";
                result.Error = "Не удалось выделить память: " + ex.Message;
            }

            // Taken before the lists are cleared, so the final summary reports what was held.
            double allocatedGb = result.AllocatedBytes / 1024d / 1024d / 1024d;
            blocks.Clear();
            patterns.Clear();
            // The references are dropped first, then a collect, a wait for finalizers and a second
            // collect. This way the memory is returned before the final result says it was
            // released.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            // At this point endStatus can only be Stopped, Completed or Failed, since every loop
            // above runs until it is set.
            result.Status = endStatus;
            result.IsFinal = true;
            result.ReleaseSummary = "Выделенная память (" + allocatedGb.ToString("0.00", CultureInfo.GetCultureInfo("ru-RU")) + " ГБ) освобождена, процесс RAM-нагрузки завершён.";
            WriteResult(resultPath, result);
            return endStatus == "Failed" ? 1 : 0;
        }

        private static byte[] CreatePattern(bool random, int seed)
        {
            byte[] pattern = new byte[PageSize];
            if (random)
            {
                // The same seed always yields the same bytes, so a pattern can be rebuilt from its
                // seed.
                new Random(seed).NextBytes(pattern);
            }
            else
            {
                for (int i = 0; i < pattern.Length; i++)
                {
                    // 0x55 is 01010101 and 0xAA is 10101010 in binary, so neighbouring bits and
                    // bytes alternate.
                    pattern[i] = i % 2 == 0 ? (byte)0x55 : (byte)0xAA;
                }
            }

            return pattern;
        }

        private static void Fill(byte[] block, byte[] pattern)
        {
            for (int offset = 0; offset < block.Length; offset += pattern.Length)
            {
                // The last copy is cut short when the block is not a whole number of pages.
                // Example: a 5000-byte block gets 4096 bytes, then 904.
                Buffer.BlockCopy(pattern, 0, block, offset, Math.Min(pattern.Length, block.Length - offset));
            }
        }

        private static void Verify(List<byte[]> blocks, List<byte[]> patterns, int maxBlocks, WorkerResult result)
        {
            // A negative or zero maxBlocks makes the count 0 or less, so no block is checked.
            int count = Math.Min(maxBlocks, blocks.Count);
            for (int b = 0; b < count; b++)
            {
                byte[] block = blocks[b];
                byte[] pattern = patterns[b];
                for (int offset = 0; offset < block.Length; offset += pattern.Length)
                {
                    for (int i = 0; i < pattern.Length && offset + i < block.Length; i++)
                    {
                        if (block[offset + i] != pattern[i])
                        {
                            // Counts every mismatching byte, not every bad block.
                            result.VerificationErrors++;
                        }
                    }
                }

                // A block counts as verified even when it had mismatches.
                result.VerifiedBlocks++;
            }

            string checkedText = "Проверено блоков: " + result.VerifiedBlocks.ToString(CultureInfo.InvariantCulture) + " из " + blocks.Count.ToString(CultureInfo.InvariantCulture);
            result.VerificationSummary = result.VerifiedBlocks == 0
                ? "Проверка выделенной области RAM не выполнялась."
                : checkedText + (result.VerificationErrors == 0
                    ? ", ошибок чтения/записи не обнаружено."
                    : ", обнаружено несовпадений: " + result.VerificationErrors.ToString(CultureInfo.InvariantCulture) + ".");
        }

        private static string ReadSignal(string stopPath, string completePath)
        {
            // A stop takes precedence when both files exist. File.Exists returns false for an
            // empty path, so an option that was not given never ends the run.
            if (File.Exists(stopPath))
            {
                return "Stopped";
            }

            return File.Exists(completePath) ? "Completed" : null;
        }

        private static void UpdatePeak(WorkerResult result)
        {
            using (Process process = Process.GetCurrentProcess())
            {
                // Keeps the highest value seen across all calls, taking both the process's own
                // peak and its current working set.
                result.PeakProcessMemoryBytes = Math.Max(result.PeakProcessMemoryBytes, Math.Max(process.PeakWorkingSet64, process.WorkingSet64));
            }
        }

        /// <summary>
        /// The result is written beside its place and then moved over it, so the app never reads a
        /// half-written file. A move refused while the app has the file open is tried again.
        /// </summary>
        private static void WriteResult(string resultPath, WorkerResult result)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(resultPath)));
            // The temporary file sits in the same folder as the result, so the replace or move
            // below stays on one volume.
            string tempPath = resultPath + ".tmp";
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(WorkerResult));
            using (FileStream fs = File.Create(tempPath))
            {
                ser.WriteObject(fs, result);
            }

            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (File.Exists(resultPath))
                    {
                        // File.Replace needs an existing destination, so the first write uses
                        // File.Move instead.
                        File.Replace(tempPath, resultPath, null);
                    }
                    else
                    {
                        File.Move(tempPath, resultPath);
                    }

                    return;
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(25);
                }
            }
        }

        private static Dictionary<string, string> ParseArgs(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                // An option is a "--" word followed by a value, and ++i consumes that value. A
                // flag at the end with nothing after it is dropped, and a repeated flag keeps its
                // last value.
                if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length)
                {
                    options[args[i]] = args[++i];
                }
            }

            return options;
        }

        private static string GetOption(IDictionary<string, string> options, string name)
        {
            string value;
            // A missing option reads as an empty string, never null.
            return options.TryGetValue(name, out value) ? value : string.Empty;
        }
    }

    /// <summary>
    /// The state the app reads from the --result file (its RamWorkerResult).
    /// </summary>
    [DataContract]
    internal sealed class WorkerResult
    {
        /// <summary>
        /// Status goes Started, Allocating, Ready and Running, then ends as Stopped, Completed or
        /// Failed.
        /// </summary>
        [DataMember]
        public string Status { get; set; } = string.Empty;

        [DataMember]
        public long AllocatedBytes { get; set; }

        [DataMember]
        public int VerifiedBlocks { get; set; }

        [DataMember]
        public int VerificationErrors { get; set; }

        [DataMember]
        public string VerificationSummary { get; set; } = string.Empty;

        [DataMember]
        public long PeakProcessMemoryBytes { get; set; }

        [DataMember]
        public string Error { get; set; } = string.Empty;

        /// <summary>
        /// Set only in the last write, after the memory has been released.
        /// </summary>
        [DataMember]
        public bool IsFinal { get; set; }

        [DataMember]
        public bool ForcedTermination { get; set; }

        [DataMember]
        public string ReleaseSummary { get; set; } = string.Empty;
    }
}
