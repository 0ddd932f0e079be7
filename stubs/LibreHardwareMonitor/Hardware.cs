/*
 * Stand-in for the LibreHardwareMonitor sensor library (it reads devices and is not served here).
 * Its Computer lists no hardware, so TelemetryService takes its own counter and native fallbacks.
 */
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel }

public enum SensorType { Clock, Temperature, Load }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public IList<IHardware> Hardware { get; } = [];

    public void Open() { }

    public void Close() { }
}
