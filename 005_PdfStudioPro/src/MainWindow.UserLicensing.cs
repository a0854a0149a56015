/*
 * Opens the licence dialog. It builds a detail panel from the licence state and the stored
 * receipt, chooses the offered actions from the licence phase, and runs the action the user
 * picked. When licensing is not configured, it only shows an information message. Both sharing
 * checkboxes report changes through `KeyLicenseOptionChanged`, whether they are checked or
 * cleared.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PdfStudioPro.Licensing;

namespace PdfStudioPro;

public partial class MainWindow
{
    /// <summary>The title of a licence state, as the licence dialog and the licence banner show it.</summary>
    private static string LicenseTitle(LicenseState state,Entitlement? display)=>state.Phase switch{
            LicensePhase.Licensed=>display?.Plan=="perpetua"?"Licenza perpetua attiva":"Licenza annuale attiva",
            LicensePhase.Trial=>"Prova gratuita attiva",
            LicensePhase.TrialEnded=>"Prova terminata",
            LicensePhase.AnnualEnded=>"Licenza annuale scaduta",
            LicensePhase.VerifyOnline=>"Verifica online richiesta",
            LicensePhase.ActivationEnded=>"Attivazione non più valida",
            _=>"Licenza da attivare"};

    private async void ManageLicense(object sender, RoutedEventArgs e)
    {
        if(!license.IsConfigured){MessageBox.Show(this,UiText.Get("Versione di collaudo. Configura l’endpoint licenze e la chiave pubblica per provare l’attivazione."),UiText.Get("Licenza"),MessageBoxButton.OK,MessageBoxImage.Information);return;}
        // The receipt may be null; every use below checks for it.
        Entitlement? display=license.Receipt;var state=license.DisplayState();
        string title=LicenseTitle(state,display);
        // Active means licensed or in trial, and it sets both the panel background and the action
        // list.
        bool active=state.Phase is LicensePhase.Licensed or LicensePhase.Trial;
        var body=new StackPanel();
        body.Children.Add(new TextBlock{Text=UiText.Get(title),FontWeight=FontWeights.SemiBold,FontSize=17,TextWrapping=TextWrapping.Wrap});
        if(state.EndsAt is {} ends)body.Children.Add(new TextBlock{Text=UiText.Format($"Scadenza · {ends.ToLocalTime():g}"),TextWrapping=TextWrapping.Wrap});
        // The offline date is shown only for an active licence that has a receipt with an end
        // date.
        if(active&&display?.ValidUntil is {} offline)body.Children.Add(new TextBlock{Text=UiText.Format($"Uso offline fino al {offline.ToLocalTime():g}."),TextWrapping=TextWrapping.Wrap});
        if(state.Phase==LicensePhase.VerifyOnline)body.Children.Add(new TextBlock{Text=UiText.Get("Collegati a Internet per aggiornare la ricevuta."),TextWrapping=TextWrapping.Wrap});
        // The trial code is a fixed prefix plus the first 12 of the 32 hex digits of the licence
        // id, upper-cased.
        if(state.Phase==LicensePhase.Trial&&display!=null)body.Children.Add(new TextBox{Text="RG-"+display.LicenseId.ToString("N")[..12].ToUpperInvariant(),IsReadOnly=true,ToolTip=UiText.Get("Codice prova"),Margin=new Thickness(0,7,0,0)});
        var share=new CheckBox{Content=UiText.Get("Invia a RG-Tech il nome del PC e la versione di Windows (facoltativo)"),IsChecked=license.ShareDeviceDetails,Margin=new Thickness(0,8,0,0)};
        var shareUsage=new CheckBox{Content=UiText.Get("Condividi statistiche di utilizzo della prova (facoltativo)"),IsChecked=license.ShareUsageStatistics,Margin=new Thickness(0,8,0,0)};
        share.Checked+=KeyLicenseOptionChanged;share.Unchecked+=KeyLicenseOptionChanged;body.Children.Add(share);
        shareUsage.Checked+=KeyLicenseOptionChanged;shareUsage.Unchecked+=KeyLicenseOptionChanged;body.Children.Add(shareUsage);
        Border detailPanel=new()
        {
            Background=active?LicensePromptBackground:LicenseWarningBackground,
            Padding=new Thickness(12),
            Margin=new Thickness(0,12,0,5),
            CornerRadius=new CornerRadius(8),
            Child=body};
        // A licensed receipt with plan "perpetua" counts as perpetual.
        bool perpetual=state.Phase==LicensePhase.Licensed&&display?.Plan=="perpetua";
        // A perpetual licence offers only online verification; other active states offer
        // verification and activation; inactive states offer activation, verification and
        // purchase.
        string[] actions=perpetual
            ?["Verifica licenza online"]
            :active
                ?["Verifica licenza online","Attiva con il codice"]
                :["Attiva con il codice","Verifica licenza online","Acquista licenza"];
        // First use puts the trial action in front of the inactive list, giving four actions.
        if(state.Phase==LicensePhase.FirstUse)actions=["Inizia prova di 14 giorni",..actions];
        // Perpetual licences get no code field; the validator reads the chosen action from the
        // last value and blocks activation while the code in the first value is blank.
        StudioDialog dialog=new(this,"Licenza RG-PdfPro","",
            perpetual?Array.Empty<(string,string)>():[("Codice licenza","")],false,actions,null,-1,
            values=>values[^1]=="Attiva con il codice"&&string.IsNullOrWhiteSpace(values[0])?"Inserisci il codice di licenza.":null,
            null,null,null,"Chiudi",detailPanel,
            ("Acquista licenza","\uE719"));
        // Closing the dialog without a choice does nothing.
        if(dialog.ShowDialog()!=true)return;
        string chosen=dialog.Values[^1];
        // Any choice not matched here falls to the last branch, which activates with the entered
        // code.
        if(chosen=="Inizia prova di 14 giorni")await BeginTrialAsync();
        else if(chosen=="Verifica licenza online")await RefreshLicense(true,false);
        else if(chosen=="Acquista licenza")await Run(UiText.Get("Apertura dei piani di licenza…"),async cancellation=>
        {
            // The licence server's checkout, for the plan of the current receipt, when it is
            // available; otherwise the plans page.
            Uri page=await license.CheckoutAvailable(cancellation)
                ?await license.StartPurchase(display?.Plan??"annuale",cancellation)
                :new($"https://licenze.example/prodotto/?origine=app&versione={StudioUpdates.CurrentVersion.ToString(3)}#prezzi");
            // Shell execution opens the address with the system's default handler, and the
            // returned process object is disposed straight away.
            Process.Start(new ProcessStartInfo(page.AbsoluteUri){UseShellExecute=true})?.Dispose();
        },false);
        else await ActivateCodeAsync(dialog.Values[0]);
    }
}
