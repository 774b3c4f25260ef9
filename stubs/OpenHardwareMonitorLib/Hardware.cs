// Stand-in for Open Hardware Monitor's library: a hardware node read from the sensors file
// (see Computer.cs). Update reads the file again, so changed values show on the next read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenHardwareMonitor.Hardware
{
    public sealed class Hardware
    {
        private readonly string sourceFile;
        private readonly List<Sensor> sensors = new List<Sensor>();
        private readonly List<Hardware> subHardware = new List<Hardware>();

        internal Hardware(string sourceFile, string path, string hardwareType, string name)
        {
            this.sourceFile = sourceFile;
            Path = path;
            HardwareType = hardwareType;
            Name = name;
        }

        internal string Path { get; private set; }

        public string Name { get; private set; }

        public string HardwareType { get; private set; }

        public Sensor[] Sensors
        {
            get { return sensors.ToArray(); }
        }

        public Hardware[] SubHardware
        {
            get { return subHardware.ToArray(); }
        }

        public void Update()
        {
            foreach (SensorLine line in SensorLine.ReadAll(sourceFile).Where(l => string.Equals(l.HardwarePath, Path, StringComparison.OrdinalIgnoreCase)))
            {
                Sensor sensor = sensors.FirstOrDefault(s => s.SensorType == line.SensorType && s.Name == line.SensorName);
                if (sensor != null)
                {
                    sensor.Value = line.Value;
                }
            }
        }

        internal void AddSensor(string sensorType, string name, float? value)
        {
            sensors.Add(new Sensor { SensorType = sensorType, Name = name, Value = value });
        }

        internal void AddSubHardware(Hardware child)
        {
            subHardware.Add(child);
        }
    }

    public sealed class Sensor
    {
        public string Name { get; internal set; }

        public string SensorType { get; internal set; }

        public float? Value { get; internal set; }
    }
}
