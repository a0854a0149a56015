/*
 * Wraps an embedded installer bundle with a small launcher. It parses the command line and may
 * show a dialog for language, printer and privacy choices, then extracts the bundle to a temporary
 * folder and runs it with the forwarded arguments. Main drives the flow. The dialog reads, and the
 * launcher writes, the same per-user marker files under SettingsDirectory, where a file's mere
 * presence means a privacy option is on. The exit code is the bundle's own, or a fixed Windows
 * installer code when arguments are bad, the dialog is cancelled or launching fails.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;

internal static class SetupLauncher
{
    /// <summary>
    /// One selectable UI language. Code is a two-letter ISO name matched against the current UI
    /// culture and the lang argument; Lcid is the numeric identifier handed to the bundle.
    /// </summary>
    sealed class Language
    {
        readonly string name;
        internal readonly string Code;
        internal readonly string Lcid;
        internal readonly string Title;
        internal readonly string Label;
        internal readonly string Note;
        internal readonly string Next;
        internal readonly string Cancel;
        internal readonly string Failed;

        internal Language(string code, string lcid, string name, string title, string label,
                          string note, string next, string cancel, string failed)
        {
            this.name = name; Code = code; Lcid = lcid; Title = title; Label = label;
            Note = note; Next = next; Cancel = cancel; Failed = failed;
        }
        /// <summary>
        /// The combo box displays items through ToString, so the list shows each language's native
        /// name.
        /// </summary>
        public override string ToString() { return name; }
    }

    /// <summary>
    /// Order matters: Main falls back to index 1 when the UI culture has no match, and
    /// PrinterOptions and PrivacyLabels are read with the same index.
    /// </summary>
    static readonly Language[] Languages =
    {
        new Language("it", "1040", "Italiano", "Installa DalteLix", "Lingua",
                     "La lingua scelta sarà usata durante l’installazione e nell’app.",
                     "Continua", "Annulla", "Impossibile avviare il setup."),
        new Language("en", "1033", "English", "Install DalteLix", "Language",
                     "The selected language will be used in Setup and in the app.",
                     "Continue", "Cancel", "Could not start Setup."),
        new Language("de", "1031", "Deutsch", "DalteLix installieren", "Sprache",
                     "Die gewählte Sprache gilt für die Installation und die App.",
                     "Weiter", "Abbrechen", "Die Installation konnte nicht gestartet werden."),
        new Language("fr", "1036", "Français", "Installer DalteLix", "Langue",
                     "La langue sélectionnée sera utilisée pendant l’installation et dans l’application.",
                     "Continuer", "Annuler", "Impossible de démarrer l’installation."),
        new Language("es", "3082", "Español", "Instalar DalteLix", "Idioma",
                     "El idioma seleccionado se usará en la instalación y en la aplicación.",
                     "Continuar", "Cancelar", "No se pudo iniciar la instalación.")
    };

    /// <summary>
    /// Parallel to Languages, so entry i must be in the same language as Languages[i].
    /// </summary>
    static readonly string[] PrinterOptions = {
        "Installa la stampante virtuale DalteLix PDF",
        "Install the DalteLix PDF virtual printer",
        "Virtuellen Drucker DalteLix PDF installieren",
        "Installer l’imprimante virtuelle DalteLix PDF",
        "Instalar la impresora virtual DalteLix PDF" };
    /// <summary>
    /// Names of the marker files whose existence records each consent.
    /// </summary>
    const string UsagePreference = "share-usage-statistics";
    const string DevicePreference = "share-device-details";
    /// <summary>
    /// One row per language in Languages order; the columns are usage checkbox, device checkbox and
    /// privacy link text.
    /// </summary>
    static readonly string[,] PrivacyLabels = {
        { "Condividi statistiche di utilizzo della prova",
          "Condividi nome del PC e versione di Windows",
          "Informativa privacy" },
        { "Share trial usage statistics", "Share PC name and Windows version", "Privacy notice" },
        { "Nutzungsstatistik der Testversion teilen", "PC-Name und Windows-Version teilen", "Datenschutzhinweise" },
        { "Partager les statistiques d’utilisation de l’essai", "Partager le nom du PC et la version de Windows", "Confidentialité" },
        { "Compartir estadísticas de uso de la prueba", "Compartir nombre del PC y versión de Windows", "Aviso de privacidad" } };
    /// <summary>
    /// Per-user folder holding the marker files; it is created only when a preference is turned on.
    /// </summary>
    static readonly string SettingsDirectory = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "RG-Tech", "PdfStudioPro");

    /// <summary>
    /// Modal dialog. When showPrinter is false, only the title, language picker and note are
    /// visible, and the window is shorter with the buttons moved up to match.
    /// </summary>
    sealed class LanguageWindow : Form
    {
        internal Language Selected { get { return (Language)choices.SelectedItem; } }
        internal bool PrinterOffer { get { return printer.Checked; } }
        internal bool UsageConsent { get { return usage.Checked; } }
        internal bool DeviceConsent { get { return device.Checked; } }
        readonly ComboBox choices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly Label title = new Label { AutoSize = true };
        readonly Label label = new Label { AutoSize = true };
        readonly Label note = new Label { AutoSize = false };
        readonly CheckBox printer = new CheckBox { AutoSize = true };
        readonly CheckBox usage = new CheckBox { AutoSize = true };
        readonly CheckBox device = new CheckBox { AutoSize = true };
        readonly LinkLabel privacy = new LinkLabel { AutoSize = true };
        readonly Button next = new Button { DialogResult = DialogResult.OK };
        readonly Button cancel = new Button { DialogResult = DialogResult.Cancel };

        internal LanguageWindow(Language preferred, bool showPrinter, bool installPrinter)
        {
            Text = "DalteLix";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ClientSize = new Size(510, showPrinter ? 322 : 204); AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            BackColor = Color.FromArgb(246, 251, 249);
            Font = new Font("Segoe UI", 10F);
            title.Location = new Point(22, 19); title.Font = new Font(Font.FontFamily, 19F, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(0, 88, 73);
            label.Location = new Point(22, 75); choices.SetBounds(132, 72, 353, 27);
            note.SetBounds(22, 112, 462, 41);
            printer.Location = new Point(22, 153); printer.Visible = showPrinter; printer.Checked = installPrinter;
            usage.Location = new Point(22, 185); device.Location = new Point(22, 211); privacy.Location = new Point(24, 242);
            usage.Visible = device.Visible = privacy.Visible = showPrinter;
            // Checkboxes start from the previously saved choices: an existing marker file means
            // the option was on.
            usage.Checked = File.Exists(Path.Combine(SettingsDirectory, UsagePreference));
            device.Checked = File.Exists(Path.Combine(SettingsDirectory, DevicePreference));
            // Opens the privacy page in the default browser, the Italian page for Italian and the
            // English page for every other language; a missing handler is ignored.
            privacy.LinkClicked += delegate {
                string url = Selected.Code == "it" ? "privacy.html" : "en/privacy.html";
                try { Process.Start(new ProcessStartInfo("https://software.selnera.it/" + url) { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception) { /* no browser configured */ } };
            int buttonsY = showPrinter ? 273 : 155;
            cancel.SetBounds(256, buttonsY, 109, 32); next.SetBounds(376, buttonsY, 109, 32);
            next.BackColor = Color.FromArgb(8, 121, 110); next.ForeColor = Color.White;
            next.FlatStyle = FlatStyle.Flat; next.FlatAppearance.BorderSize = 0;
            // Enter and Escape map to Continue and Cancel, whose DialogResult values close the
            // dialog.
            AcceptButton = next; CancelButton = cancel;
            Controls.AddRange(new Control[] { title, label, choices, note, printer, usage, device, privacy, cancel, next });
            // Items and the change handler are in place before SelectedItem is set, so that
            // assignment raises SelectedIndexChanged and fills every text; preferred must be an
            // instance from Languages for this to happen.
            choices.Items.AddRange(Languages);
            choices.SelectedIndexChanged += delegate { UpdateLanguage(); };
            choices.SelectedItem = preferred;
        }

        /// <summary>
        /// Refreshes every visible text for the chosen language; the index lookups rely on the
        /// arrays being parallel to Languages.
        /// </summary>
        void UpdateLanguage()
        {
            Language language = Selected;
            title.Text = language.Title; label.Text = language.Label; choices.AccessibleName = language.Label; note.Text = language.Note;
            printer.Text = PrinterOptions[choices.SelectedIndex];
            usage.Text = PrivacyLabels[choices.SelectedIndex, 0];
            device.Text = PrivacyLabels[choices.SelectedIndex, 1];
            privacy.Text = PrivacyLabels[choices.SelectedIndex, 2];
            next.Text = language.Next; cancel.Text = language.Cancel;
        }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // Picks the default language from the Windows UI culture, e.g. a German UI gives "de"; any
        // unlisted language falls back to English at index 1.
        Language selected = Array.Find(Languages, delegate(Language item) {
            return item.Code == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; }) ?? Languages[1];
        bool quiet = false, explicitLanguage = false;
        // Null means no choice was made: the printer offer is forwarded, and consents are saved,
        // only when set.
        bool? offerPrinter = null, shareUsage = null, shareDevice = null;
        bool welcome = true;
        var forwarded = new StringBuilder();
        for (int i = 0; i < args.Length; i++)
        {
            string raw = args[i];
            // Switch prefixes are stripped and case is ignored, so "/Quiet", "--quiet" and
            // "-QUIET" all become "quiet".
            string arg = raw.TrimStart('-', '/').ToLowerInvariant();
            if (arg == "lang")
            {
                // A lang switch without a value, or with one matching neither a Code nor an Lcid
                // ("de" and "1031" both pick German), returns 87, the Windows invalid-parameter
                // code, before anything runs.
                if (++i >= args.Length)
                    return 87;
                string code = args[i];
                selected = Array.Find(Languages, item => item.Code == code ||
                    item.Lcid == code);
                if (selected == null)
                    return 87;
                explicitLanguage = true;
                continue;
            }
            // Consumed here and not forwarded; it becomes PdfPrinterOffer=0 below and also leaves
            // the printer box unchecked.
            if (arg == "no-pdf-printer")
            {
                offerPrinter = false;
                continue;
            }
            // Uninstall and layout runs still get the language dialog, but without printer and
            // privacy options, so no consents are recorded.
            if (arg == "uninstall" || arg == "layout")
                welcome = false;
            quiet |= arg == "quiet" || arg == "q" || arg == "passive";
            // Every other argument, including the quiet switches, is passed on to the child
            // command line, re-quoted.
            forwarded.Append(' ').Append(Quote(raw));
        }
        if (!quiet)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
        // The dialog is skipped in quiet mode or when the language came from the command line; the
        // consents then stay null and saved preferences are left untouched.
        if (!quiet && !explicitLanguage)
        {
            using (var dialog = new LanguageWindow(selected, welcome,
                   offerPrinter ?? true))
            {
                // Closing or cancelling returns 1602, the Windows code for an installation
                // cancelled by the user, without running the bundle.
                if (dialog.ShowDialog() != DialogResult.OK)
                    return 1602;
                selected = dialog.Selected;
                if (welcome)
                {
                    offerPrinter = dialog.PrinterOffer;
                    shareUsage = dialog.UsageConsent;
                    shareDevice = dialog.DeviceConsent;
                }
            }
        }
        // The chosen LCID reaches the bundle twice, as a lang switch and as a UiLanguage property,
        // e.g. " -lang 1036 UiLanguage=1036" for French.
        forwarded.Append(" -lang ").Append(selected.Lcid)
                 .Append(" UiLanguage=").Append(selected.Lcid);
        if (offerPrinter != null)
            forwarded.Append(" PdfPrinterOffer=").Append(offerPrinter.Value ? "1" : "0");
        try
        {
            // The bundle's exit code is returned unchanged. 3010 is the Windows
            // success-but-restart-needed code, so it counts as success when deciding whether to
            // save consents.
            int exit = RunBundle(forwarded.ToString());
            // Preferences are recorded only when the installer succeeded.
            if ((exit == 0 || exit == 3010) && shareUsage.HasValue && shareDevice.HasValue)
            {
                SavePreference(UsagePreference, shareUsage.Value);
                SavePreference(DevicePreference, shareDevice.Value);
            }
            return exit;
        }
        catch (Exception ex)
        {
            // Any exception from extracting or starting the bundle becomes 1603, the generic
            // Windows install-failure code. The message is shown in the chosen language unless the
            // run is quiet.
            if (!quiet)
                MessageBox.Show(selected.Failed + Environment.NewLine + ex.Message,
                    "DalteLix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1603;
        }
    }

    /// <summary>
    /// Stores a consent as a marker file: enabled writes a file containing "1" and disabled deletes
    /// it, since only presence is ever read. IO and access errors are swallowed, so a preference
    /// cannot stop setup.
    /// </summary>
    static void SavePreference(string name, bool enabled)
    {
        try
        {
            string file = Path.Combine(SettingsDirectory, name);
            if (enabled)
            {
                Directory.CreateDirectory(SettingsDirectory);
                File.WriteAllText(file, "1");
            }
            else
                File.Delete(file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { /* setup can still continue without this preference */ }
    }

    /// <summary>
    /// Extracts the embedded bundle into a fresh temp folder, runs it and waits for it, returning
    /// its exit code. The folder is removed afterwards even if launching throws.
    /// </summary>
    static int RunBundle(string arguments)
    {
        // A GUID in N format (32 hex digits) makes the folder name unique per run, and CreateNew
        // below refuses to overwrite an existing file.
        string directory = Path.Combine(Path.GetTempPath(), "DalteLix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string bundle = Path.Combine(directory, "DalteLix-Installer.exe");
        try
        {
            // Copies the manifest resource in 1 MiB chunks; the output stream is closed before the
            // process starts, so the file is not held open while it runs.
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelneRa.Setup.Bundle"))
            using (var output = new FileStream(bundle, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                resource.CopyTo(output, 1024 * 1024);
            // No shell is used: the extracted file is started directly with the quoted argument
            // string.
            using (var process = Process.Start(new ProcessStartInfo(bundle, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        finally
        {
            // The file is deleted first because a non-recursive Directory.Delete removes only an
            // empty folder; cleanup errors are ignored so they cannot replace the exit code.
            try { File.Delete(bundle); Directory.Delete(directory); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Wraps an argument in double quotes using Windows command-line escaping, where backslashes
    /// are literal unless they precede a quote. For example, a\"b becomes "a\\\"b", and the
    /// trailing backslash of C:\dir\ is doubled to "C:\dir\\" so it does not escape the closing
    /// quote.
    /// </summary>
    static string Quote(string value)
    {
        var quoted = new StringBuilder().Append('"');
        int backslashes = 0;
        foreach (char character in value)
        {
            // Backslashes are only counted here; the next character decides how many get written.
            if (character == '\\') backslashes++;
            else
            {
                // Before a quote, 2n+1 backslashes are written (n=1 gives three) so the quote
                // stays literal; before any other character, the n backslashes are written as they
                // were.
                quoted.Append('\\', character == '"' ? 2 * backslashes + 1 : backslashes)
                      .Append(character);
                backslashes = 0;
            }
        }
        // A trailing run is doubled because it now sits before the closing quote; an empty value
        // gives "".
        return quoted.Append('\\', 2 * backslashes).Append('"').ToString();
    }
}
