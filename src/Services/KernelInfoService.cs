/*
 * Gathers the OS build, secure boot state, virtualization-based security status, active power
 * plan and administrator membership into one snapshot.
 */
using System;
using System.Linq;
using System.Management;

namespace LanveZa.BridaLio.Services {
 public sealed record KernelSnapshot(string Version,string Build,string Architecture,string SecureBoot,string VirtualizationSecurity,string PowerPlan,bool IsAdministrator);
 /// <summary>
 /// The build string joins the OS build, the update build revision and the display version, so
 /// 22631, "3880" and "23H2" give "22631.3880 • 23H2", and blank parts are dropped. A missing
 /// secure boot value is read as 0 and reported as disabled. Any WMI failure leaves "Not reported".
 /// </summary>
 public static class KernelInfoService{public static KernelSnapshot Read(){var os=Environment.OSVersion.Version;var display=Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion","DisplayVersion",null)?.ToString();var ubr=Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion","UBR",null)?.ToString();string build=os.Build+(string.IsNullOrWhiteSpace(ubr)?string.Empty:"."+ubr)+(string.IsNullOrWhiteSpace(display)?string.Empty:" • "+display);string secure=Convert.ToInt32(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State","UEFISecureBootEnabled",null)??0)==1?"Enabled":"Disabled / unavailable";string vbs="Not reported";try{using var searcher=new ManagementObjectSearcher(@"root\Microsoft\Windows\DeviceGuard","SELECT VirtualizationBasedSecurityStatus FROM Win32_DeviceGuard");var deviceGuard=searcher.Get().Cast<ManagementObject>().FirstOrDefault();if(deviceGuard?["VirtualizationBasedSecurityStatus"] is uint v)vbs=v switch{2=>"Running",1=>"Enabled, not running",_=>"Disabled"};}catch{}bool admin=new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);return new(System.Runtime.InteropServices.RuntimeInformation.OSDescription,build,System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),secure,vbs,PowerPlanService.FriendlyName(PowerPlanService.GetActiveScheme()),admin);}}
}
