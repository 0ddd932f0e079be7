/*
 * Runs a five-step first-run wizard, showing one panel at a time through ShowStep: account,
 * activation, PC type, hardware detection and optimization level. Sign-in or registration goes
 * through RunAccountActionAsync. ContinueAfterAuthenticationAsync then reads the license status
 * and either stops at activation or registers this device and moves on. Every step writes its
 * choice into the shared settings.Current, and Save persists it. Finish_Click marks onboarding
 * complete and closes the dialog with DialogResult true. ReadHardware gathers hardware facts off
 * the UI thread for the detection step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LanveZa.BridaLio.Services;

namespace LanveZa.BridaLio;

public partial class OnboardingWindow : Window
{
    /// <summary>
    /// Shared settings object: every step writes into settings.Current, and nothing is persisted
    /// until Save is called.
    /// </summary>
    private readonly AppSettingsService settings;
    private readonly FirebaseAuthService authentication;
    /// <summary>
    /// Built in the constructor from the same authentication service, so license calls act for
    /// whichever session that service holds.
    /// </summary>
    private readonly FirebaseLicenseService licensing;
    /// <summary>
    /// Set while a sign-in or registration call is in flight, so repeated clicks return early
    /// instead of starting a second request.
    /// </summary>
    private bool accountBusy;
    /// <summary>
    /// Same re-entry guard as accountBusy, but for code redemption.
    /// </summary>
    private bool activationBusy;

    public OnboardingWindow(AppSettingsService settings, FirebaseAuthService authentication)
    {
        InitializeComponent();
        this.settings = settings;
        this.authentication = authentication;
        licensing = new FirebaseLicenseService(authentication);
        // Setup waits for Loaded so that theme, language and session checks run once the named
        // controls exist.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        MonochromeTheme.Apply(this);
        // Any stored language other than "es", including null, selects English.
        EnglishOption.IsChecked = settings.Current.Language != "es";
        SpanishOption.IsChecked = settings.Current.Language == "es";
        ApplySelectedLanguage();

        // An existing session skips the account form and goes straight to the license check, which
        // may close the window at once for a returning user. A device registration that fails
        // keeps the account step open with the error, so the user can sign in again.
        if (authentication.IsSignedIn)
        {
            PopulateAccount(authentication.Session);
            try
            {
                await ContinueAfterAuthenticationAsync();
            }
            catch (Exception ex)
            {
                AccountStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 133, 133));
                AccountStatus.Text = FriendlyAccountError((ex as FirebaseAuthException)?.Code ?? string.Empty);
            }
        }
        else
        {
            NameBox.Focus();
        }
    }

    private async void CreateAccount_Click(object sender, RoutedEventArgs e)
    {
        // A name is required only when creating an account; signing in works without it.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            AccountStatus.Text = LocalizationService.IsSpanish
                ? "Escribe tu nombre antes de crear la cuenta."
                : "Write your name before creating the account.";
            return;
        }

        await RunAccountActionAsync(async () =>
        {
            // The name is trimmed before it is sent, while the email and password are passed
            // exactly as typed.
            var session = await authentication.RegisterAsync(EmailBox.Text, PasswordBox.Password, NameBox.Text.Trim());
            PopulateAccount(session);
        });
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        await RunAccountActionAsync(async () =>
        {
            var session = await authentication.SignInAsync(EmailBox.Text, PasswordBox.Password);
            PopulateAccount(session);
        });
    }

    /// <summary>
    /// Wraps a sign-in or register call with the busy guard, a progress message and error mapping.
    /// Service error codes become localized text, and any other exception shows a generic
    /// connection message. On success the password box is cleared, the chosen language is saved and
    /// applied, and the license check runs. The finally block always re-enables both buttons.
    /// </summary>
    private async Task RunAccountActionAsync(Func<Task> action)
    {
        if (accountBusy)
        {
            return;
        }
        accountBusy = true;
        CreateAccountButton.IsEnabled = SignInButton.IsEnabled = false;
        AccountStatus.Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170));
        AccountStatus.Text = LocalizationService.IsSpanish ? "Conectando de forma segura con DALNELIO…" : "Connecting securely to DALNELIO…";
        try
        {
            await action();
            PasswordBox.Clear();
            // The language is taken from the radio buttons again here, so a change made while
            // signing in is kept.
            settings.Current.Language = SpanishOption.IsChecked == true ? "es" : "en";
            settings.Save();
            ApplySelectedLanguage();
            await ContinueAfterAuthenticationAsync();
        }
        catch (FirebaseAuthException ex)
        {
            AccountStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 133, 133));
            AccountStatus.Text = FriendlyAccountError(ex.Code);
        }
        catch (Exception)
        {
            AccountStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 133, 133));
            AccountStatus.Text = LocalizationService.IsSpanish
                ? "No fue posible conectar con DALNELIO. Revisa tu conexión e inténtalo de nuevo."
                : "Could not connect to DALNELIO. Check your connection and try again.";
        }
        finally
        {
            accountBusy = false;
            CreateAccountButton.IsEnabled = SignInButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Decides where to go after authentication. If the status lookup throws, it is treated as
    /// having no active license, so the user lands on activation rather than an error. An active
    /// license registers this device first. The window then closes only when onboarding was already
    /// finished and a user name is stored; otherwise it continues at the PC type step.
    /// </summary>
    private async Task ContinueAfterAuthenticationAsync()
    {
        LicenseStatus licenseState;
        try
        {
            licenseState = await licensing.GetStatusAsync();
        }
        catch
        {
            licenseState = new LicenseStatus(false, "none", false, null, 0);
        }

        if (!licenseState.Active)
        {
            ShowStep(2);
            return;
        }

        // Device registration is awaited before any navigation, so a failure here stops the flow
        // at the current step.
        await licensing.RegisterCurrentDeviceAsync();
        if (settings.Current.OnboardingComplete && !string.IsNullOrWhiteSpace(settings.Current.UserName))
        {
            DialogResult = true;
        }
        else
        {
            ShowStep(3);
        }
    }

    /// <summary>
    /// Redeems the typed code. A redeem call that succeeds but reports an inactive license is
    /// turned into an exception, so both failure paths share the handler below.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (activationBusy)
        {
            return;
        }
        activationBusy = true;
        ActivateButton.IsEnabled = false;
        ActivationStatus.Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170));
        ActivationStatus.Text = settings.Current.Language == "es"
            ? "Validando el código de forma segura…"
            : "Validating the code securely…";
        try
        {
            var result = await licensing.RedeemAsync(ActivationCodeBox.Text);
            if (!result.Active)
            {
                throw new FirebaseAuthException("INACTIVE_LICENSE", "Access was not activated.");
            }
            await licensing.RegisterCurrentDeviceAsync();
            ActivationStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 245, 245));
            ActivationStatus.Text = settings.Current.Language == "es"
                ? "Beneficio aplicado a tu Cuenta DALNELIO."
                : "Benefit applied to your DALNELIO Account.";
            // The short pause keeps the success message visible before the panel changes.
            await Task.Delay(650);
            ShowStep(3);
        }
        catch (FirebaseAuthException ex)
        {
            // Before showing an error, the status is checked once more. If the account is active
            // anyway, for example from an earlier redemption, the flow continues; failures of this
            // lookup are ignored and the original error is shown.
            try
            {
                var current = await licensing.GetStatusAsync();
                if (current.Active)
                {
                    await licensing.RegisterCurrentDeviceAsync();
                    ShowStep(3);
                    return;
                }
            }
            catch { }

            ActivationStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 133, 133));
            ActivationStatus.Text = FriendlyActivationError(ex.Code);
        }
        catch (Exception)
        {
            // A network failure shows the generic activation error instead of leaving this handler.
            ActivationStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 133, 133));
            ActivationStatus.Text = FriendlyActivationError(string.Empty);
        }
        finally
        {
            activationBusy = false;
            ActivateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fills the form from a session. A stored user name is never overwritten. When none is stored,
    /// it comes from the display name or else from the part of the email before the first '@'; an
    /// email with no '@' is used whole.
    /// </summary>
    private void PopulateAccount(FirebaseSession session)
    {
        if (string.IsNullOrWhiteSpace(settings.Current.UserName))
        {
            settings.Current.UserName = !string.IsNullOrWhiteSpace(session.DisplayName)
                ? session.DisplayName
                : session.Email.Split('@')[0];
        }

        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            NameBox.Text = settings.Current.UserName;
        }
        EmailBox.Text = session.Email;
    }

    private void Language_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events fired before the window is loaded do not save the language or re-apply
        // text.
        if (!IsLoaded)
        {
            return;
        }
        settings.Current.Language = sender == SpanishOption ? "es" : "en";
        settings.Save();
        LocalizationService.Apply(this, settings.Current.Language);
    }

    private async void PcTypeContinue_Click(object sender, RoutedEventArgs e)
    {
        // DesktopOption needs no test: it is the fallback whenever neither Laptop nor All-in-one
        // is checked. The value stays in memory until a later Save, such as the one in
        // Finish_Click.
        settings.Current.PcType = LaptopOption.IsChecked == true
            ? "laptop"
            : AllInOneOption.IsChecked == true ? "all-in-one" : "desktop";
        // The detection panel is shown with placeholders first, because the WMI queries can take a
        // moment.
        ShowStep(4);
        DetectedOs.Text = "Detecting…";
        DetectedArchitecture.Text = DetectedCpu.Text = DetectedGpu.Text = DetectedRam.Text = "—";
        // Task.Run keeps the WMI queries off the UI thread. The await resumes on the dispatcher,
        // so the text blocks below can be updated directly.
        var hardware = await Task.Run(ReadHardware);
        DetectedOs.Text = hardware.Os;
        DetectedArchitecture.Text = hardware.Architecture;
        DetectedCpu.Text = hardware.Cpu;
        DetectedGpu.Text = hardware.Gpu;
        DetectedRam.Text = hardware.Ram;
    }

    private void DetectionContinue_Click(object sender, RoutedEventArgs e) => ShowStep(5);

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        settings.Current.Language = SpanishOption.IsChecked == true ? "es" : "en";
        // High maps to "high" with profile "gaming", Low to "low" with "office", and anything
        // else, including Medium, to "medium" with "balanced".
        settings.Current.OptimizationLevel = HighOption.IsChecked == true ? "high" : LowOption.IsChecked == true ? "low" : "medium";
        settings.Current.ActiveProfile = HighOption.IsChecked == true ? "gaming" : LowOption.IsChecked == true ? "office" : "balanced";
        settings.Current.OnboardingComplete = true;
        settings.Save();
        DialogResult = true;
    }

    /// <summary>
    /// Only the panel whose number matches step is visible, and only its header label turns white.
    /// A value outside 1 to 5 hides every panel.
    /// </summary>
    private void ShowStep(int step)
    {
        AccountPanel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        ActivationPanel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        PcTypePanel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        DetectionPanel.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
        OptimizationPanel.Visibility = step == 5 ? Visibility.Visible : Visibility.Collapsed;

        var active = new SolidColorBrush(Colors.White);
        var idle = new SolidColorBrush(Color.FromRgb(85, 85, 85));
        StepOneLabel.Foreground = step == 1 ? active : idle;
        StepTwoLabel.Foreground = step == 2 ? active : idle;
        StepThreeLabel.Foreground = step == 3 ? active : idle;
        StepFourLabel.Foreground = step == 4 ? active : idle;
        StepFiveLabel.Foreground = step == 5 ? active : idle;
    }

    private void ApplySelectedLanguage()
    {
        LocalizationService.Apply(this, settings.Current.Language);
    }

    private static string FriendlyActivationError(string code) => code switch
    {
        "CODE_NOT_FOUND" or "INVALID_CODE" => LocalizationService.IsSpanish
            ? "El código no es válido. Revisa cada carácter e inténtalo de nuevo."
            : "That code is not valid. Check every character and try again.",
        "ALREADY_EXISTS" or "CODE_USED" or "FAILED_PRECONDITION" => LocalizationService.IsSpanish
            ? "Ese código ya fue utilizado."
            : "That code has already been used.",
        "UNAUTHENTICATED" => LocalizationService.IsSpanish
            ? "Tu sesión terminó. Vuelve a iniciar sesión."
            : "Your session ended. Sign in again.",
        "DEVICE_LIMIT" => LocalizationService.IsSpanish
            ? "La cuenta alcanzó el límite de dispositivos autorizados."
            : "The account reached its authorized-device limit.",
        "CODE_EXPIRED" => LocalizationService.IsSpanish
            ? "Terminó el periodo comunitario para canjear este código."
            : "The community redemption period for this code has ended.",
        _ => LocalizationService.IsSpanish
            ? "No pudimos completar la activación. Revisa tu conexión e inténtalo de nuevo."
            : "We could not complete activation. Check your connection and try again."
    };

    private static string FriendlyAccountError(string code) => code switch
    {
        "INVALID_EMAIL" or "EMAIL_REQUIRED" => LocalizationService.IsSpanish
            ? "Escribe un correo electrónico válido."
            : "Enter a valid email address.",
        "WEAK_PASSWORD" => LocalizationService.IsSpanish
            ? "La contraseña debe tener al menos 6 caracteres."
            : "The password must contain at least 6 characters.",
        "EMAIL_EXISTS" => LocalizationService.IsSpanish
            ? "Ese correo ya tiene una Cuenta DALNELIO. Inicia sesión."
            : "That email already has an DALNELIO Account. Sign in instead.",
        "INVALID_LOGIN_CREDENTIALS" or "EMAIL_NOT_FOUND" or "INVALID_PASSWORD" => LocalizationService.IsSpanish
            ? "El correo o la contraseña no son correctos."
            : "The email or password is incorrect.",
        "TOO_MANY_ATTEMPTS_TRY_LATER" => LocalizationService.IsSpanish
            ? "Hubo demasiados intentos. Espera un momento y vuelve a intentarlo."
            : "Too many attempts. Wait a moment and try again.",
        "NOT_CONFIGURED" => LocalizationService.IsSpanish
            ? "Los servicios de Cuenta DALNELIO no están disponibles en esta instalación."
            : "DALNELIO Account services are unavailable in this installation.",
        _ => LocalizationService.IsSpanish
            ? "No fue posible completar el acceso. Revisa tu conexión e inténtalo de nuevo."
            : "Could not complete sign-in. Check your connection and try again."
    };

    /// <summary>
    /// Walks the visual tree depth-first and replaces the text of TextBlocks, and Buttons whose
    /// Content is a plain string, wherever it matches a dictionary key exactly. Text or content
    /// without an exact key is left unchanged.
    /// </summary>
    private static void TranslateTree(DependencyObject parent, IReadOnlyDictionary<string, string> translations)
    {
        if (parent is TextBlock text && translations.TryGetValue(text.Text, out var translated))
        {
            text.Text = translated;
        }
        if (parent is Button button)
        {
            if (button.Content is string content && translations.TryGetValue(content, out var buttonTranslation))
            {
                button.Content = buttonTranslation;
            }
        }
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            TranslateTree(VisualTreeHelper.GetChild(parent, index), translations);
        }
    }

    /// <summary>
    /// Each WMI query is in its own try block, so one failed query keeps its fallback without
    /// losing the others. If WMI fails, the CPU name comes from the PROCESSOR_IDENTIFIER
    /// environment variable.
    /// </summary>
    private static HardwareSummary ReadHardware()
    {
        var kernel = KernelInfoService.Read();
        var cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Not reported";
        var gpu = "Not reported";
        var memory = "Not reported";
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
            cpu = searcher.Get().Cast<ManagementObject>().FirstOrDefault()?["Name"]?.ToString()?.Trim() ?? cpu;
        }
        catch { }
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            // Every adapter is listed, with blank names dropped. Two adapters come out as "A · B";
            // if none are left, the value reverts to "Not reported".
            var names = searcher.Get().Cast<ManagementObject>().Select(item => item["Name"]?.ToString()?.Trim()).Where(name => !string.IsNullOrWhiteSpace(name));
            gpu = string.Join(" · ", names);
            if (string.IsNullOrWhiteSpace(gpu)) gpu = "Not reported";
        }
        catch { }
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            var total = searcher.Get().Cast<ManagementObject>().FirstOrDefault()?["TotalPhysicalMemory"];
            if (total != null && double.TryParse(total.ToString(), out var bytes))
            {
                // The byte count is shown in binary gigabytes with one decimal: 17179869184 / 1024
                // / 1024 / 1024 = 16, shown as "16.0 GB".
                memory = $"{bytes / 1024d / 1024d / 1024d:0.0} GB";
            }
        }
        catch { }

        return new HardwareSummary(
            kernel.Version,
            RuntimeInformation.OSArchitecture + " operating system · " + RuntimeInformation.ProcessArchitecture + " app",
            cpu,
            gpu,
            memory);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closing at any step returns false, and nothing from the current step is saved.
        DialogResult = false;
    }

    private sealed record HardwareSummary(string Os, string Architecture, string Cpu, string Gpu, string Ram);
}
