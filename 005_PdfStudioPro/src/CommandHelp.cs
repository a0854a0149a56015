/*
 * Attaches lazily built tooltips to the application's buttons, menu items, combo boxes and
 * sliders, taking their text from a static catalogue of Italian help topics. Register installs a
 * class-level Loaded handler. As each such control loads, SetHint replaces its plain tooltip with
 * an empty ToolTip whose Opened event calls Describe. Describe works out a label for the control,
 * picks a topic by alias or by title, and fills the tooltip with the title, the topic detail, the
 * shortcut keys and, for a disabled control, a reason. Caption digs a readable label out of a
 * control's content tree, and controls that loaded before Register ran get no hint until they load
 * again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace PdfStudioPro;

/// <summary>
/// Tooltip help for commands, driven entirely by the Topics table and the control's name, label and
/// original tooltip.
/// </summary>
internal static class CommandHelp
{
    /// <summary>
    /// Help catalogue searched by Describe. Aliases holds pipe-separated control names or visible
    /// labels. A topic with empty Aliases, such as "Acquista licenza", can only be found by the
    /// title comparison in Describe. Keys is display text only and binds no gesture.
    /// </summary>
    internal static readonly Topic[] Topics =
    [
        new("File", "Apri PDF", "Scegli un documento dal computer o trascinalo nella finestra. Ogni PDF si apre nella propria scheda.", "Ctrl+O", "FileOpenButton|OpenButton|WelcomeOpenButton"),
        new("File", "Apri PDF recente", "Mostra gli ultimi dieci PDF aperti. Seleziona un nome per tornare al documento.", "", "FileRecentButton"),
        new("File", "Cronologia versioni", "Consulta le copie locali salvate prima di sovrascrivere il PDF. Puoi visualizzare, ripristinare, esportare o eliminare una versione.", "", "VersionHistoryButton|VersionHistoryMenu"),
        new("File", "Impostazioni cronologia", "Scegli quante versioni conservare per ciascun PDF oppure per quanti giorni. Applica il limite per rimuovere automaticamente le copie scadute.", "", "VersionSettingsButton|VersionNoticeSettings"),
        new("File", "Scansiona", "Acquisisci da uno scanner WIA o TWAIN. Scegli solo fronte, fronte-retro automatico se disponibile oppure manuale.", "", "ScanButton"),
        new("File", "Crea PDF da zero…", "Apri un nuovo PDF con una pagina A4 vuota. Aggiungi testo, immagini o campi e salva il documento.", "", "BlankPdfButton"),
        new("Moduli", "Rendi compilabile…", "Individua righe, caselle di spunta e campi a caratteri separati in un PDF senza moduli. Fai clic nei campi per scrivere sulla pagina e seleziona le caselle con un clic.", "Tab e Maiusc+Tab per passare tra i campi · Esc per annullare", "RecognizeFormButton|RecognizedFormNotice"),
        new("File", "Crea PDF da file", "Seleziona documenti o immagini compatibili, riordinali e salvali in un unico PDF.", "", "ImageButton|WelcomeCreateButton"),
        new("File", "Unisci PDF", "Scegli i PDF da combinare e imposta l’ordine dei documenti. Se un file è protetto, inserisci la sua password.", "", "MergeButton"),
        new("File", "Comprimi PDF", "Riduci il peso delle immagini scegliendo qualità e risoluzione oppure indica una dimensione di uscita desiderata.", "", "CompactButton"),
        new("File", "Segnalibri", "Apri l’indice del documento per raggiungere una pagina o aggiungi un segnalibro alla pagina attiva.", "", "BookmarkButton"),
        new("File", "Confronta documenti", "Apri una seconda versione del PDF e osserva le differenze tra le pagine.", "", "CompareButton"),
        new("File", "Proprietà PDF", "Consulta le informazioni del documento e modifica titolo, autore, oggetto e parole chiave quando la modifica è consentita.", "", "InfoButton"),
        new("File", "Cerca aggiornamenti", "Controlla se è disponibile una nuova build di RG-PdfPro.", "", "CheckForUpdatesButton|UpdateReviewButton"),

        new("Lettura e stampa", "Cerca nel PDF", "Digita una parola o una frase e passa alle occorrenze trovate nel documento.", "Ctrl+F", "SearchButton|Cerca|NextMatch"),
        new("Lettura e stampa", "Adatta o espandi", "Adatta mostra tutta la pagina. Espandi porta la pagina al 75% del riquadro. Usa meno e più per lo zoom manuale.", "", "FitButton|ZoomIn|ZoomOut"),
        new("Lettura e stampa", "Seleziona e copia il testo", "Trascina sul testo nella pagina. Copia la selezione con il tasto destro o la tastiera.", "Ctrl+C", "ReadCopyMenu"),
        new("Lettura e stampa", "Salva", "Salva le modifiche nel PDF attivo. Dal menu accanto al pulsante scegli Salva con nome per creare una copia.", "Ctrl+S · Ctrl+Maiusc+S", "SaveButton|SaveMore|SaveAsMenu"),
        new("Lettura e stampa", "Stampa", "Apri l’anteprima. Imposta stampante, pagine, carta, scala, margini, colore e fronte-retro. Trascina il contenuto per regolare l’inquadratura.", "Ctrl+P", "PrintButton|PrintSubmit"),
        new("Lettura e stampa", "Stampa in PDF", "Salva in un nuovo PDF le facciate esattamente come impostate nell’anteprima.", "", "PrintPdf"),
        new("Lettura e stampa", "Stampante", "Scegli una stampante installata per visualizzarne i formati di carta e le opzioni fronte-retro.", "", "PrinterPick"),
        new("Lettura e stampa", "Facciate e ordine di stampa", "Scegli le pagine da stampare, per esempio 1, 2, 5-8, e regola l’ordine, il fronte-retro e quante pagine collocare per facciata.", "", "AllPages|CurrentPage|SelectedPages|CustomPages|PageParity|ReversePages|DuplexPick|ArrangementPick"),
        new("Lettura e stampa", "Formato e scala", "Imposta formato, orientamento, scala, margini e distanza tra le pagine sulla stessa facciata.", "", "PaperPick|OrientationPick|ScalePick|MarginPreset|PageGap"),
        new("Lettura e stampa", "Colore di stampa", "Scegli stampa a colori, bianco e nero o scala di grigi.", "", "ColorPick"),
        new("Lettura e stampa", "Sfoglia anteprima", "Vai alla facciata precedente o successiva prima di stampare.", "", "PreviousSheet|NextSheet"),
        new("Lettura e stampa", "Invia tramite email", "Apri una bozza nel client predefinito. Il PDF è allegato automaticamente nei client compatibili.", "", "MailPdfButton"),
        new("Lettura e stampa", "Annulla e ripeti", "Torna alla revisione precedente del PDF o ripristina la revisione appena annullata.", "Ctrl+Z · Ctrl+Y", "UndoButton|RedoButton"),

        new("Organizza", "Seleziona pagine", "Usa Ctrl per aggiungere miniature alla selezione e Maiusc per selezionare un intervallo. Trascina le miniature per riordinarle.", "Ctrl+A per tutte", ""),
        new("Organizza", "Copia e incolla pagine", "Copia le miniature selezionate e incollale nella scheda corrente o in un altro PDF aperto.", "Ctrl+C · Ctrl+V", "CopyPagesMenu|PastePagesMenu"),
        new("Organizza", "Ruota pagine", "Ruota le pagine selezionate di 90 gradi a sinistra o a destra.", "", "RotateLeftButton|RotateRightButton"),
        new("Organizza", "Raddrizza", "Correggi l’inclinazione con una rotazione precisa. Adatta il contenuto al foglio per conservarne i bordi.", "", "StraightenButton|StraightenPagesMenu"),
        new("Organizza", "Inserisci pagine", "Usa il più tra le miniature o il comando Organizza. Inserisci pagine vuote o seleziona un file da importare.", "", "InsertPagesButton|BeforeFirst"),
        new("Organizza", "Sostituisci pagine selezionate", "Sostituisci l’intervallo selezionato con le pagine di un altro PDF.", "", "ReplacePagesButton"),
        new("Organizza", "Dividi pagine", "Dividi il documento in più PDF dai punti selezionati. Il menu della miniatura permette anche di dividere un foglio in due parti.", "", "SplitButton|SplitPageMenu"),
        new("Organizza", "Estrai pagine selezionate", "Salva le pagine selezionate in un PDF separato.", "", "ExtractButton|ExtractPagesMenu"),
        new("Organizza", "Elimina pagine", "Rimuovi le pagine selezionate dal documento attivo.", "Canc", "DeletePagesMenu"),

        new("Organizza", "Ritaglia", "Seleziona il rettangolo da mantenere nella pagina.", "", "CropButton"),
        new("Organizza", "Filigrana", "Aggiungi, modifica o elimina la scritta sovrapposta alle pagine.", "", "WatermarkButton"),
        new("Organizza", "Numera pagine", "Scegli la pagina e il numero di partenza. Dallo stesso comando puoi rimuovere i numeri.", "", "NumberButton"),
        new("Organizza", "Intestazione e piè di pagina", "Inserisci testo al margine alto o basso. Usa {pagina} e {totale} per la numerazione e indica l’intervallo a cui applicarla.", "", "HeaderFooterButton"),

        new("Modifica e OCR", "Inserisci testo", "Seleziona il comando e fai clic sulla pagina per scrivere. Per modificare testo già presente fai doppio clic nel paragrafo.", "", "StampButton|EditParagraphMenu|ReadEditMenu"),
        new("Modifica e OCR", "Sposta testo", "Fai clic destro sul testo inserito o usa il comando nella barra di formattazione. Fai clic dove vuoi spostarlo, poi conferma.", "", "DraftMoveButton|MoveTextMenu"),
        new("Modifica e OCR", "Formatta il testo", "Seleziona il testo e scegli carattere, dimensione, colore, grassetto o corsivo. Imposta l’allineamento del paragrafo nella barra di formattazione.", "Ctrl+Invio per confermare · Esc per annullare", "FontPick|SizePick|BoldPick|ItalicPick|AlignPick|ColorPick"),
        new("Modifica e OCR", "Inserisci immagine", "Scegli un’immagine e fai clic per posizionarla. Selezionala per spostarla, ridimensionarla o ruotarla trascinando la maniglia sopra l’immagine.", "Maiusc durante la rotazione per intervalli di 15°", "InsertImageButton|EditImageMenu"),
        new("Modifica e OCR", "Copia o salva immagine", "Fai clic destro sull’immagine per copiarla o salvarla come file PNG.", "", "CopyImageMenu|SaveImageMenu"),
        new("Modifica e OCR", "Da immagine a testo (OCR)", "Avvia il riconoscimento dal pulsante OCR. Il documento salvato conserva testo modificabile, immagini indipendenti e tabelle riconosciute.", "", "OcrButton"),
        new("Modifica e OCR", "Qualità OCR", "In Automatica, PaddleOCR riprova con Medium le letture incerte. Puoi scegliere Small per la velocità o Medium per le scansioni difficili.", "", "OcrSettingsButton"),
        new("Modifica e OCR", "Aggiungi link", "Seleziona il testo nella pagina, fai clic destro e inserisci l’indirizzo del collegamento.", "", "AddLinkMenu"),

        new("Rivedi", "Evidenzia", "Scegli il colore e trascina sui passaggi da evidenziare. Rimuovi l’annotazione con il menu del tasto destro.", "", "MarkButton|RemoveHighlightMenu"),
        new("Rivedi", "Inserisci nota", "Fai clic nel punto della pagina e scrivi la nota. Fai clic sull’icona per leggere, modificare o eliminare la nota.", "", "NoteButton|Elimina nota"),
        new("Rivedi", "Elenco note", "Consulta le note del documento e seleziona una voce per raggiungere la pagina.", "", "ListNotesButton"),
        new("Rivedi", "Sottolinea o barra", "Trascina sul testo per aggiungere una sottolineatura o una barratura.", "", "UnderlineButton|StrikeButton"),
        new("Rivedi", "Inserisci timbro", "Apri la raccolta dalla barra superiore. Regola il timbro importato sulla pagina e memorizzalo per riutilizzarlo.", "", "ReviewStampButton"),
        new("Rivedi", "Inserisci forma", "Scegli una forma dalla griglia e fai clic sulla pagina. Fai doppio clic sulla forma per spostarla o ridimensionarla.", "", "ShapeButton"),

        new("Esporta", "Esporta in Word", "Crea un DOCX con paragrafi e tabelle modificabili. Esegue l’OCR nelle immagini da cui rileva testo.", "", "WordButton"),
        new("Esporta", "Esporta in Excel", "Trasferisce le tabelle riconosciute in celle modificabili, con un foglio per pagina.", "", "ExcelButton"),
        new("Esporta", "Estrai tabella in Excel", "Traccia un rettangolo intorno alla tabella, controlla l’anteprima e salva il foglio Excel.", "", "ExcelTableButton"),
        new("Esporta", "Esporta in PowerPoint", "Crea una presentazione con una diapositiva per ogni pagina del documento.", "", "PowerPointButton"),
        new("Esporta", "Esporta PDF/A", "Crea una copia visiva in formato PDF/A-2b per l’archiviazione.", "", "PdfAButton"),
        new("Esporta", "Crea PDF di solo testo accessibile", "Crea un PDF con il solo testo selezionabile. Scegli la lingua per il riconoscimento delle scansioni.", "", "AccessibleButton"),
        new("Esporta", "Esporta in PNG", "Salva tutte le pagine in PNG. Per una singola pagina usa il menu della miniatura.", "", "PngAllButton|PngPageMenu"),
        new("Migliora", "Restaura documento", "Ritaglia e raddrizza automaticamente le scansioni e corregge luminosità e contrasto. Il menu delle miniature offre Restaura pagina.", "", "RestoreDocumentButton|RestorePageMenu"),
        new("Migliora", "Luminosità, contrasto e saturazione", "Regola i cursori con anteprima. Applica la correzione alla pagina corrente o alle pagine idonee dell’intero documento.", "", "PageToneButton"),

        new("Moduli e protezione", "Crea campo", "Fai clic nella posizione scelta e dimensiona il campo. Per compilarlo fai clic sul campo nella pagina.", "", "FormCreateButton|Modifica campo…"),
        new("Moduli e protezione", "Appiattisci modulo", "Incorpora nella pagina i valori dei campi compilati come contenuto fisso.", "", "FormFlattenButton"),
        new("Moduli e protezione", "Cifra con password", "Proteggi una copia del PDF. Puoi scegliere una password di apertura e una password proprietario.", "", "ProtectButton"),
        new("Moduli e protezione", "Rimuovi protezione", "Apri una copia senza cifratura usando la password proprietario del PDF.", "", "UnlockButton"),
        new("Moduli e protezione", "Verifica firme digitali", "Controlla le firme presenti nel PDF, l’integrità e la catena di certificati disponibile sul PC.", "", "VerifyButton"),

        new("Licenze e assistenza", "Prova di 14 giorni", "Attiva la prova online al primo utilizzo. Dura 14 giorni dalla prima attivazione del dispositivo. La ricevuta offline vale fino a 7 giorni, entro la fine della prova.", "", "WelcomeTrialButton"),
        new("Licenze e assistenza", "Licenza annuale e perpetua", "L’annuale dà accesso alle funzioni fino alla scadenza, con ricevuta offline fino a 7 giorni. La perpetua è un acquisto unico per la versione principale autorizzata, con ricevuta offline fino a 30 giorni.", "", "LicenseButton"),
        new("Licenze e assistenza", "Verifica licenza online", "RG-PdfPro controlla la ricevuta all’avvio e durante l’uso in base alla sua validità. Puoi anche scegliere Verifica licenza online. Se la ricevuta scade, ricollegati a Internet. Una prova terminata o una licenza scaduta lascia attiva la modalità lettura."),
        new("Licenze e assistenza", "Acquista licenza", "Apri sul sito RG-Tech la pagina dei piani disponibili. Inserisci il codice ricevuto nella schermata Licenza."),
        new("Licenze e assistenza", "Segnala un problema o suggerisci una funzione", "Scrivi un messaggio a RG-Tech dall’app. Puoi lasciare il tuo nominativo e un recapito per ricevere una risposta."),
        new("Licenze e assistenza", "Guida", "Consulta le funzioni, cerca un comando o rivedi le scorciatoie da tastiera.", "F1", "GuideButton"),
        new("Licenze e assistenza", "Informazioni", "Visualizza la versione installata e i riferimenti di RG-Tech."),
        new("Licenze e assistenza", "Puntina Strumenti", "Blocca aperta la barra verde oppure lascia che si espanda quando vi passi sopra.", "", "PinActions")
    ];

    /// <summary>
    /// Keys and Aliases default to empty strings, so Describe can call Split on Aliases without a
    /// null check and can test Keys.Length directly.
    /// </summary>
    internal sealed record Topic(string Section, string Title, string Detail, string Keys = "", string Aliases = "");

    /// <summary>
    /// Class handlers fire for every instance of these types and of their subclasses, such as
    /// CheckBox or ToggleButton through ButtonBase. This holds in every window, including controls
    /// created after this call.
    /// </summary>
    internal static void Register()
    {
        foreach (Type type in new[] { typeof(ButtonBase), typeof(MenuItem), typeof(ComboBox), typeof(Slider) })
            EventManager.RegisterClassHandler(type, FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The OriginalSource check limits handling to the control's own Loaded event. A tooltip
        // set by data binding is left alone, because assigning ToolTip would replace the binding.
        if (sender is Control control && ReferenceEquals(e.OriginalSource, control) && !BindingOperations.IsDataBound(control, FrameworkElement.ToolTipProperty))
            SetHint(control, control.ToolTip);
    }

    /// <summary>
    /// Public entry point as well, so other code can install the same hint on a control with an
    /// explicit original text.
    /// </summary>
    internal static void SetHint(Control control, object? original)
    {
        // An element tooltip, such as a hand-made ToolTip, is kept as it is. Because SetHint
        // itself installs a ToolTip, a control that loads a second time returns here and is not
        // wrapped twice. Its first text stays captured in the earlier handler.
        if (original is UIElement)
            return;

        // The single-space content is only a placeholder. Describe rebuilds the content each time
        // the tooltip opens, so the hint reflects the control's enabled state and label at hover
        // time rather than at load time.
        var popup = new ToolTip { MaxWidth = 340, Padding = new Thickness(10, 7, 10, 8), Content = " " };
        // Only a string original survives the cast. Any other non-element tooltip value reaches
        // Describe as null.
        popup.Opened += (_, _) => Describe(control, popup, original as string);
        control.ToolTip = popup;
        // The tooltip shows at once and stays for 18000 ms, which is 18 seconds. Showing on
        // disabled controls is what lets the disabled reason built in Describe be read at all.
        ToolTipService.SetInitialShowDelay(control, 0);
        ToolTipService.SetShowDuration(control, 18000);
        ToolTipService.SetShowOnDisabled(control, true);
    }

    /// <summary>
    /// Builds the tooltip body from the label, the matched topic and the command's state. It runs
    /// on every opening, so its cost is paid per hover.
    /// </summary>
    private static void Describe(Control command, ToolTip tooltip, string? original)
    {
        // The label is chosen in this order: automation name first, then the menu header or
        // content caption, then the original tooltip text, then a string Tag, then an empty
        // string.
        var label = AutomationProperties.GetName(command);
        // ComboBox and Slider are not ContentControl or MenuItem, so they get no fallback here and
        // rely on the automation name, the original text or the Tag.
        string? fallbackLabel = command switch
        {
            MenuItem { Header: string header } => header,
            ContentControl contentControl => Caption(contentControl.Content),
            _ => null
        };
        if (string.IsNullOrWhiteSpace(label))
            label = fallbackLabel ?? original ?? command.Tag as string ?? "";
        // An icon-only label shorter than two characters, such as a single glyph, gives way to the
        // original tooltip when that text is longer.
        if (label.Length < 2 && original is { Length: > 1 })
            label = original;

        // Each alias must equal either the control's Name, for example "SaveButton", or its label,
        // for example "Cerca" or "Elimina nota". The comparison is exact and case-sensitive. Empty
        // entries are dropped, so an empty Name never matches a topic with no aliases.
        var matches = Topics.Where(topic => topic.Aliases.Split('|', StringSplitOptions.RemoveEmptyEntries).Any(alias => alias == command.Name || alias == label)).ToArray();
        // When several topics share an alias, the order of Topics decides the result. Inside the
        // print preview window the first match wins; everywhere else the last one does. Moving an
        // entry in the array can therefore change which help text a control shows.
        var selected = matches.Length > 1 && Window.GetWindow(command) is not PrintPreviewWindow ? matches.Last() : matches.FirstOrDefault();
        // This fallback runs only when no alias matched. It compares the label, with trailing
        // ellipses and periods removed, to each title as returned by UiText.Get, ignoring case. A
        // label "Guida." becomes "Guida" and finds that topic when UiText.Get returns the title
        // unchanged.
        selected ??= Topics.FirstOrDefault(topic => string.Equals(UiText.Get(topic.Title), label.TrimEnd('…', '.'), StringComparison.CurrentCultureIgnoreCase));
        // A label still shorter than two characters is replaced for display by the topic title, or
        // by a generic "Comando" when nothing matched.
        if (label.Length < 2)
            label = selected is null ? UiText.Get("Comando") : UiText.Get(selected.Title);
        // Without a topic, the original tooltip becomes the detail only when it differs from the
        // label, which avoids repeating the heading. If neither applies, no detail line is added.
        var detail = selected is null ? (original is not null && original != label ? original : null) : UiText.Get(selected.Detail);
        // A MenuItem's own InputGestureText takes priority over the topic's Keys. When neither
        // gives any text, keys is empty and the keys line is skipped.
        var keys = (command as MenuItem)?.InputGestureText is { Length: > 0 } gesture ? gesture : selected?.Keys ?? "";

        // Lines are stacked in this order: bold label, detail, keys in dark slate gray, and the
        // disabled reason in saddle brown. Text is capped at 300 pixels wide, inside the tooltip's
        // 340.
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, MaxWidth = 300 });
        if (detail is not null)
        {
            content.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, MaxWidth = 300, Margin = new Thickness(0, 3, 0, 0) });
        }
        if (keys.Length > 0)
        {
            content.Children.Add(new TextBlock { Text = keys, Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0, 5, 0, 0) });
        }
        // IsEnabled is read at opening time, so the reason appears or disappears as the command's
        // state changes between hovers.
        if (!command.IsEnabled)
        {
            // In MainWindow the reason comes from ExplainDisabledCommand, keyed by the control's
            // Name. Any other window shows a generic sentence asking the user to complete the
            // required options.
            var reason = Window.GetWindow(command) is MainWindow main ? main.ExplainDisabledCommand(command.Name) : UiText.Get("Completa le opzioni richieste per attivare il comando.");
            content.Children.Add(new TextBlock { Text = reason, TextWrapping = TextWrapping.Wrap, MaxWidth = 300, Foreground = Brushes.SaddleBrown, Margin = new Thickness(0, 5, 0, 0) });
        }
        // A new panel replaces the previous content on every opening, so nothing from an earlier
        // hover carries over.
        tooltip.Content = content;
    }

    /// <summary>
    /// Returns the first readable caption found in a content value. For a button whose content is a
    /// panel holding a one-character icon TextBlock and a TextBlock "Salva", the icon is rejected
    /// and "Salva" is returned.
    /// </summary>
    private static string? Caption(object? value)
    {
        // TextBlock is tested before DependencyObject so that its Text is used rather than its
        // logical children. A string is accepted only if it has more than one character and
        // contains a letter or digit, so glyphs and dashes are skipped. Logical children are
        // searched depth-first and the first non-null result wins. Any other value yields null.
        return value switch
        {
            string { Length: > 1 } text when text.Any(char.IsLetterOrDigit) => text,
            TextBlock block => Caption(block.Text),
            DependencyObject dependency => LogicalTreeHelper.GetChildren(dependency).Cast<object>().Select(Caption).FirstOrDefault(caption => caption is not null),
            _ => null
        };
    }
}
