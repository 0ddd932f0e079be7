/*
 * Watches telemetry snapshots and raises a Spanish and English alert when GPU temperature, CPU
 * load or memory use stays at or above its configured threshold for several samples in a row, at
 * most once every three minutes. Separately, it gathers the OS build, secure boot state,
 * virtualization-based security status, active power plan and administrator membership into one
 * snapshot. It also declares record types for public profiles and friend requests.
 */
using System;
using System.Linq;
using System.Management;

namespace LanveZa.BridaLio.Services {
 public sealed record HardwareAlert(string Spanish,string English);
 /// <summary>
 /// Each Observe call adds one to a counter when its reading is at or above threshold, and any
 /// lower reading resets that counter to 0. GPU readings of 0 or less never count. The GPU check
 /// runs first, then CPU, then memory, so 3 GPU samples and 10 CPU samples give only the GPU alert.
 /// Counters keep rising during the cooldown, so an alert can fire on the first call after it ends.
 /// Raising an alert resets all counters before the event runs.
 /// </summary>
 public sealed class HardwareAlertService{readonly AppSettingsService settings;int cpuSamples,gpuSamples,memorySamples;public event EventHandler<HardwareAlert>? AlertRaised;DateTimeOffset lastAlert=DateTimeOffset.MinValue;public HardwareAlertService(AppSettingsService settings)=>this.settings=settings;public void Observe(TelemetrySnapshot snapshot){if(!settings.Current.HardwareAlertsEnabled){cpuSamples=gpuSamples=memorySamples=0;return;}cpuSamples=snapshot.CpuLoad>=settings.Current.CpuAlertThreshold?cpuSamples+1:0;gpuSamples=snapshot.GpuTemperature>0&&snapshot.GpuTemperature>=settings.Current.GpuTemperatureAlert?gpuSamples+1:0;memorySamples=snapshot.MemoryLoad>=settings.Current.MemoryAlertThreshold?memorySamples+1:0;if(DateTimeOffset.UtcNow-lastAlert<TimeSpan.FromMinutes(3))return;HardwareAlert? alert=null;if(gpuSamples>=3)alert=new($"La GPU alcanzó {snapshot.GpuTemperature:0} °C. Revisa ventilación y carga.",$"GPU temperature reached {snapshot.GpuTemperature:0} °C. Check cooling and workload.");else if(cpuSamples>=10)alert=new($"La CPU permanece por encima de {settings.Current.CpuAlertThreshold}%.",$"CPU load remains above {settings.Current.CpuAlertThreshold}%.");else if(memorySamples>=5)alert=new($"La memoria RAM alcanzó {snapshot.MemoryLoad:0}% de uso.",$"Memory usage reached {snapshot.MemoryLoad:0}%.");if(alert==null)return;lastAlert=DateTimeOffset.UtcNow;cpuSamples=gpuSamples=memorySamples=0;AlertRaised?.Invoke(this,alert);}}

 public sealed record KernelSnapshot(string Version,string Build,string Architecture,string SecureBoot,string VirtualizationSecurity,string PowerPlan,bool IsAdministrator);
 /// <summary>
 /// The build string joins the OS build, the update build revision and the display version, so
 /// 22631, "3880" and "23H2" give "22631.3880 • 23H2", and blank parts are dropped. A missing
 /// secure boot value is read as 0 and reported as disabled. Any WMI failure leaves "Not reported".
 /// </summary>
 public static class KernelInfoService{public static KernelSnapshot Read(){var os=Environment.OSVersion.Version;var display=Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion","DisplayVersion",null)?.ToString();var ubr=Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion","UBR",null)?.ToString();string build=os.Build+(string.IsNullOrWhiteSpace(ubr)?string.Empty:"."+ubr)+(string.IsNullOrWhiteSpace(display)?string.Empty:" • "+display);string secure=Convert.ToInt32(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State","UEFISecureBootEnabled",null)??0)==1?"Enabled":"Disabled / unavailable";string vbs="Not reported";try{using var s=new ManagementObjectSearcher(@"root\Microsoft\Windows\DeviceGuard","SELECT VirtualizationBasedSecurityStatus FROM Win32_DeviceGuard");var o=s.Get().Cast<ManagementObject>().FirstOrDefault();if(o?["VirtualizationBasedSecurityStatus"] is uint v)vbs=v switch{2=>"Running",1=>"Enabled, not running",_=>"Disabled"};}catch{}bool admin=new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);return new(System.Runtime.InteropServices.RuntimeInformation.OSDescription,build,System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),secure,vbs,PowerPlanService.FriendlyName(PowerPlanService.GetActiveScheme()),admin);}}

 public sealed record PublicDalnelioProfile(string Uid,string Handle,string DisplayName,string Bio,string AvatarData,string Cpu,string Gpu,string Ram,string ActiveProfile,bool Discoverable,string PublicId="");
 public sealed record FriendRequestInfo(string Id,string SenderUid,string SenderName,string Status);
}
