/*
 * Watches telemetry snapshots and raises a Spanish and English alert when GPU temperature, CPU
 * load or memory use stays at or above its configured threshold for several samples in a row, at
 * most once every three minutes.
 */
using System;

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
}
