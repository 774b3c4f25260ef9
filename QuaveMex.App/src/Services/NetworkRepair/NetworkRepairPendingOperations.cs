using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace QuaveMex.App.Services.NetworkRepair
{
    /// <summary>
    /// Tracks primitive operations written off by <see cref="NetworkRepairOperationGuard"/> after a
    /// timeout and records the ones that eventually finish. This keeps a process-wide registry of
    /// in-flight write-offs so that a later network repair pass — and the log — can say so, without
    /// ever blocking on a primitive.
    /// </summary>
    public sealed class NetworkRepairPendingOperations
    {
        /// <summary>
        /// This is the process-wide instance. Other instances exist only when built directly, for
        /// example with an injected clock.
        /// </summary>
        public static NetworkRepairPendingOperations Shared { get; } = new NetworkRepairPendingOperations();

        private readonly Func<DateTime> _utcNow;
        private readonly object _gate = new();
        private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
        private readonly List<NetworkRepairLateCompletion> _late = new();
        private readonly List<Action<NetworkRepairLateCompletion>> _handlers = new();
        private readonly HashSet<string> _attachedLogs = new(StringComparer.OrdinalIgnoreCase);

        private sealed class Entry
        {
            public Entry(string key, string operation, DateTime startedUtc, Task<PrimitiveResult> task)
            {
                Key = key;
                Operation = operation;
                StartedUtc = startedUtc;
                Task = task;
            }

            public string Key { get; }
            public string Operation { get; }
            public DateTime StartedUtc { get; }
            public Task<PrimitiveResult> Task { get; }
            public bool Abandoned { get; set; }
        }

        public NetworkRepairPendingOperations(Func<DateTime> utcNow = null)
        {
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// True while an earlier primitive is still running for this key.
        /// </summary>
        public bool IsPending(string key)
        {
            lock (_gate)
            {
                return _entries.TryGetValue(key, out var entry) && !entry.Task.IsCompleted;
            }
        }

        public IReadOnlyList<string> PendingKeys
        {
            get
            {
                lock (_gate)
                {
                    return _entries.Values.Where(e => !e.Task.IsCompleted).Select(e => e.Key).ToArray();
                }
            }
        }

        /// <summary>
        /// Starts a primitive on a background task, unless one is already running for this key. Returns
        /// null when an earlier one is still running, so a wedged call does not stack copies of itself.
        /// Otherwise returns its task.
        /// </summary>
        public Task<PrimitiveResult> TryStart(string key, string operation, Func<PrimitiveResult> call)
        {
            Entry entry;
            lock (_gate)
            {
                // A finished entry for the same key is overwritten by the new start. Its own
                // continuation still holds its Entry object, so it records that run rather than
                // the newer one.
                if (_entries.TryGetValue(key, out var existing) && !existing.Task.IsCompleted)
                {
                    return null;
                }

                var started = _utcNow();
                // Any exception from the call becomes a failed result with code -9, so the task
                // never faults, done.Result in the continuation cannot throw, and IsCompleted
                // alone marks a slot as free.
                var task = Task.Run(() => { try { return call(); } catch (Exception ex) { return new PrimitiveResult(false, -9, "exception:" + ex.GetType().Name); } });
                entry = new Entry(key, operation, started, task);
                // The task starts before its entry is stored, but the lock is held, so OnFinished
                // cannot read the entry's Abandoned flag until the entry is in place.
                _entries[key] = entry;
            }

            // Attached once, permanently. This must survive Abandon(): the primitive completes whether
            // or not anyone is still watching.
            entry.Task.ContinueWith(
                done => OnFinished(entry, done.Result),
                TaskContinuationOptions.ExecuteSynchronously);

            return entry.Task;
        }

        /// <summary>
        /// Marks an in-flight primitive as abandoned: its guard has written it off and moved on. Its
        /// completion is still recorded. No-op for a key that is unknown or already finished.
        /// </summary>
        public void Abandon(string key)
        {
            lock (_gate)
            {
                if (_entries.TryGetValue(key, out var entry) && !entry.Task.IsCompleted)
                {
                    // Once the task has completed, its continuation may already have run and
                    // checked this flag, so setting it then would never be seen. That is why
                    // finished entries are left alone.
                    entry.Abandoned = true;
                }
            }
        }

        public void AddLateCompletionHandler(Action<NetworkRepairLateCompletion> handler)
        {
            lock (_gate)
            {
                // Handlers are compared by delegate equality. Adding the same method on the same
                // target twice registers it once.
                if (!_handlers.Contains(handler))
                {
                    _handlers.Add(handler);
                }
            }
        }

        /// <summary>
        /// Starts writing every late completion to <paramref name="logsDirectory"/>. Attaching the same
        /// log file again has no effect.
        /// </summary>
        public void AttachLog(string logsDirectory)
        {
            var path = Path.Combine(logsDirectory, "network_repair_late_completions.log");
            lock (_gate)
            {
                // Paths are deduplicated case-insensitively, matching Windows file names. Two
                // spellings of one directory with different case attach one log. Paths written
                // differently in other ways still attach two.
                if (!_attachedLogs.Add(path))
                {
                    return;
                }
            }

            AddLateCompletionHandler(new LateLog(path).Write);
        }

        /// <summary>
        /// Detaches and returns the completions seen since the last call, each exactly once.
        /// </summary>
        public IReadOnlyList<NetworkRepairLateCompletion> TakeLateCompletions()
        {
            lock (_gate)
            {
                // The list is copied and then cleared under one lock, so a completion recorded
                // concurrently lands in either this batch or the next, never both.
                var taken = _late.ToArray();
                _late.Clear();
                return taken;
            }
        }

        private void OnFinished(Entry entry, PrimitiveResult result)
        {
            NetworkRepairLateCompletion late = null;
            Action<NetworkRepairLateCompletion>[] handlers;
            lock (_gate)
            {
                // Only abandoned runs are recorded. A run that finishes while its guard is still
                // waiting produces no late completion and reaches no handler.
                if (entry.Abandoned)
                {
                    late = new NetworkRepairLateCompletion(
                        entry.Key, entry.Operation, entry.StartedUtc, _utcNow(),
                        result.Success, result.Code, result.Detail);
                    _late.Add(late);
                }

                // The handlers are copied under the lock, so a handler added during delivery does
                // not disturb the loop. It only takes effect for later completions.
                handlers = _handlers.ToArray();
            }

            if (late == null)
            {
                return;
            }

            // Nothing here may throw past this continuation. Outside the lock because a handler may be slow.
            foreach (var handler in handlers)
            {
                try { handler(late); } catch (Exception) { }
            }
        }

        private sealed class LateLog
        {
            /// <summary>
            /// The lock is static, so every LateLog instance across every registry serialises its
            /// appends. A shared file therefore never gets interleaved lines.
            /// </summary>
            private static readonly object FileGate = new();
            private readonly string _path;

            public LateLog(string path) { _path = path; }

            public void Write(NetworkRepairLateCompletion late)
            {
                lock (FileGate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    File.AppendAllText(_path,
                        $"{late.CompletedUtc:yyyy-MM-dd HH:mm:ss} UTC  LATE COMPLETION {late.Operation} key={late.OperationKey} started={late.StartedUtc:HH:mm:ss} " +
                        $"success={late.Success} code={late.Code} detail={late.Detail}" + Environment.NewLine,
                        new UTF8Encoding(true));
                }
            }
        }
    }
}
