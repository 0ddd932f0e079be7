/*
 * Lists installed applications, runs the chosen one's registered uninstaller and manages leftover
 * items, with every slow call to the uninstaller service awaited or moved to the thread pool.
 * Picking a row in the grid sets the selected app, which drives scanning, uninstalling and
 * cleanup. Any new selection throws away earlier scan results. The cleanup button is only turned
 * on after an uninstall whose app has left the installed list, or after a deletion.
 */
using LanveZa.BridaLio.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace LanveZa.BridaLio.Views;
public partial class AppsView : UserControl,IRefreshable
{
 /// <summary>
 /// The loading flag stops a second read from starting while one is still running. The residuals
 /// field always holds the scan for the currently selected app.
 /// </summary>
 readonly AppUninstallerService service=new();readonly Action<string> status;IReadOnlyList<InstalledApp> apps=Array.Empty<InstalledApp>();InstalledApp?selected;IReadOnlyList<ResidualFolder> residuals=Array.Empty<ResidualFolder>();bool loading;
 /// <summary>
 /// The service can raise its process-started event off the UI thread, so the handler goes through
 /// the Dispatcher before it turns off Topmost and minimizes the host window. The first load
 /// happens on Loaded, and only while the list is still empty.
 /// </summary>
 public AppsView(Action<string> status){InitializeComponent();this.status=status;service.ExternalProcessStarted+=_=>Dispatcher.Invoke(()=>{var window=Window.GetWindow(this);if(window!=null){window.Topmost=false;window.WindowState=WindowState.Minimized;}});Loaded+=async(_,_)=>{if(apps.Count==0)await LoadAppsAsync();};}
 /// <summary>
 /// Fire-and-forget: the loading guard ignores calls that arrive while a read is already running.
 /// </summary>
 public void Refresh(){_=LoadAppsAsync();}
 /// <summary>
 /// While reading, the search hint shows a progress message. Afterwards it goes back to the
 /// placeholder only if the search box is empty.
 /// </summary>
 async Task LoadAppsAsync(){if(loading)return;loading=true;AppsGrid.IsEnabled=false;SearchHint.Text=LocalizationService.IsSpanish?"Leyendo aplicaciones instaladas…":"Reading installed applications…";apps=await service.ReadInstalledAsync();ApplyFilter();AppsGrid.IsEnabled=true;loading=false;SearchHint.Text=string.IsNullOrWhiteSpace(SearchBox.Text)?LocalizationService.T("Search installed applications…"):string.Empty;status(LocalizationService.IsSpanish?$"{apps.Count} aplicaciones registradas":$"{apps.Count} registered applications");}
 /// <summary>
 /// The query is trimmed, so "  vid " becomes "vid" and matches any Name or Publisher that contains
 /// it, ignoring case. A blank query shows the full list.
 /// </summary>
 void ApplyFilter(){var query=SearchBox.Text.Trim();AppsGrid.ItemsSource=string.IsNullOrWhiteSpace(query)?apps:apps.Where(app=>app.Name.Contains(query,StringComparison.CurrentCultureIgnoreCase)||app.Publisher.Contains(query,StringComparison.CurrentCultureIgnoreCase)).ToArray();}
 /// <summary>
 /// Filtering is skipped during a load because LoadAppsAsync calls ApplyFilter itself once the new
 /// list arrives.
 /// </summary>
 void Search_Changed(object sender,TextChangedEventArgs e){SearchHint.Visibility=string.IsNullOrWhiteSpace(SearchBox.Text)?Visibility.Visible:Visibility.Collapsed;if(!loading)ApplyFilter();}
 /// <summary>
 /// Clearing the residuals keeps a scan made for the previous app from being deleted under the new
 /// one.
 /// </summary>
 void AppsGrid_SelectionChanged(object sender,SelectionChangedEventArgs e){selected=AppsGrid.SelectedItem as InstalledApp;residuals=Array.Empty<ResidualFolder>();ResidualList.ItemsSource=null;CleanupButton.IsEnabled=false;ResidualSummary.Text=LocalizationService.IsSpanish?"Selecciona limpieza completa para analizar.":"Select full cleanup to scan.";if(selected==null){UninstallButton.IsEnabled=false;return;}SelectedName.Text=selected.Name;SelectedMeta.Text=$"{selected.Publisher}  •  {selected.Version}  •  {selected.Kind}  •  {selected.SizeText}";SelectedPath.Text=selected.LocationText;UninstallButton.IsEnabled=true;}
 /// <summary>
 /// The summary counts only the bytes of deletable items. Cleanup stays disabled after a manual
 /// scan. A scan that ends after another app was selected is dropped.
 /// </summary>
 async void ScanResiduals_Click(object sender,RoutedEventArgs e){if(selected==null)return;var app=selected;ResidualSummary.Text=LocalizationService.IsSpanish?"Analizando carpetas, inicio, tareas y componentes asociados…":"Scanning associated folders, startup entries, tasks and components…";var found=await Task.Run(()=>service.FindResidualFolders(app));if(app!=selected)return;residuals=found;ResidualList.ItemsSource=residuals;CleanupButton.IsEnabled=false;var total=residuals.Where(item=>item.CanDelete).Sum(item=>item.Bytes);var reportOnly=residuals.Count(item=>!item.CanDelete);ResidualSummary.Text=LocalizationService.IsSpanish?$"{residuals.Count} elementos • {FormatBytes(total)} seleccionables • {reportOnly} solo informativos":$"{residuals.Count} items • {FormatBytes(total)} selectable • {reportOnly} report-only";}
 /// <summary>
 /// The app is copied into a local before any awaits, so changing the selection during the dialogs
 /// or the uninstall does not change which app is removed. A Microsoft Store app in keep-data mode
 /// needs an extra confirmation.
 /// </summary>
 async void Uninstall_Click(object sender,RoutedEventArgs e){if(selected==null)return;var app=selected;bool full=FullCleanupMode.IsChecked==true;if(app.Kind=="Microsoft Store"&&!full){var question=LocalizationService.IsSpanish?"Windows elimina también los datos locales del paquete al desinstalar una app de Microsoft Store. ¿Continuar?":"Windows also removes local package data when uninstalling a Microsoft Store app. Continue?";if(MessageBox.Show(question,"DALNELIO App Remover",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;}
// Analyze residuals before running the vendor uninstaller; some uninstallers remove
// registry entries or their own files, which would make later discovery incomplete.
if(full&&residuals.Count==0)residuals=await Task.Run(()=>service.FindResidualFolders(app));
 // Only in full-cleanup mode are the found paths added to the confirmation text.
 var listed=full&&residuals.Count>0?"\n\n"+string.Join("\n",residuals.Select(item=>item.Path)):string.Empty;
 // Saying No here stops before anything is started.
 var body=LocalizationService.IsSpanish?$"Se iniciará el desinstalador registrado de {app.Name}. {(full?"Después podrás revisar y eliminar únicamente los residuos seguros marcados.":"No se borrarán datos residuales adicionales.")}{listed}\n\n¿Continuar?":$"The registered uninstaller for {app.Name} will start. {(full?"You can then review and delete only the safe residual items that are checked.":"No additional residual data will be deleted.")}{listed}\n\nContinue?";if(MessageBox.Show(body,"DALNELIO App Remover",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
 // If the uninstaller never started, the button and progress bar are restored and the service's
 // message is shown.
 UninstallButton.IsEnabled=false;BusyProgress.Visibility=Visibility.Visible;status(LocalizationService.IsSpanish?"Desinstalando "+app.Name+"…":"Uninstalling "+app.Name+"…");var (started,code,message)=await service.UninstallAsync(app);if(!started){status(message);UninstallButton.IsEnabled=true;BusyProgress.Visibility=Visibility.Collapsed;return;}
// Refresh the registry snapshot. Some vendor uninstallers return immediately or ask for elevation;
// residual deletion must wait until the app has actually left the installed-program list.
bool stillInstalled=(await service.ReadInstalledAsync()).Any(item=>item.Id.Equals(app.Id,StringComparison.OrdinalIgnoreCase));
// The rescan runs after the uninstall because the uninstaller may already have removed some items.
if(full&&!stillInstalled){residuals=await Task.Run(()=>service.FindResidualFolders(app));ResidualList.ItemsSource=residuals;CleanupButton.IsEnabled=residuals.Count>0;status(LocalizationService.IsSpanish?$"Desinstalación terminada • revisa {residuals.Count} residuos antes de eliminarlos":$"Uninstall finished • review {residuals.Count} residual items before deleting them");}
else if(stillInstalled){status(LocalizationService.IsSpanish?"El desinstalador terminó, pero la aplicación continúa registrada; no se borraron residuos":"The uninstaller ended, but the app is still registered; residuals were not deleted");}
else{status(LocalizationService.IsSpanish?"Aplicación desinstalada; datos adicionales conservados":"Application uninstalled; additional data preserved");}
 // Reloading drops the removed app from the grid and clears the selection; the removed app and
 // its rescan are put back afterwards so its residuals can still be deleted.
 BusyProgress.Visibility=Visibility.Collapsed;var found=residuals;await LoadAppsAsync();if(full&&!stillInstalled){selected=app;residuals=found;ResidualList.ItemsSource=found;CleanupButton.IsEnabled=found.Count>0;}}
 /// <summary>
 /// Committing the cell and then the row pushes any pending checkbox edit into IsSelected before
 /// the selection is read. Items that cannot be deleted are always left out.
 /// </summary>
 async void Cleanup_Click(object sender,RoutedEventArgs e){ResidualList.CommitEdit(DataGridEditingUnit.Cell,true);ResidualList.CommitEdit(DataGridEditingUnit.Row,true);var chosen=residuals.Where(item=>item.IsSelected&&item.CanDelete).ToArray();if(chosen.Length==0)return;if(MessageBox.Show(LocalizationService.IsSpanish?$"Se eliminarán permanentemente {chosen.Length} elementos mostrados. Esta acción no se puede deshacer. ¿Continuar?":$"{chosen.Length} displayed items will be permanently deleted. This cannot be undone. Continue?","DALNELIO Deep Clean",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;CleanupButton.IsEnabled=false;BusyProgress.Visibility=Visibility.Visible;var result=await Task.Run(()=>service.DeleteResidualFolders(chosen));BusyProgress.Visibility=Visibility.Collapsed;
// Report the actual outcome and rescan the filesystem.
status(LocalizationService.IsSpanish?$"{result.Removed} residuos eliminados • {result.Failed} fallaron":$"{result.Removed} residuals deleted • {result.Failed} failed");
// The rescan shows only what is still on disk.
if(selected!=null){residuals=await Task.Run(()=>service.FindResidualFolders(selected));ResidualList.ItemsSource=residuals;}
// The button stays enabled whenever any item remains.
CleanupButton.IsEnabled=residuals.Count>0;}
 /// <summary>
 /// The XAML wires this only to the full-cleanup option's Checked event. The IsLoaded check stops a
 /// scan during start-up.
 /// </summary>
 void RemovalMode_Changed(object sender,RoutedEventArgs e){if(IsLoaded&&selected!=null)_=ScanForModeAsync();}
 /// <summary>
 /// Unlike the manual scan, this total includes the bytes of report-only items.
 /// </summary>
 async Task ScanForModeAsync(){var app=selected!;var found=await Task.Run(()=>service.FindResidualFolders(app));if(app!=selected)return;residuals=found;ResidualList.ItemsSource=residuals;ResidualSummary.Text=$"{residuals.Count} • {FormatBytes(residuals.Sum(item=>item.Bytes))}";}
 async void Refresh_Click(object sender,RoutedEventArgs e)=>await LoadAppsAsync();
 /// <summary>
 /// At 1 GiB or more the size shows in GB with two decimals, so 1610612736 becomes "1.50 GB". Below
 /// that it shows in MB with one decimal, so 5242880 becomes "5.0 MB".
 /// </summary>
 static string FormatBytes(long bytes)=>bytes>=(1L<<30)?$"{bytes/1024.0/1024.0/1024.0:0.00} GB":$"{bytes/1024.0/1024.0:0.0} MB";
}
