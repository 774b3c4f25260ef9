// Stand-in for Open Hardware Monitor's library: no device is read. The sensors come from the
// text file that the OHM_SENSORS_FILE environment variable names, one sensor a line:
//   hardware path | hardware type | hardware name | sensor type | sensor name | value
// A path such as "mainboard/superio" makes that hardware a sub-hardware of "mainboard". Blank
// lines and lines starting with '#' are skipped; an empty value is a sensor without a reading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OpenHardwareMonitor.Hardware
{
    public sealed class Computer
    {
        public const string SensorsFileVariable = "OHM_SENSORS_FILE";

        private readonly List<Hardware> hardware = new List<Hardware>();

        public bool CPUEnabled { get; set; }
        public bool GPUEnabled { get; set; }
        public bool RAMEnabled { get; set; }
        public bool MainboardEnabled { get; set; }
        public bool FanControllerEnabled { get; set; }
        public bool HDDEnabled { get; set; }

        public Hardware[] Hardware
        {
            get { return hardware.ToArray(); }
        }

        public void Open()
        {
            hardware.Clear();
            string path = Environment.GetEnvironmentVariable(SensorsFileVariable);
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            Dictionary<string, Hardware> byPath = new Dictionary<string, Hardware>(StringComparer.OrdinalIgnoreCase);
            foreach (SensorLine line in SensorLine.ReadAll(path))
            {
                if (!IsEnabled(line.HardwareType))
                {
                    continue;
                }

                Hardware node;
                if (!byPath.TryGetValue(line.HardwarePath, out node))
                {
                    node = new Hardware(path, line.HardwarePath, line.HardwareType, line.HardwareName);
                    byPath.Add(line.HardwarePath, node);
                }

                node.AddSensor(line.SensorType, line.SensorName, line.Value);
            }

            foreach (Hardware node in byPath.Values)
            {
                int slash = node.Path.LastIndexOf('/');
                Hardware parent;
                if (slash > 0 && byPath.TryGetValue(node.Path.Substring(0, slash), out parent))
                {
                    parent.AddSubHardware(node);
                }
                else
                {
                    hardware.Add(node);
                }
            }
        }

        public void Close()
        {
            hardware.Clear();
        }

        private bool IsEnabled(string hardwareType)
        {
            switch (hardwareType.ToUpperInvariant())
            {
                case "CPU": return CPUEnabled;
                case "RAM": return RAMEnabled;
                case "GPUNVIDIA":
                case "GPUATI": return GPUEnabled;
                case "MAINBOARD":
                case "SUPERIO": return MainboardEnabled;
                case "HDD": return HDDEnabled;
                default: return FanControllerEnabled;
            }
        }
    }

    internal sealed class SensorLine
    {
        public string HardwarePath;
        public string HardwareType;
        public string HardwareName;
        public string SensorType;
        public string SensorName;
        public float? Value;

        public static IEnumerable<SensorLine> ReadAll(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string text = raw.Trim();
                if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                string[] parts = text.Split('|').Select(p => p.Trim()).ToArray();
                if (parts.Length != 6)
                {
                    throw new FormatException("Sensor line needs 6 fields separated by '|': " + text);
                }

                yield return new SensorLine
                {
                    HardwarePath = parts[0].Trim('/'),
                    HardwareType = parts[1],
                    HardwareName = parts[2],
                    SensorType = parts[3],
                    SensorName = parts[4],
                    Value = parts[5].Length == 0 ? (float?)null : float.Parse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture)
                };
            }
        }
    }
}
