/*
 * A settings dialog that copies the current local preferences into its controls, lets the user
 * edit and try them out, and writes a modified copy back only when Save is pressed. While
 * `CaricaPreferenze` fills the controls, `_caricamentoInCorso` makes the change handlers do
 * nothing. After loading, theme and colour edits are previewed at once through
 * `GestoreTema.Anteprima`. `OnClosed` restores the saved theme whenever the dialog ends without a
 * true `DialogResult`. The Telegram, reminder and update buttons use the values currently typed in
 * the controls, without saving them. Unit selectors offer an empty-tag entry that stands for the
 * company's own units.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Quasavia.Models;
using Quasavia.Services;
using Quasavia.Services.Atc;
using Quasavia.Services.Notifiche;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfCornerRadius = System.Windows.CornerRadius;
using WpfCursors = System.Windows.Input.Cursors;
using WpfBorder = System.Windows.Controls.Border;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfTextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using WpfThickness = System.Windows.Thickness;
using WpfVisibility = System.Windows.Visibility;

namespace Quasavia.Views;

/// <summary>Impostazioni del client: tema chiaro/scuro, colore dell'applicazione e unità di misura.</summary>
public partial class ImpostazioniWindow : Window
{
    /// <summary>
    /// Each entry's name becomes a swatch tooltip and its hex string the swatch Tag. The hex string
    /// is compared, ignoring case, with the colour text box to decide which swatch is highlighted.
    /// </summary>
    private static readonly (string Nome, string Colore)[] ColoriPredefiniti =
    {
        ("Blu", "#1976D2"),
        ("Indaco", "#3F51B5"),
        ("Ciano", "#0097A7"),
        ("Verde acqua", "#00897B"),
        ("Verde", "#388E3C"),
        ("Ambra", "#FFA000"),
        ("Arancio", "#F4511E"),
        ("Rosso", "#D32F2F"),
        ("Viola", "#7B1FA2"),
        ("Grigio blu", "#546E7A")
    };

    /// <summary>Vero mentre si carica il contenuto: ignora gli eventi provocati dal caricamento.</summary>
    private bool _caricamentoInCorso;

    /// <summary>Vero se l'utente ha cambiato le unità di misura: serve a ricaricare i dati del simulatore.</summary>
    public bool UnitaCambiate { get; private set; }

    /// <summary>Propone all'utente la versione trovata. Vero se l'utente ha scelto di aggiornare.</summary>
    public Func<InfoAggiornamento, Window, bool>? ProponiAggiornamento { get; init; }

    /// <summary>Legge lo stato del volo in corso, se possibile.</summary>
    public Func<StatoVolo?>? LeggiStatoVolo { get; init; }

    public ImpostazioniWindow()
    {
        // The named controls exist only after `InitializeComponent`, so loading preferences has to
        // come after it.
        InitializeComponent();
        CaricaPreferenze(ArchivioPreferenze.Correnti);
        MostraImpostazioniCompagnia();
        TestoVersione.Text = $"Versione installata: {GestoreAggiornamenti.VersioneCorrente.ToString(3)}";
    }

    private void SliderMinutiPreavviso_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        // The label may still be null if the slider raises `ValueChanged` while the XAML is being
        // built, before the text block is created. The "0" format rounds, so 4.6 shows as "5 min".
        if (TestoMinutiPreavviso is not null)
        {
            TestoMinutiPreavviso.Text = $"{e.NewValue:0} min";
        }
    }

    private void SliderTettoAvvicinamenti_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (TestoTettoAvvicinamenti is not null)
        {
            // The slider value becomes a flight level label, e.g. 120 shows as "FL120".
            TestoTettoAvvicinamenti.Text = $"FL{e.NewValue:0}";
        }
    }

    private void SliderIntervalloPromemoria_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (TestoIntervalloPromemoria is not null)
        {
            TestoIntervalloPromemoria.Text = $"{e.NewValue:0} min";
        }
    }

    /// <summary>Invia davvero un promemoria, così il pilota può vederlo.</summary>
    private async void BtnAnteprimaPromemoria_Click(object sender, WpfRoutedEventArgs e)
    {
        // The button stays disabled for the whole await so a second send can't start. The
        // `finally` block re-enables it even if sending throws.
        BtnAnteprimaPromemoria.IsEnabled = false;
        TestoEsitoPromemoria.Text = "Invio in corso…";

        try
        {
            // If no reader is set, or it returns null, an example flight is sent with the
            // "Anteprima" label instead of the live state.
            var stato = LeggiStatoVolo?.Invoke();
            var esempio = stato is null;
            // A copy of the stored preferences is used here, carrying the unsaved token, chat id
            // and image option from the controls. This lets the preview use what is typed without
            // changing or saving the stored preferences.
            var prefs = ArchivioPreferenze.Correnti.Copia();
            prefs.TelegramTokenProtetto = SegretiLocali.Proteggi(PwdTelegramToken.Password);
            prefs.TelegramChatId = TxtTelegramChatId.Text.Trim();
            prefs.PromemoriaConImmagine = ChkPromemoriaImmagine.IsChecked == true;

            var errore = await PromemoriaStatoVolo.InviaSuTelegramAsync(
                stato ?? StatoVolo.Esempio(),
                esempio ? "Anteprima" : null,
                prefs);
            // A null error means the send succeeded. The message also says whether the example
            // flight or the live flight was sent.
            TestoEsitoPromemoria.Text = errore is null
                ? esempio
                    ? "Anteprima inviata (volo di esempio: non stai volando)."
                    : "Scheda del volo in corso inviata."
                : $"Invio non riuscito: {errore}";
        }
        finally
        {
            BtnAnteprimaPromemoria.IsEnabled = true;
        }
    }

    private async void BtnRilevaChat_Click(object sender, WpfRoutedEventArgs e)
    {
        BtnRilevaChat.IsEnabled = false;
        TestoEsitoTelegram.Text = "Ricerca della chat…";

        try
        {
            // The token is taken straight from the password box, so detection works before
            // anything is saved.
            var (chat, nome, errore) = await ServizioTelegram.RilevaChatAsync(PwdTelegramToken.Password);
            if (chat is null)
            {
                // Known Telegram error texts are turned into advice: "Not Found" or "Unauthorized"
                // mean a bad token, and a "No messages found" prefix means the bot has not yet
                // received /start. Any other error is shown as received.
                TestoEsitoTelegram.Text = errore is "Not Found" or "Unauthorized"
                    ? "Token non valido: ricontrolla quello dato da @BotFather."
                    : errore?.StartsWith("No messages found", StringComparison.Ordinal) == true
                        ? "Nessun messaggio trovato: apri il tuo bot su Telegram, invia /start e riprova."
                        : $"Errore: {errore}";
                return;
            }

            // The found chat id only fills the text box. It is stored only if the user later
            // presses Save.
            TxtTelegramChatId.Text = chat;
            TestoEsitoTelegram.Text = nome is null ? "Chat trovata." : $"Chat trovata: {nome}.";
        }
        finally
        {
            BtnRilevaChat.IsEnabled = true;
        }
    }

    private async void BtnProvaTelegram_Click(object sender, WpfRoutedEventArgs e)
    {
        BtnProvaTelegram.IsEnabled = false;
        TestoEsitoTelegram.Text = "Invio in corso…";

        try
        {
            // The test message uses the typed token and chat id text, so a working pair can be
            // checked before saving.
            var errore = await ServizioTelegram.InviaAsync(
                PwdTelegramToken.Password,
                TxtTelegramChatId.Text,
                "✅ QuasaVia: gli avvisi ATC arriveranno in questa chat.");
            TestoEsitoTelegram.Text = errore is null
                ? "Messaggio inviato: controlla Telegram. Ricordati di SALVARE."
                : $"Invio non riuscito: {errore}";
        }
        finally
        {
            BtnProvaTelegram.IsEnabled = true;
        }
    }

    private async void BtnVerificaAggiornamenti_Click(object sender, WpfRoutedEventArgs e)
    {
        BtnVerificaAggiornamenti.IsEnabled = false;
        TestoEsitoAggiornamento.Text = "Controllo in corso…";
        // The result line is made visible here because it is shown only once a check has been
        // started.
        TestoEsitoAggiornamento.Visibility = WpfVisibility.Visible;

        try
        {
            // A null result means no newer version was found.
            var aggiornamento = await GestoreAggiornamenti.VerificaAsync();
            if (aggiornamento is null)
            {
                TestoEsitoAggiornamento.Text = "Stai usando la versione più recente.";
                return;
            }

            TestoEsitoAggiornamento.Text = $"Disponibile la versione {GestoreAggiornamenti.VersioneLeggibile(aggiornamento)}.";
            // If the callback reports that the user chose to update, the dialog closes with
            // `DialogResult` false. `OnClosed` then restores the saved theme rather than keeping
            // the preview.
            if (ProponiAggiornamento?.Invoke(aggiornamento, this) == true)
            {
                DialogResult = false;
                Close();
            }
        }
        catch (Exception)
        {
            // Any exception from the check, whatever its cause, produces the same connection
            // message.
            TestoEsitoAggiornamento.Text = "Impossibile verificare gli aggiornamenti: controlla la connessione e riprova.";
        }
        finally
        {
            // After the `Close()` above, the window is no longer loaded, so the button is
            // re-enabled only while the dialog is still open.
            if (IsLoaded)
            {
                BtnVerificaAggiornamenti.IsEnabled = true;
            }
        }
    }

    private void CaricaPreferenze(PreferenzeLocali preferenze)
    {
        // The guard stays true until the end of this method, so the colour text change and the
        // preview ignore the assignments below.
        _caricamentoInCorso = true;

        SelezionaPerTag(ComboTema, preferenze.Tema.ToString());
        SelezionaPerTag(ComboVistaIniziale, preferenze.VistaIniziale.ToString());
        TxtColore.Text = preferenze.ColoreAccento;
        ChkMostraLogo.IsChecked = preferenze.MostraLogo;
        ChkRicordaFinestra.IsChecked = preferenze.RicordaPosizioneFinestra;

        // Sezione "Notifiche e ATC" (avvisi, Telegram, promemoria).
        ChkAvvisiAtc.IsChecked = preferenze.AvvisiAtcAttivi;
        SelezionaPerTag(ComboReteAtc, preferenze.ReteAtc.ToString());
        // Stored values are clamped into the slider ranges, e.g. 45 becomes 30. The label is set
        // directly because assigning a value equal to the current one raises no `ValueChanged`.
        SliderMinutiPreavviso.Value = Math.Clamp(preferenze.MinutiPreavvisoAtc, 1, 30);
        TestoMinutiPreavviso.Text = $"{SliderMinutiPreavviso.Value:0} min";
        SelezionaPerTag(ComboTerminali, preferenze.ModalitaTerminali.ToString());
        SliderTettoAvvicinamenti.Value = Math.Clamp(preferenze.TettoAvvicinamentiFl, 50, 300);
        TestoTettoAvvicinamenti.Text = $"FL{SliderTettoAvvicinamenti.Value:0}";
        ChkPromemoriaStato.IsChecked = preferenze.PromemoriaStatoAttivo;
        SliderIntervalloPromemoria.Value = Math.Clamp(preferenze.PromemoriaIntervalloMinuti, 5, 120);
        TestoIntervalloPromemoria.Text = $"{SliderIntervalloPromemoria.Value:0} min";
        ChkPromemoriaFasi.IsChecked = preferenze.PromemoriaAlleFasi;
        ChkPromemoriaImmagine.IsChecked = preferenze.PromemoriaConImmagine;
        // The token is stored in protected form and revealed only to fill the password box.
        // `BtnSalva_Click` protects it again.
        PwdTelegramToken.Password = SegretiLocali.Rivela(preferenze.TelegramTokenProtetto);
        TxtTelegramChatId.Text = preferenze.TelegramChatId;

        // The swatches are built after `TxtColore` is set, because the highlight reads its text.
        // The text change handler skipped this step while loading, so it is called here.
        CostruisciPastiglieColore();

        // The company's unit labels appear in each combo's first entry, so choosing "follow the
        // company" shows what that means.
        var unitaSessione = SessionManager.Istanza.PreferenzeCompagnia;
        RiempiCombo(ComboPeso, preferenze.UnitaPeso, unitaSessione.EtichettaPeso,
            ("Chilogrammi (kg)", "kg"), ("Libbre (lbs)", "lbs"));
        RiempiCombo(ComboAltitudine, preferenze.UnitaAltitudine, unitaSessione.EtichettaAltitudine,
            ("Piedi (ft)", "feet"), ("Metri (m)", "meters"));
        RiempiCombo(ComboPressione, preferenze.UnitaPressione, unitaSessione.EtichettaPressione,
            ("Ettopascal (hPa)", "hpa"), ("Pollici di mercurio (inHg)", "inhg"));

        // When the pilot may not override units, the combos are disabled and a notice is shown.
        // `BtnSalva_Click` then keeps the previously stored units.
        var puoSovrascrivere = SessionManager.Istanza.PilotaPuoSovrascrivereUnita;
        ComboPeso.IsEnabled = puoSovrascrivere;
        ComboAltitudine.IsEnabled = puoSovrascrivere;
        ComboPressione.IsEnabled = puoSovrascrivere;
        TestoUnitaBloccate.Visibility = puoSovrascrivere ? WpfVisibility.Collapsed : WpfVisibility.Visible;

        _caricamentoInCorso = false;
    }

    /// <summary>
    /// Riempie un selettore di unità: prima la voce che segue la compagnia (valore
    /// vuoto), poi le unità effettive del volo, così il pilota non sceglie alla cieca.
    /// </summary>
    private static void RiempiCombo(
        WpfComboBox combo,
        string valoreSalvato,
        string etichettaCompagnia,
        params (string Nome, string Tag)[] opzioni)
    {
        // The combo is cleared first so that a second load, e.g. from Ripristina, doesn't
        // duplicate the entries.
        combo.Items.Clear();
        // This first entry's empty tag means "follow the company". `ValoreUnita` turns it into
        // null when saving.
        combo.Items.Add(new WpfComboBoxItem
        {
            Content = $"Come la compagnia ({etichettaCompagnia})",
            Tag = string.Empty
        });
        foreach (var (nome, tag) in opzioni)
        {
            combo.Items.Add(new WpfComboBoxItem
            {
                Content = nome,
                Tag = tag
            });
        }

        // A null saved value becomes the empty tag, which selects the company entry. An unknown
        // value also falls back to the first entry through `SelezionaPerTag`.
        SelezionaPerTag(combo, valoreSalvato ?? string.Empty);
    }

    private static void SelezionaPerTag(WpfComboBox combo, string tag)
    {
        foreach (var item in combo.Items)
        {
            // Matching ignores case, so a saved "LBS" selects the "lbs" entry. The first match
            // wins.
            if (item is WpfComboBoxItem voce && string.Equals(voce.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = voce;
                return;
            }
        }

        // When no tag matches, the first item is selected. For the unit combos, that is the
        // company entry.
        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns null when nothing is selected or when the selected item's Tag is not a string.
    /// </summary>
    private static string? TagSelezionato(WpfComboBox combo) =>
        (combo.SelectedItem as WpfComboBoxItem)?.Tag as string;

    /// <summary>Ricostruisce le pastiglie dei colori predefiniti, una evidenziando quello in uso.</summary>
    private void CostruisciPastiglieColore()
    {
        // Old swatches are removed before new ones are added. Their click handlers go with them.
        PannelloColori.Children.Clear();
        var inUso = TxtColore.Text.Trim();

        foreach (var (nome, colore) in ColoriPredefiniti)
        {
            // The typed text is trimmed before the case-insensitive comparison, so " #1976d2 "
            // highlights the "#1976D2" swatch.
            var selezionato = string.Equals(inUso, colore, StringComparison.OrdinalIgnoreCase);

            // Il tondo pieno, con un bordo bianco attorno a quello scelto.
            var pastiglia = new WpfBorder
            {
                Width = 30,
                Height = 30,
                Margin = new WpfThickness(0, 0, 8, 8),
                CornerRadius = new WpfCornerRadius(15),
                Background = new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(colore)),
                BorderThickness = new WpfThickness(selezionato ? 3 : 0),
                BorderBrush = System.Windows.Media.Brushes.White,
                Cursor = WpfCursors.Hand,
                ToolTip = nome,
                Tag = colore
            };
            pastiglia.MouseLeftButtonDown += Pastiglia_Click;
            PannelloColori.Children.Add(pastiglia);
        }
    }

    /// <summary>Riassume le impostazioni della compagnia e della sessione.</summary>
    private void MostraImpostazioniCompagnia()
    {
        var sessione = SessionManager.Istanza;
        var marchio = sessione.Branding;
        var unita = sessione.PreferenzeCompagnia;
        var righe = new List<string>();

        var azienda = marchio?.Company;
        if (azienda != null && !string.IsNullOrWhiteSpace(azienda.Name))
        {
            // The ICAO code is preferred, then IATA. If both are missing or blank, only the name
            // is shown.
            var codice = azienda.Icao ?? azienda.Iata ?? string.Empty;
            righe.Add(string.IsNullOrWhiteSpace(codice)
                ? $"Compagnia: {azienda.Name}"
                : $"Compagnia: {azienda.Name} ({codice})");
        }

        if (sessione.AutenticatoConSuccesso)
        {
            righe.Add($"Pilota: {sessione.PilotName} (ID {sessione.PilotId})");
        }

        righe.Add($"Colore: {ColoreCompagnia() ?? "non dichiarato"}");
        righe.Add($"Unità: {unita.EtichettaPeso} / {unita.EtichettaAltitudine} / {unita.EtichettaPressione}");

        if (!sessione.PilotaPuoSovrascrivereUnita)
        {
            righe.Add("Unità diverse da quelle della compagnia: non consentite");
        }

        if (marchio is null)
        {
            // This line appears only when the session has no branding object at all.
            righe.Add("Questo sito non dichiara un'identità della compagnia (/branding): vale il marchio predefinito del client.");
        }

        TestoImpostazioniVa.Text = string.Join("\n", righe);
        // The company colour button is enabled only when `ColoreCompagnia` finds a non-blank
        // colour.
        BtnColoreCompagnia.IsEnabled = ColoreCompagnia() is not null;
    }

    /// <summary>Il colore che la compagnia ha dichiarato per sé, se ne ha uno.</summary>
    private static string? ColoreCompagnia()
    {
        var sessione = SessionManager.Istanza;
        // The branding's primary colour is preferred, with the session's `PrimaryColorHex` as the
        // fallback. Blank or whitespace-only values count as absent, so the method returns null
        // rather than an empty string.
        var colore = sessione.Branding?.Colors?.Primary;
        if (string.IsNullOrWhiteSpace(colore))
        {
            colore = sessione.PrimaryColorHex;
        }

        return string.IsNullOrWhiteSpace(colore) ? null : colore;
    }

    private void Aspetto_Cambiato(object sender, WpfRoutedEventArgs e)
    {
        // `AggiornaAnteprima` applies the loading guard itself, so this handler doesn't need to.
        AggiornaAnteprima();
    }

    private void TxtColore_TextChanged(object sender, WpfTextChangedEventArgs e)
    {
        if (_caricamentoInCorso)
        {
            return;
        }

        // Rebuilding the swatches makes the highlight follow typed text, not only swatch clicks.
        CostruisciPastiglieColore();
        AggiornaAnteprima();
    }

    private void Pastiglia_Click(object sender, WpfMouseButtonEventArgs e)
    {
        // Only swatch borders carry a string Tag, so any other sender is ignored. Setting the text
        // fires `TxtColore_TextChanged`, which rebuilds the swatches and the preview.
        if (sender is WpfBorder { Tag: string colore })
        {
            // Riclic­care il colore già scelto torna a quello della compagnia.
            TxtColore.Text = string.Equals(TxtColore.Text.Trim(), colore, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : colore;
        }
    }

    private void BtnColoreCompagnia_Click(object sender, WpfRoutedEventArgs e)
    {
        // This clears the colour field, the same result as clicking the swatch that is already
        // selected.
        TxtColore.Text = string.Empty;
    }

    /// <summary>Applica subito l'aspetto scelto, così l'utente vede l'effetto prima di salvare.</summary>
    private void AggiornaAnteprima()
    {
        if (_caricamentoInCorso)
        {
            return;
        }

        // The untrimmed text box content is passed to the preview together with the selected theme
        // mode.
        GestoreTema.Anteprima(ModalitaTemaSelezionata(), TxtColore.Text);
    }

    private ModalitaTema ModalitaTemaSelezionata() =>
        Enum.TryParse<ModalitaTema>(TagSelezionato(ComboTema), out var modalita)
            ? modalita
            : ModalitaTema.Scuro;

    // --- Comandi ---

    private void BtnSalva_Click(object sender, WpfRoutedEventArgs e)
    {
        var precedenti = ArchivioPreferenze.Correnti;
        // The changes are made on a copy, so stored fields this dialog doesn't edit, such as
        // window position, are kept unchanged.
        var prefs = precedenti.Copia();

        prefs.Tema = ModalitaTemaSelezionata();
        // `TemaScelto` is set on every save, whatever theme is selected.
        prefs.TemaScelto = true;
        prefs.ColoreAccento = TxtColore.Text.Trim();
        prefs.MostraLogo = ChkMostraLogo.IsChecked == true;
        prefs.RicordaPosizioneFinestra = ChkRicordaFinestra.IsChecked == true;
        // Each enum combo falls back to a fixed default when its tag doesn't parse.
        prefs.VistaIniziale = Enum.TryParse<VistaIniziale>(TagSelezionato(ComboVistaIniziale), out var vista)
            ? vista
            : VistaIniziale.Dashboard;
        prefs.AvvisiAtcAttivi = ChkAvvisiAtc.IsChecked == true;
        prefs.ReteAtc = Enum.TryParse<ReteAtc>(TagSelezionato(ComboReteAtc), out var rete) ? rete : ReteAtc.Vatsim;
        // Slider doubles are rounded with `Math.Round`'s default to-even rule, so 12.6 becomes 13
        // and 12.5 becomes 12.
        prefs.MinutiPreavvisoAtc = (int)Math.Round(SliderMinutiPreavviso.Value);
        prefs.ModalitaTerminali = Enum.TryParse<ModalitaTerminaliAtc>(TagSelezionato(ComboTerminali), out var terminali)
            ? terminali
            : ModalitaTerminaliAtc.InAvvicinamento;
        prefs.TettoAvvicinamentiFl = (int)Math.Round(SliderTettoAvvicinamenti.Value);
        prefs.PromemoriaStatoAttivo = ChkPromemoriaStato.IsChecked == true;
        prefs.PromemoriaIntervalloMinuti = (int)Math.Round(SliderIntervalloPromemoria.Value);
        prefs.PromemoriaAlleFasi = ChkPromemoriaFasi.IsChecked == true;
        prefs.PromemoriaConImmagine = ChkPromemoriaImmagine.IsChecked == true;
        // The token is stored only in protected form, made from the current password box text.
        prefs.TelegramTokenProtetto = SegretiLocali.Proteggi(PwdTelegramToken.Password);
        prefs.TelegramChatId = TxtTelegramChatId.Text.Trim();

        // Sole unità espressamente impostate dal pilota: tutto il resto ricade
        // da solo sui default della compagnia, anche se in futuro ne aggiungiamo altri.
        var puoSovrascrivere = SessionManager.Istanza.PilotaPuoSovrascrivereUnita;
        // When overriding is not allowed, the previous units are carried over whatever the combos
        // show.
        prefs.UnitaPeso = puoSovrascrivere ? ValoreUnita(ComboPeso) : precedenti.UnitaPeso;
        prefs.UnitaAltitudine = puoSovrascrivere ? ValoreUnita(ComboAltitudine) : precedenti.UnitaAltitudine;
        prefs.UnitaPressione = puoSovrascrivere ? ValoreUnita(ComboPressione) : precedenti.UnitaPressione;

        // Units count as changed if any of the three strings differs from the stored one. Going
        // from null (company) to "kg" counts as a change.
        UnitaCambiate = prefs.UnitaPeso != precedenti.UnitaPeso
                     || prefs.UnitaAltitudine != precedenti.UnitaAltitudine
                     || prefs.UnitaPressione != precedenti.UnitaPressione;

        // Setting `DialogResult` true before closing stops `OnClosed` from reverting to the saved
        // theme, since the new one has just been saved.
        ArchivioPreferenze.Salva(prefs);
        DialogResult = true;
        Close();
    }

    private static string? ValoreUnita(WpfComboBox combo)
    {
        var tag = TagSelezionato(combo);
        // The company entry's empty tag becomes null. A null unit is what the company entry stands
        // for.
        return string.IsNullOrEmpty(tag) ? null : tag;
    }

    private void BtnRipristina_Click(object sender, WpfRoutedEventArgs e)
    {
        // Torniamo ai valori predefiniti senza toccare la posizione e le dimensioni della finestra.
        var predefiniti = new PreferenzeLocali
        {
            FinestraSinistra = ArchivioPreferenze.Correnti.FinestraSinistra,
            FinestraAlto = ArchivioPreferenze.Correnti.FinestraAlto,
            FinestraLarghezza = ArchivioPreferenze.Correnti.FinestraLarghezza,
            FinestraAltezza = ArchivioPreferenze.Correnti.FinestraAltezza,
            TelegramTokenProtetto = SegretiLocali.Proteggi(PwdTelegramToken.Password),
            TelegramChatId = TxtTelegramChatId.Text.Trim()
        };
        // The defaults come from a new `PreferenzeLocali`, except the window geometry and the
        // currently typed Telegram values. They fill the controls only and are saved only if Save
        // is pressed.
        CaricaPreferenze(predefiniti);
        // `CaricaPreferenze` suppresses the preview while it loads, so the preview is refreshed
        // explicitly afterwards.
        AggiornaAnteprima();
    }

    private void BtnAnnulla_Click(object sender, WpfRoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // A null or false `DialogResult` (Cancel, the update path, or closing the window another
        // way) reapplies the saved theme, undoing any preview.
        if (!DialogResult.GetValueOrDefault())
        {
            // Annulla o chiusura: si torna ai colori salvati.
            GestoreTema.Applica();
        }

        base.OnClosed(e);
    }

    private void BarraTitolo_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
    {
        // `DragMove` requires the left button to be pressed, so it is called only for left-button
        // presses on the custom title bar.
        if (e.ChangedButton == WpfMouseButton.Left)
        {
            DragMove();
        }
    }
}
