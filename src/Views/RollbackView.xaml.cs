/*
 * Lists the entries held by a RollbackService as cards that pair each saved value with the value
 * read now, and lets the user restore one entry or all of them. Refresh rebuilds the whole list
 * from rollback.Entries every time it runs: on load, after each Changed event from the service,
 * and after each restore. Restore results go out through the status callback supplied by the host.
 */
using LanveZa.BridaLio.Services;
using System.Windows;
using System.Windows.Controls;

namespace LanveZa.BridaLio.Views;

public partial class RollbackView : UserControl, IRefreshable
{
    private readonly RollbackService rollback;
    private readonly Action<string> status;
    /// <summary>
    /// The Changed handler goes through Dispatcher.Invoke, so Refresh updates controls on the UI
    /// thread whichever thread raises the event.
    /// </summary>
    public RollbackView(RollbackService rollback, Action<string> status){InitializeComponent();this.rollback=rollback;this.status=status;rollback.Changed+=(_,_)=>Dispatcher.Invoke(Refresh);Loaded+=(_,_)=>Refresh();}
    /// <summary>
    /// Restore all is disabled when there are no entries, so its click handler is only reached with
    /// a non-empty list.
    /// </summary>
    public void Refresh(){CountText.Text=rollback.Entries.Count.ToString();StateText.Text=rollback.Entries.Count==0?LocalizationService.T("CLEAN"):(LocalizationService.IsSpanish?"CAMBIOS GUARDADOS":"CHANGES SAVED");RestoreButton.IsEnabled=rollback.Entries.Count>0;
        // Each card's property names match the XAML bindings, and Entry rides in the button Tag
        // for RestoreOne_Click. For example, Hive HKCU, SubKey Software\X and Name Y give the path
        // HKCU\Software\X\Y.
        EntryList.ItemsSource=rollback.Entries.Select(entry=>new{Entry=entry,Group=entry.Group,Path=$"{entry.Hive}\\{entry.SubKey}\\{entry.Name}",Meta=LocalizationService.IsSpanish?$"{entry.CapturedAt:g} · riesgo bajo · {(NeedsRestart(entry)?"requiere reinicio o nueva sesión":"efecto inmediato")}":$"{entry.CapturedAt:g} · low risk · {(NeedsRestart(entry)?"restart or sign-in required":"immediate effect")}",NewValue=Friendly(entry,rollback.ReadCurrent(entry),true),OldValue=Friendly(entry,entry.Value,entry.Existed),RestoreText=LocalizationService.IsSpanish?"Restaurar":"Restore"}).ToArray();
        // BeginInvoke queues Apply to run after the current work, once the rebuilt list is in
        // place. The walk writes back the count and state it first stored, so the header set
        // above is put back after it.
        Dispatcher.BeginInvoke(()=>{var count=CountText.Text;var state=StateText.Text;LocalizationService.Apply(this,LocalizationService.CurrentLanguage);CountText.Text=count;StateText.Text=state;});}

    /// <summary>
    /// Case-insensitive substring matches, so any SubKey or Group that merely contains these words
    /// counts.
    /// </summary>
    private static bool NeedsRestart(RollbackEntry entry) => entry.SubKey.Contains("AppCompatFlags",StringComparison.OrdinalIgnoreCase)||entry.SubKey.Contains("GameConfigStore",StringComparison.OrdinalIgnoreCase)||entry.Group.Contains("Startup",StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The checks run in order and the first match wins. A PowerPlan value that is not a Guid falls
    /// through to the group checks, and an unmatched value is shown raw.
    /// </summary>
    private static string Friendly(RollbackEntry entry,string? value,bool existed)
    {
        if(!existed||value==null)return LocalizationService.IsSpanish?"No existía":"Not present";
        if(entry.Kind=="PowerPlan"&&Guid.TryParse(value,out var plan))return PowerPlanService.FriendlyName(plan);
        if(entry.Group.Contains("Game Mode",StringComparison.OrdinalIgnoreCase))return value=="1"?(LocalizationService.IsSpanish?"Activado":"Enabled"):(LocalizationService.IsSpanish?"Desactivado":"Disabled");
        if(entry.Group.Contains("Game DVR",StringComparison.OrdinalIgnoreCase))return value=="0"?(LocalizationService.IsSpanish?"Captura desactivada":"Capture disabled"):(LocalizationService.IsSpanish?"Captura activada":"Capture enabled");
        if(entry.Group.Contains("Mouse",StringComparison.OrdinalIgnoreCase))return value=="0"?(LocalizationService.IsSpanish?"Aceleración desactivada (1:1)":"Acceleration off (1:1)"):value;
        return value;
    }
    private void Refresh_Click(object sender,RoutedEventArgs e)=>Refresh();
    /// <summary>
    /// The failure and refresh flags are read after RestoreAll, and each suffix stays empty unless
    /// set. For example, with 3 restored and 1 failure: "Rollback complete — 3 values restored • 1
    /// entries could not be restored".
    /// </summary>
    private void Restore_Click(object sender,RoutedEventArgs e){var count=rollback.RestoreAll();var failed=rollback.LastRestoreFailures>0?(LocalizationService.IsSpanish?$" • {rollback.LastRestoreFailures} entradas no pudieron restaurarse":$" • {rollback.LastRestoreFailures} entries could not be restored"):string.Empty;var refresh=rollback.LastRestoreNeedsRefresh?(LocalizationService.IsSpanish?" • reinicia sesión o el Explorador si Windows aún muestra el estado anterior":" • sign out or restart Explorer if Windows still shows the previous state"):string.Empty;status(LocalizationService.IsSpanish?$"Reversión completada — {count} valores restaurados{failed}{refresh}":$"Rollback complete — {count} values restored{failed}{refresh}");Refresh();}
    /// <summary>
    /// The status message is sent only when Restore returns true, but Refresh runs in every case.
    /// </summary>
    private void RestoreOne_Click(object sender,RoutedEventArgs e){if(sender is Button button&&button.Tag is RollbackEntry entry&&rollback.Restore(entry))status(LocalizationService.IsSpanish?"Se restauró "+entry.Group:"Restored "+entry.Group);Refresh();}
}
