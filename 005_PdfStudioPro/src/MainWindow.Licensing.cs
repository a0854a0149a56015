using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PdfStudioPro;

public partial class MainWindow
{
    /// <summary>Set by "continue in reader mode": the licence banner and the trial card stay hidden.</summary>
    private bool readingOnly;

    /// <summary>
    /// Checks the receipt at start-up and then every hour; the countdown and the banner are
    /// brought up to date every minute.
    /// </summary>
    private async void StartLicenseRefresh(object sender, RoutedEventArgs e)
    {
        if (licenseRefresh is not null) return;
        licenseRefresh = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        licenseRefresh.Tick += async (_, _) => await RefreshLicense(false, true);
        licenseRefresh.Start();
        licenseUiTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        licenseUiTimer.Tick += (_, _) => UpdateControls();
        licenseUiTimer.Start();
        await RefreshLicense(false, true);
    }

    /// <summary>
    /// Renews the receipt when it is due, or always when forced. A background check reports
    /// nothing; a check the user asked for reports its result in the status bar.
    /// </summary>
    private async Task RefreshLicense(bool force, bool quiet)
    {
        try
        {
            bool renewed = await license.RefreshIfNeededAsync(force, updateLifetime.Token);
            if (!quiet && !closed)
                Status.Text = UiText.Get(renewed ? "Licenza verificata." : "Nessuna licenza da verificare.");
        }
        catch (Exception failure) when (failure is HttpRequestException or IOException or InvalidOperationException
            or UnauthorizedAccessException or CryptographicException or FormatException or JsonException or OperationCanceledException)
        {
            if (!quiet && !closed) Status.Text = failure.Message;
        }
        if (!closed) UpdateControls();
    }

    private Task BeginTrialAsync() => Run(UiText.Get("Attivazione della prova di 14 giorni…"), async cancellation =>
    {
        var receipt = await license.StartTrialAsync(cancellation);
        Status.Text = UiText.Format($"Prova gratuita attiva fino al {receipt.TrialEndsAt?.ToLocalTime():g}.");
    }, true);

    private Task ActivateCodeAsync(string code) => Run(UiText.Get("Attivazione della licenza…"), async cancellation =>
    {
        await license.ActivateAsync(code, cancellation);
        Status.Text = UiText.Get("Licenza attivata.");
    }, true);

    /// <summary>The two sharing check boxes of the licence dialog: PC details first, then usage.</summary>
    private void KeyLicenseOptionChanged(object sender, RoutedEventArgs e)
    {
        var boxes = ((Panel)((CheckBox)sender).Parent).Children.OfType<CheckBox>().ToArray();
        try
        {
            license.SetDeviceDetailsPreference(boxes[0].IsChecked == true);
            license.SetUsagePreference(boxes[1].IsChecked == true);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            Status.Text = failure.Message;
        }
    }

    /// <summary>The trial countdown, the licence banner and the welcome trial card, from the licence state.</summary>
    private void UpdateLicensePresentation(bool idle, bool open)
    {
        var state = license.DisplayState();
        TrialCountdown.Text = state is { Phase: LicensePhase.Trial, EndsAt: { } end }
            ? UiText.Format($"Prova: {Math.Max(0, (int)Math.Ceiling((end - DateTimeOffset.UtcNow).TotalDays))} giorni")
            : "";
        TrialCountdown.Visibility = TrialCountdown.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Without a usable receipt a configured build only reads: the banner says why, unless
        // the user chose to keep reading.
        bool locked = !license.CanEdit;
        LicenseBanner.Visibility = locked && open && !readingOnly ? Visibility.Visible : Visibility.Collapsed;
        LicenseBannerTitle.Text = UiText.Get(LicenseTitle(state, license.Receipt));
        LicenseBannerDetail.Text = UiText.Get("Puoi continuare a leggere i documenti. Per modificarli attiva una licenza o verifica quella che hai.");
        LicenseBannerPrimary.Content = UiText.Get("Verifica licenza online");
        LicenseBannerSecondary.Content = UiText.Get("Attiva con il codice");
        LicenseBannerPrimary.IsEnabled = LicenseBannerSecondary.IsEnabled = idle;
        WelcomeTrialCard.Visibility = state.Phase == LicensePhase.FirstUse && !readingOnly ? Visibility.Visible : Visibility.Collapsed;
        WelcomeTrialButton.IsEnabled = WelcomeLicenseCodeButton.IsEnabled = idle;
    }

    private async void StartPublicTrial(object sender, RoutedEventArgs e) => await BeginTrialAsync();

    /// <summary>The licence dialog holds the code field and the activation.</summary>
    private void EnterLicenseCode(object sender, RoutedEventArgs e) => ManageLicense(sender, e);

    private async void LicenseBannerAction(object sender, RoutedEventArgs e) => await RefreshLicense(true, false);

    private void ContinueInReader(object sender, RoutedEventArgs e)
    {
        readingOnly = true;
        UpdateControls();
        Status.Text = UiText.Get("Modalità lettura: puoi aprire e leggere i documenti.");
    }

    /// <summary>A message to RG-Tech through the support endpoint; the dialog stays open until it is accepted.</summary>
    private void ShowFeedback(object sender, RoutedEventArgs e)
    {
        var dialog = new StudioDialog(this, "Segnala un problema o suggerisci una funzione",
            "Scrivi un messaggio a RG-Tech dall’app. Puoi lasciare il tuo nominativo e un recapito per ricevere una risposta.",
            [("Messaggio", ""), ("Nominativo (facoltativo)", ""), ("Recapito (facoltativo)", "")],
            validate: values => string.IsNullOrWhiteSpace(values[0]) ? "Scrivi il messaggio." : null,
            primary: "Invia", commit: SubmitSupportRequestAsync);
        if (dialog.ShowDialog() == true) Status.Text = UiText.Get("Messaggio inviato a RG-Tech.");
    }

    private void ShowGuide(object sender, RoutedEventArgs e) => new GuideWindow(this).ShowDialog();

    private void ShowAbout(object sender, RoutedEventArgs e) => MessageBox.Show(this,
        UiText.Format($"RG-PdfPro {StudioUpdates.CurrentVersion.ToString(3)}") + Environment.NewLine +
        UiText.Get("Editor PDF di RG-Tech.") + Environment.NewLine +
        UiText.Format($"Libreria PDF CydeVan {typeof(CydeVan.PdfDocument).Assembly.GetName().Version?.ToString(3)}"),
        UiText.Get("Informazioni"), MessageBoxButton.OK, MessageBoxImage.Information);
}
