/*
 * Drives the dashboard. Telemetry snapshots arrive through an event, are marshalled onto the UI
 * thread and rendered into text fields, a headroom score and four rolling series. Each series
 * feeds both a card's small chart and the combined performance chart. Subscriptions to telemetry
 * and settings are re-attached on every Loaded and dropped on Unloaded, so the control can be
 * shown repeatedly without stacking handlers. Buttons either run short actions that report through
 * the status callback or pass a route key to the navigate callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LanveZa.BridaLio.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace LanveZa.BridaLio.Views;
public partial class DashboardView : UserControl
{
 /// <summary>
 /// Each collection is bound to both a mini chart and a performance-chart line, so one Add call
 /// updates both charts; Add keeps each at 42 points or fewer.
 /// </summary>
 readonly ObservableCollection<double> cpu=new(),gpu=new(),ram=new(),network=new();
 readonly TelemetryService telemetry;
 readonly Action<string> status;
 readonly Action<string> navigate;
 readonly AppSettingsService settings;
 /// <summary>
 /// Guards Baseline_Click against overlapping runs. Only the UI thread reads or writes it.
 /// </summary>
 bool baselineRunning;
 public DashboardView(TelemetryService telemetry,Action<string> status,AppSettingsService settings,Action<string> navigate)
 { InitializeComponent(); this.telemetry=telemetry; this.status=status; this.settings=settings; this.navigate=navigate;
 ConfigureMini(CpuMiniChart,cpu,SKColor.Parse("#F2F2F2")); ConfigureMini(GpuMiniChart,gpu,SKColor.Parse("#CFCFCF")); ConfigureMini(MemoryMiniChart,ram,SKColor.Parse("#AFAFAF")); ConfigureMini(NetworkMiniChart,network,SKColor.Parse("#8F8F8F"));
 PerformanceChart.Series=new[]{CreateLine(cpu,SKColor.Parse("#F2F2F2"),2.3f),CreateLine(ram,SKColor.Parse("#BDBDBD"),2),CreateLine(gpu,SKColor.Parse("#898989"),2),CreateLine(network,SKColor.Parse("#5F5F5F"),1.8f)};
 PerformanceChart.XAxes=new[]{new Axis{IsVisible=false}}; PerformanceChart.YAxes=new[]{new Axis{MinLimit=0,MaxLimit=100,LabelsPaint=new SolidColorPaint(SKColor.Parse("#888888")),SeparatorsPaint=new SolidColorPaint(SKColor.Parse("#202020")){StrokeThickness=1},TextSize=10}}; PerformanceChart.LegendPosition=LiveChartsCore.Measure.LegendPosition.Hidden;
 // Loaded removes each handler before adding it, so reloading never leaves two subscriptions. It
 // also renders the current snapshot, so the cards are filled before the next telemetry tick.
 // Settings.Changed is only wired here, not in the constructor.
 telemetry.Updated+=Telemetry_Updated; Unloaded+=(_,_)=>telemetry.Updated-=Telemetry_Updated; Loaded+=(_,_)=>{telemetry.Updated-=Telemetry_Updated;telemetry.Updated+=Telemetry_Updated;settings.Changed-=Settings_Changed;settings.Changed+=Settings_Changed;Render(telemetry.Current);RefreshGreeting();RefreshActiveProfile();};Unloaded+=(_,_)=>settings.Changed-=Settings_Changed;
 }
 public void RefreshGreeting()
 {
  var hour=DateTime.Now.Hour;
  // The cutoffs differ by language. At hour 18 the Spanish branch takes hour<19 and shows the
  // afternoon greeting, while the English branch fails hour<18 and shows the evening one.
  var greeting=LocalizationService.IsSpanish ? (hour<12?"Buenos días":hour<19?"Buenas tardes":"Buenas noches") : (hour<12?"Good morning":hour<18?"Good afternoon":"Good evening");
  GreetingText.Text=greeting+", "+settings.Current.UserName+".";
  RefreshActiveProfile();
 }

 /// <summary>
 /// Dispatcher.Invoke runs the refresh on the control's UI thread and blocks the raising thread
 /// until it finishes.
 /// </summary>
 void Settings_Changed(object? sender, EventArgs e)=>Dispatcher.Invoke(RefreshActiveProfile);

 void RefreshActiveProfile()
 {
  // Matching ignores case, and any unrecognised value falls through to the Balanced texts.
  var profile=settings.Current.ActiveProfile.ToLowerInvariant();
  var spanish=LocalizationService.IsSpanish;
  ActiveProfileText.Text=profile switch
  {
   "gaming"=>"Gaming",
   "advanced"=>spanish?"Avanzado":"Advanced",
   "office"=>spanish?"Oficina":"Office",
   "experimental"=>"Experimental",
   _=>spanish?"Equilibrado":"Balanced"
  };
  ActiveProfileDescription.Text=profile switch
  {
   "gaming"=>spanish?"Modo Juego, captura desactivada y plan de alto rendimiento.":"Game Mode, capture disabled and high-performance power plan.",
   "advanced"=>spanish?"Gaming con entrada 1:1 y plan de alto rendimiento.":"Gaming with 1:1 input and high-performance power plan.",
   "office"=>spanish?"Comportamiento equilibrado para trabajo y multitarea.":"Balanced behavior for work and multitasking.",
   "experimental"=>spanish?"Ajustes compatibles ampliados con reversión activa.":"Expanded supported settings with active rollback.",
   _=>spanish?"Base segura y predecible para uso diario.":"Safe, predictable baseline for everyday use."
  };
  // Reflects only the auto-detect flag, independent of which profile is active.
  ActiveProfileModeText.Text=settings.Current.AutoDetectGameProfiles?(spanish?"AUTOMÁTICO":"AUTOMATIC"):(spanish?"MANUAL":"MANUAL");
 }
 /// <summary>
 /// Invoke blocks the telemetry thread until the whole render has finished on the UI thread.
 /// </summary>
 void Telemetry_Updated(object? sender,TelemetrySnapshot e)=>Dispatcher.Invoke(()=>Render(e));
 void Render(TelemetrySnapshot snapshot)
 {
  var noTemperatureText=LocalizationService.IsSpanish ? "Temperatura no expuesta por Windows" : "Temperature not exposed by Windows";
  var noClockText=LocalizationService.IsSpanish ? "Frecuencia —" : "Clock —";
  // A NaN temperature or a clock of zero or less means no reading, so fixed text is shown instead
  // of a number.
  CpuValue.Text=$"{snapshot.CpuLoad:0}%"; CpuTempText.Text=double.IsNaN(snapshot.CpuTemperature)?noTemperatureText:$"{snapshot.CpuTemperature:0} °C"; CpuClockText.Text=snapshot.CpuClock<=0?noClockText:$"{snapshot.CpuClock:0} MHz"; CpuNameText.Text=snapshot.CpuName;
  GpuValue.Text=$"{snapshot.GpuLoad:0}%"; GpuTempText.Text=double.IsNaN(snapshot.GpuTemperature)?noTemperatureText:$"{snapshot.GpuTemperature:0} °C"; GpuClockText.Text=snapshot.GpuClock<=0?noClockText:$"{snapshot.GpuClock:0} MHz"; GpuNameText.Text=snapshot.GpuName;
  MemoryValue.Text=$"{snapshot.MemoryLoad:0}%"; MemoryDetailText.Text=$"{snapshot.UsedMemoryGb:0.0} / {snapshot.TotalMemoryGb:0.0} GB";
  NetworkValue.Text=$"{snapshot.DownloadMbps:0.0} Mbps"; DownloadText.Text=$"{snapshot.DownloadMbps:0.00} Mbps"; UploadText.Text=$"{snapshot.UploadMbps:0.00} Mbps";
  ProcessCountText.Text=LocalizationService.IsSpanish?$"{snapshot.ProcessCount:N0} en ejecución":$"{snapshot.ProcessCount:N0} running";
  // The score is 100 minus the worst of CPU, GPU and memory load; network is ignored. For example,
  // loads 35.6, 20 and 62.4 take the max 62.4, which rounds to 62 and gives a score of 38, shown
  // as moderate.
  var score=Math.Clamp(100-(int)Math.Round(Math.Max(snapshot.CpuLoad,Math.Max(snapshot.GpuLoad,snapshot.MemoryLoad))),0,100); ScoreValue.Text=score.ToString();
  ScoreStateText.Text=LocalizationService.IsSpanish?(score>=50?"Buen margen disponible":score>=25?"Carga moderada detectada":"El sistema tiene carga elevada"):(score>=50?"Good live headroom":score>=25?"Moderate workload detected":"System under heavy load"); ScoreDetailText.Text=LocalizationService.IsSpanish?$"{snapshot.ProcessCount:N0} procesos":$"{snapshot.ProcessCount:N0} processes";
  // Network is scaled so 20 Mbps fills the 0–100 axis. For example, 8 Mbps plots as 40, and 30
  // Mbps gives 150, which Add clamps to 100.
  Add(cpu,snapshot.CpuLoad); Add(gpu,snapshot.GpuLoad); Add(ram,snapshot.MemoryLoad); Add(network,Math.Min(snapshot.DownloadMbps*5,100));
  // The anonymous property names Name, Pid and Memory must match the GridView DisplayMemberBinding
  // paths, or those columns show blank. The list is rebuilt on every render.
  ProcessList.ItemsSource=telemetry.TopProcesses(5).Select(p=>new{p.Name,Pid=p.Id,Memory=$"{p.MemoryMb:0} MB"}).ToArray();
 }
 /// <summary>
 /// The fixed 0–100 Y range stops the small charts from autoscaling, so equal heights mean equal
 /// load across cards.
 /// </summary>
 static void ConfigureMini(LiveChartsCore.SkiaSharpView.WPF.CartesianChart chart,ObservableCollection<double> values,SKColor color){chart.Series=[CreateLine(values,color,2)];chart.XAxes=[new Axis{IsVisible=false}];chart.YAxes=[new Axis{IsVisible=false,MinLimit=0,MaxLimit=100}];chart.LegendPosition=LiveChartsCore.Measure.LegendPosition.Hidden;chart.DrawMarginFrame=null!;}
 /// <summary>
 /// GeometrySize 0 hides the point markers. The fill fades from alpha 85 at the top to 2 at the
 /// bottom of the drawn area.
 /// </summary>
 static LineSeries<double> CreateLine(ObservableCollection<double> values,SKColor color,float thickness)=>new(){Values=values,GeometrySize=0,LineSmoothness=.65,Stroke=new SolidColorPaint(color){StrokeThickness=thickness},Fill=new LinearGradientPaint(new[]{color.WithAlpha(85),color.WithAlpha(2)},new SKPoint(0,0),new SKPoint(0,1))};
 /// <summary>
 /// Values are clamped to 0–100, and the oldest points are dropped so only the last 42 samples
 /// remain. The 43rd sample removes the first.
 /// </summary>
 static void Add(ObservableCollection<double> values,double value){values.Add(Math.Clamp(value,0,100));while(values.Count>42)values.RemoveAt(0);}
 /// <summary>
 /// Not an average: after the 5-second await it reads the single current snapshot. The await
 /// resumes on the UI thread, so resetting the flag there is not racy.
 /// </summary>
 async void Baseline_Click(object sender,RoutedEventArgs e){if(baselineRunning)return;baselineRunning=true;status(LocalizationService.IsSpanish?"Ejecutando una prueba base de rendimiento de 5 segundos…":"Running a 5-second performance baseline…");await Task.Delay(5000);status(LocalizationService.IsSpanish?$"Prueba base completa — CPU {telemetry.Current.CpuLoad:0}% • RAM {telemetry.Current.MemoryLoad:0}%":$"Baseline complete — CPU {telemetry.Current.CpuLoad:0}% • RAM {telemetry.Current.MemoryLoad:0}%");baselineRunning=false;}
 void QuickOptimize_Click(object sender,RoutedEventArgs e)=>navigate("optimizer");
 /// <summary>
 /// The button stays disabled across the await to prevent concurrent requests. Spanish text is
 /// rebuilt from ok, while English shows the service message unchanged.
 /// </summary>
 async void RestorePoint_Click(object sender,RoutedEventArgs e){RestorePointButton.IsEnabled=false;status(LocalizationService.IsSpanish?"Solicitando un punto de restauración de Windows…":"Requesting a Windows restore point…");var (ok,msg)=await SystemProtectionService.CreateRestorePointAsync();status(LocalizationService.IsSpanish?(ok?"Punto de restauración creado":"No se creó el punto: "+msg):msg);RestorePointButton.IsEnabled=true;}
 /// <summary>
 /// The process is not awaited, so the success text only means ipconfig launched; the catch covers
 /// launch failures only.
 /// </summary>
 void FlushDns_Click(object sender,RoutedEventArgs e){try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ipconfig","/flushdns"){UseShellExecute=false,CreateNoWindow=true})?.Dispose();status(LocalizationService.IsSpanish?"Se vació la caché del resolvedor DNS":"DNS resolver cache flushed");}catch{status(LocalizationService.IsSpanish?"No se pudo vaciar la caché DNS":"DNS cache could not be flushed");}}
 void Rollback_Click(object sender,RoutedEventArgs e)=>navigate("rollback");
 /// <summary>
 /// The profiles card routes to the "game" key, not "profiles".
 /// </summary>
 void Profiles_Click(object sender,RoutedEventArgs e)=>navigate("game");
}
