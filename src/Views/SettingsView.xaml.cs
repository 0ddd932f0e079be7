/*
 * Lets the user edit stored preferences, manage an online account and run a few maintenance
 * actions from one WPF control. The constructor only wires dependencies. On each Loaded the view
 * resubscribes to the session event, fills every control from settings.Current and starts a
 * license lookup; on Unloaded it unsubscribes, so repeated loads never double the handler.
 * Save_Click copies control state back into settings.Current, updates the Run registry entry and
 * persists. The account buttons share RunAccountActionAsync, and every user-facing message goes
 * out through the host's status callback.
 */
using System;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LanveZa.BridaLio.Services;
using Microsoft.Win32;

namespace LanveZa.BridaLio.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Shared settings object: this view reads and writes its Current values and calls Save to
    /// persist them.
    /// </summary>
    readonly AppSettingsService settings;
    readonly FirebaseAuthService authentication;
    readonly FirebaseLicenseService licensing;
    /// <summary>
    /// Host-supplied sink for every user-facing message, since the view has no message area of its
    /// own.
    /// </summary>
    readonly Action<string> status;
    /// <summary>
    /// Called after saving with "es" or "en" so the host can switch the interface language.
    /// </summary>
    readonly Action<string> applyLanguage;
    /// <summary>
    /// Optional; when null, the update button only reports that checking is unavailable.
    /// </summary>
    readonly Func<Task>? checkForUpdates;
    public SettingsView(AppSettingsService settings, FirebaseAuthService authentication, Action<string> status, Action<string> applyLanguage, Func<Task>? checkForUpdates = null)
    {
        InitializeComponent();
        this.settings = settings;
        this.authentication = authentication;
        // Built from the same authentication instance, so license lookups follow the session this
        // view signs in and out.
        licensing = new FirebaseLicenseService(authentication);
        this.status = status;
        this.applyLanguage = applyLanguage;
        this.checkForUpdates = checkForUpdates;
        Loaded += (_, _) =>
        {
            // Removing before adding keeps exactly one subscription when the control is loaded
            // again, for example after navigating away and back.
            authentication.SessionChanged -= Authentication_SessionChanged;
            authentication.SessionChanged += Authentication_SessionChanged;
            LoadValues();
            // Not awaited, so loading is not held up by the lookup; LicenseStateText is filled in
            // when it completes.
            _ = RefreshLicenseStateAsync();
        };
        // Pairs with the Loaded subscription, so an unloaded view is no longer referenced by the
        // event or updated through it.
        Unloaded += (_, _) => authentication.SessionChanged -= Authentication_SessionChanged;
    }
    void LoadValues()
    {
        NameBox.Text = settings.Current.UserName;
        // Any stored value other than "es", including null or empty, shows English selected, which
        // matches Save writing only "es" or "en".
        EnglishOption.IsChecked = settings.Current.Language != "es";
        SpanishOption.IsChecked = settings.Current.Language == "es";
        StartToggle.IsChecked = settings.Current.StartWithWindows;
        RestorePageToggle.IsChecked = settings.Current.RestoreLastPage;
        TrayToggle.IsChecked = settings.Current.MinimizeToTray;
        EfficiencyToggle.IsChecked = settings.Current.BackgroundEfficiency;
        MemoryCareToggle.IsChecked = settings.Current.BackgroundMemoryCare;
        // Picks the item whose Tag parses to the stored percentage. A stored value with no
        // matching item, such as 87, falls back to the second item, the 85% entry.
        MemoryThresholdCombo.SelectedItem = MemoryThresholdCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => int.TryParse(item.Tag?.ToString(), out var value) && value == settings.Current.MemoryCareThresholdPercent)
            ?? MemoryThresholdCombo.Items[1];
        CrashToggle.IsChecked = settings.Current.CrashReports;
        SensorToggle.IsChecked = settings.Current.HardwareSensors;
        // Kernel, Secure Boot, virtualization security and power plan values are read fresh on
        // every load and are display-only; Save never writes them.
        var kernel = KernelInfoService.Read();
        KernelText.Text = kernel.Build + " • " + kernel.Architecture;
        SecureBootText.Text = TranslateState(kernel.SecureBoot);
        VbsText.Text = TranslateState(kernel.VirtualizationSecurity);
        PowerPlanText.Text = kernel.PowerPlan;
        // Also sets every localized account label, so the account area is filled before any
        // session event arrives.
        RefreshAccountState();
    }
    void Save_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only name stops the whole save, so none of the other changes are
        // stored either.
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { status(LocalizationService.IsSpanish ? "Escribe un nombre antes de guardar" : "Enter a name before saving"); return; }
        settings.Current.UserName = NameBox.Text.Trim();
        settings.Current.Language = SpanishOption.IsChecked == true ? "es" : "en";
        // While an animated wallpaper is selected and its file still exists, startup is forced on
        // and the checkbox is ticked to match. If the file is missing, the user's choice is kept.
        var animatedWallpaper = settings.Current.WallpaperKind == "animated" && File.Exists(settings.Current.WallpaperPath);
        settings.Current.StartWithWindows = animatedWallpaper || StartToggle.IsChecked == true;
        if (animatedWallpaper) StartToggle.IsChecked = true;
        settings.Current.RestoreLastPage = RestorePageToggle.IsChecked == true;
        settings.Current.MinimizeToTray = TrayToggle.IsChecked == true;
        settings.Current.BackgroundEfficiency = EfficiencyToggle.IsChecked == true;
        settings.Current.BackgroundMemoryCare = MemoryCareToggle.IsChecked == true;
        // A missing selection or a non-numeric Tag saves 85. A parsed value outside 80–90 is
        // clamped, so 95 becomes 90.
        settings.Current.MemoryCareThresholdPercent = int.TryParse((MemoryThresholdCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var threshold) ? Math.Clamp(threshold, 80, 90) : 85;
        settings.Current.CrashReports = CrashToggle.IsChecked == true;
        settings.Current.HardwareSensors = SensorToggle.IsChecked == true;
        // The registry entry is updated before the settings file is written, so an exception from
        // the registry call leaves the file unsaved.
        ConfigureStartup(settings.Current.StartWithWindows);
        settings.Save();
        // Runs after Save, so the host switches to the persisted language. RefreshAccountState
        // then rebuilds the account texts in that language because it reads
        // settings.Current.Language.
        applyLanguage(settings.Current.Language);
        RefreshAccountState();
        status(LocalizationService.IsSpanish ? "Preferencias guardadas y traducción aplicada" : "Preferences saved and language applied");
    }
    async void Register_Click(object sender, RoutedEventArgs e)
    {
        await RunAccountActionAsync(async () =>
        {
            // Failures are caught and the account state refreshed by RunAccountActionAsync, so
            // this lambda handles only success. The password box is cleared only after a
            // successful call.
            var session = await authentication.RegisterAsync(EmailBox.Text, PasswordBox.Password, NameBox.Text);
            PasswordBox.Clear();
            status(LocalizationService.IsSpanish ? "Cuenta creada para " + session.Email : "Account created for " + session.Email);
        });
    }
    async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        await RunAccountActionAsync(async () =>
        {
            var session = await authentication.SignInAsync(EmailBox.Text, PasswordBox.Password);
            PasswordBox.Clear();
            // A blank display name leaves the local name unchanged. Otherwise it replaces both the
            // stored and the shown name and is saved at once, without waiting for Save.
            if (!string.IsNullOrWhiteSpace(session.DisplayName))
            {
                settings.Current.UserName = session.DisplayName;
                NameBox.Text = session.DisplayName;
                settings.Save();
            }
            status(LocalizationService.IsSpanish ? "Sesión iniciada como " + session.Email : "Signed in as " + session.Email);
        });
    }
    async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        await RunAccountActionAsync(async () =>
        {
            await authentication.SendPasswordResetAsync(EmailBox.Text);
            status(LocalizationService.IsSpanish ? "Correo de recuperación enviado" : "Password reset email sent");
        });
    }
    void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Answering anything but Yes returns with nothing changed.
        if (MessageBox.Show(LocalizationService.IsSpanish ? "Se cerrará tu sesión y DALNELIO volverá a la pantalla de acceso. Los cambios de Windows no se revertirán automáticamente." : "You will be signed out and DALNELIO will return to the account screen. Windows changes will not be reverted automatically.", "DALNELIO Optimizer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        authentication.SignOut();
        PasswordBox.Clear();
        // Onboarding is reset and a new instance is launched before shutdown, so the app reopens
        // at its account screen. With no known process path it only shuts down.
        settings.ResetOnboarding();
        if (!string.IsNullOrWhiteSpace(Environment.ProcessPath))
            Process.Start(new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = true });
        Application.Current.Shutdown();
    }
    /// <summary>
    /// Disables the account buttons while the action runs and turns three exception kinds into
    /// status messages; other exceptions are not caught here. The finally block re-enables the
    /// buttons and refreshes account and license text on both success and failure.
    /// </summary>
    async Task RunAccountActionAsync(Func<Task> action)
    {
        SetAccountBusy(true);
        try
        {
            await action();
        }
        catch (FirebaseAuthException exception)
        {
            status(FriendlyAccountError(exception.Code));
        }
        catch (HttpRequestException)
        {
            status(LocalizationService.IsSpanish ? "No se pudo conectar con el servicio de Cuenta DALNELIO. Revisa tu conexión." : "Could not reach DALNELIO Account services. Check your connection.");
        }
        catch (TaskCanceledException)
        {
            // A cancelled task is reported to the user as a slow response.
            status(LocalizationService.IsSpanish ? "El servicio de Cuenta DALNELIO tardó demasiado en responder" : "DALNELIO Account services took too long to respond");
        }
        finally
        {
            SetAccountBusy(false);
            // Must follow SetAccountBusy(false), because it overwrites the "connecting" text that
            // SetAccountBusy left in AccountStateText.
            RefreshAccountState();
            await RefreshLicenseStateAsync();
        }
    }
    /// <summary>
    /// Touches only the three signed-out buttons, not SignOutButton. It sets the state text only
    /// when busy; restoring that text is left to RefreshAccountState.
    /// </summary>
    void SetAccountBusy(bool busy)
    {
        SignInButton.IsEnabled = !busy;
        RegisterButton.IsEnabled = !busy;
        ResetPasswordButton.IsEnabled = !busy;
        if (busy) AccountStateText.Text = LocalizationService.IsSpanish ? "Conectando de forma segura…" : "Connecting securely…";
    }
    void Authentication_SessionChanged(object? sender, EventArgs e)
    {
        // Dispatcher.Invoke runs the refresh on the control's UI thread, since WPF elements may
        // only be changed from the thread that owns them.
        Dispatcher.Invoke(() => { RefreshAccountState(); _ = RefreshLicenseStateAsync(); });
    }
    async Task RefreshLicenseStateAsync()
    {
        // When signed out, no lookup is made and the text shows no license at once.
        if (!authentication.IsSignedIn)
        {
            LicenseStateText.Text = settings.Current.Language == "es" ? "Sin licencia activa" : "No active license";
            return;
        }
        try
        {
            // Inside this block the local status shadows the status callback field.
            var status = await licensing.GetStatusAsync();
            // Only a status that is both Active and Lifetime shows as licensed. An active status
            // without Lifetime displays "No active license".
            LicenseStateText.Text = status.Active && status.Lifetime
                ? settings.Current.Language == "es" ? "Licencia Lifetime · futuras versiones incluidas" : "Lifetime license · future versions included"
                : settings.Current.Language == "es" ? "Sin licencia activa" : "No active license";
        }
        catch (FirebaseAuthException)
        {
            LicenseStateText.Text = LocalizationService.IsSpanish ? "No se pudo comprobar el acceso en este momento" : "Access could not be checked right now";
        }
    }
    void RefreshAccountState()
    {
        // Language comes from settings.Current rather than LocalizationService, so after Save
        // these texts follow the saved choice.
        bool spanish = settings.Current.Language == "es";
        var session = authentication.Session;
        // Exactly one panel is visible: the sign-in form when Session is null, or the license and
        // sign-out area otherwise.
        SignedOutPanel.Visibility = session == null ? Visibility.Visible : Visibility.Collapsed;
        SignedInPanel.Visibility = session == null ? Visibility.Collapsed : Visibility.Visible;
        AccountStateText.Text = session == null ? (spanish ? "Sin sesión iniciada" : "Not signed in") : (!string.IsNullOrWhiteSpace(session.DisplayName) ? session.DisplayName : (spanish ? "Cuenta DALNELIO conectada" : "DALNELIO account connected"));
        // With no session, the email line instead reports whether the account service is
        // configured.
        AccountEmailText.Text = session?.Email ?? (authentication.IsConfigured ? (spanish ? "Cuenta DALNELIO lista para iniciar sesión" : "DALNELIO Account is ready to sign in") : (spanish ? "Servicios de Cuenta DALNELIO no disponibles" : "DALNELIO Account services unavailable"));
        AccountEyebrow.Text = spanish ? "CUENTA DALNELIO" : "DALNELIO ACCOUNT";
        AccountTitle.Text = spanish ? "Sincronización privada de cuenta" : "Private account synchronization";
        AccountDescription.Text = spanish ? "Tu Cuenta DALNELIO protege la activación, los dispositivos autorizados y la sincronización privada." : "Your DALNELIO Account protects activation, authorized devices and private synchronization.";
        EmailLabel.Text = spanish ? "Correo electrónico" : "Email";
        PasswordLabel.Text = spanish ? "Contraseña" : "Password";
        ResetPasswordButton.Content = spanish ? "Recuperar contraseña" : "Reset password";
        RegisterButton.Content = spanish ? "Crear cuenta" : "Create account";
        SignInButton.Content = spanish ? "Iniciar sesión" : "Sign in";
        SignOutButton.Content = spanish ? "Cerrar sesión" : "Sign out";
        SignedInTitle.Text = spanish ? "Sesión protegida en esta cuenta de Windows" : "Session protected on this Windows account";
        SignedInDescription.Text = spanish ? "El token de renovación se cifra localmente. DALNELIO nunca guarda tu contraseña." : "The refresh token is encrypted locally. Your password is never stored by DALNELIO.";
    }
    /// <summary>
    /// English text passes through unchanged. In Spanish the listed state strings are translated,
    /// and any other value is shown as is.
    /// </summary>
    static string TranslateState(string value)
    {
        if (!LocalizationService.IsSpanish) return value;
        return value switch
        {
            "Enabled" => "Activado",
            "Disabled / unavailable" => "Desactivado / no disponible",
            "Running" => "En ejecución",
            "Enabled, not running" => "Activado, sin ejecución",
            "Disabled" => "Desactivado",
            "Not reported" => "No reportado",
            _ => value
        };
    }

    /// <summary>
    /// Codes not listed, including an empty code, fall through to a generic message in both
    /// languages.
    /// </summary>
    static string FriendlyAccountError(string code) => LocalizationService.IsSpanish
        ? code switch
        {
            "INVALID_EMAIL" or "EMAIL_REQUIRED" => "Escribe un correo electrónico válido",
            "WEAK_PASSWORD" => "La contraseña debe tener al menos 6 caracteres",
            "EMAIL_EXISTS" => "Ese correo ya tiene una Cuenta DALNELIO",
            "INVALID_LOGIN_CREDENTIALS" or "EMAIL_NOT_FOUND" or "INVALID_PASSWORD" => "El correo o la contraseña no son correctos",
            _ => "No fue posible completar la operación de Cuenta DALNELIO"
        }
        : code switch
        {
            "INVALID_EMAIL" or "EMAIL_REQUIRED" => "Enter a valid email address",
            "WEAK_PASSWORD" => "The password must contain at least 6 characters",
            "EMAIL_EXISTS" => "That email already has an DALNELIO Account",
            "INVALID_LOGIN_CREDENTIALS" or "EMAIL_NOT_FOUND" or "INVALID_PASSWORD" => "The email or password is incorrect",
            _ => "The DALNELIO Account operation could not be completed"
        };
    /// <summary>
    /// Writes or removes the current user's Run value holding the quoted executable path, and the
    /// quotes keep a path with spaces as one command. DeleteValue with false does nothing when the
    /// value is absent. With no known process path, even an enabled request removes the entry.
    /// </summary>
    static void ConfigureStartup(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        if (enabled && !string.IsNullOrWhiteSpace(Environment.ProcessPath))
            key?.SetValue("DALNELIO Optimizer", "\"" + Environment.ProcessPath + "\"");
        else key?.DeleteValue("DALNELIO Optimizer", false);
    }
    void OpenLocalData_Click(object sender, RoutedEventArgs e)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveZa", "BridaLio");
        // Creating the folder first means Explorer always opens an existing folder; the call does
        // nothing if the folder is already there.
        Directory.CreateDirectory(directory);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + directory + "\"") { UseShellExecute = true });
    }
    void DeleteDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(LocalizationService.IsSpanish ? "Se eliminarán la referencia de rendimiento y los registros técnicos locales. La cuenta, licencia, preferencias y reversión no se tocarán." : "The performance baseline and local technical logs will be deleted. Account, license, preferences and rollback will remain untouched.", "DALNELIO Optimizer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanveZa", "BridaLio");
        var removed = 0;
        // Only these three fixed names are deleted. A missing file is skipped without being
        // counted, and one that fails to delete is skipped silently, so removed counts only real
        // deletions (for example 2 when crash.log is absent).
        foreach (var name in new[] { "performance-baseline.json", "crash.log", "diagnostics.json" })
        {
            try
            {
                var path = Path.Combine(directory, name);
                if (!File.Exists(path)) continue;
                File.Delete(path);
                removed++;
            }
            catch { }
        }
        status(LocalizationService.IsSpanish ? $"Se eliminaron {removed} archivos de diagnóstico local" : $"Deleted {removed} local diagnostic files");
    }
    void VerifyBuild_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Hashes the running executable. If its path is unknown, the thrown message becomes
            // the status text.
            var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Executable path unavailable");
            using var stream = File.OpenRead(executable);
            var sha = Convert.ToHexString(SHA256.HashData(stream));
            string subject;
            // CreateFromSignedFile throws for a file without an embedded signature, and that case
            // is reported as an unsigned build. Only the first 12 of the digest's 64 hex
            // characters are shown.
            try { subject = X509Certificate.CreateFromSignedFile(executable).Subject; }
            catch { subject = LocalizationService.IsSpanish ? "compilación de desarrollo sin firma" : "unsigned development build"; }
            status(LocalizationService.IsSpanish ? "SHA-256 " + sha[..12] + "… · " + subject : "SHA-256 " + sha[..12] + "… · " + subject);
        }
        catch (Exception exception) { status(exception.Message); }
    }

    async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Awaits the host's update check when one was supplied; otherwise it only reports that
        // checking is unavailable.
        if (checkForUpdates == null) status(LocalizationService.IsSpanish ? "La comprobación de actualizaciones no está disponible" : "Update checking is unavailable");
        else await checkForUpdates();
    }
}
