#pragma warning disable CS8767
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BriveTia;

sealed class Hauptfenster : Form
{
    const string Adresse = "https://app.vendor.example/";
    public const string Version = "0.3.6";

    // Farben eines Designs aus Hex-Werten
    static Farben F(string hg, string fl, string tx, string tx2, string ak, string akt, string li, bool dunkel) => new(
        ColorTranslator.FromHtml(hg), ColorTranslator.FromHtml(fl), ColorTranslator.FromHtml(tx),
        ColorTranslator.FromHtml(tx2), ColorTranslator.FromHtml(ak), ColorTranslator.FromHtml(akt),
        ColorTranslator.FromHtml(li), dunkel);

    static readonly Dictionary<string, Farben> Designs = new()
    {
        ["lanvedor"] = F("#070d16", "#0c1624", "#e6f3ff", "#8fa7c2", "#18c8ff", "#04121c", "#1b2d47", true),
        ["dunkel"] = F("#151618", "#1d1f22", "#ececec", "#9a9ea5", "#5aa9ff", "#08121e", "#30343a", true),
        ["hell"] = F("#eef2f7", "#ffffff", "#16202c", "#5d6b7c", "#0a72d6", "#ffffff", "#dde3ea", false),
        ["oled"] = F("#000000", "#000000", "#f2f2f2", "#8a8a8a", "#18c8ff", "#000000", "#1c1c1c", true),
        ["ozean"] = F("#06191d", "#0a242a", "#ddf6f4", "#86b3b0", "#2fe0c4", "#03201b", "#164149", true),
        ["wald"] = F("#0d1510", "#131f17", "#e5f1e6", "#93ab97", "#6fdc7d", "#0b1d0e", "#25392b", true),
        ["abend"] = F("#170f1c", "#21152a", "#f6e9f2", "#b39bb0", "#ff8a3d", "#1e0d02", "#3a2747", true),
        ["rubin"] = F("#140a0d", "#1e0f14", "#f7e7ea", "#b8949b", "#ff4d6d", "#22030a", "#3a1d26", true),
        ["sand"] = F("#f3ede2", "#fbf7f0", "#2b241a", "#7a6b55", "#b5651d", "#ffffff", "#e2d6c3", false),
        ["lavendel"] = F("#f1eef9", "#ffffff", "#231d33", "#6c6487", "#7b4fe0", "#ffffff", "#e3ddf3", false),
        ["silbermuschel"] = F("#e6d9b4", "#f8f1df", "#1f3d2a", "#5e6a4c", "#2f5d3a", "#f8f1df", "#d6c48f", false),
        ["kontrast"] = F("#000000", "#000000", "#ffffff", "#ffe500", "#ffe500", "#000000", "#ffffff", true),
    };

    string Design => daten.Text("design", "lanvedor");
    Farben AktuelleFarben => Designs.TryGetValue(Design, out var f) ? f : Designs["lanvedor"];

    // Deutsch/Englisch für die vom Client gebauten Fenster
    string T(string de, string en) => daten.Text("sprache", "de") == "en" ? en : de;

    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    readonly string ordner;
    readonly Daten daten;
    readonly Freigabe freigabe;
    string lanvedorId;
    readonly Fernzugang fern;
    bool bereit;
    TaskCompletionSource<bool>? anfrage;

    // Lizenz (null = freigeschaltete Fassung ohne Prüfung)
    readonly Lizenz? lizenz;
    // Versions- und Downloadprüfung
    readonly Lizenz? konto;
    readonly Aktualisierung update;
    readonly System.Windows.Forms.Timer updateTakt = new();
    string? updateDatei;
    string updateGeprueft = "";

    // Takt für die Onlineprüfung
    readonly System.Windows.Forms.Timer onlineTakt = new();
    string[] onlineIds = Array.Empty<string>();
    bool onlineGesendet;
    bool onlineBekannt;
    ToolStripMenuItem? onlineEintrag;

    readonly NotifyIcon symbol;
    bool wirklichBeenden;

    public Hauptfenster(string ordner, EventWaitHandle wecker, bool imTray = false)
    {
        this.ordner = ordner;
        daten = new Daten(ordner);
        Helfer.DesignQuelle = () => Design;

        Text = "BriveTia Client";
        Icon = Symbol.Gross();
        Symbol.Beobachten(this);
        FormBorderStyle = FormBorderStyle.Sizable;   // Rahmen entfällt über WM_NCCALCSIZE, eigene Schaltflächen
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.Manual;
        var arbeit = Screen.PrimaryScreen!.WorkingArea;
        // This centers a window of at most 1180 × 760 in the work area. For 1920 × 1040 it gives X
        // 370 and Y 140. These bounds are what a restore from maximized returns to.
        Bounds = new Rectangle(arbeit.X + (arbeit.Width - Math.Min(1180, arbeit.Width)) / 2,
            arbeit.Y + (arbeit.Height - Math.Min(760, arbeit.Height)) / 2,
            Math.Min(1180, arbeit.Width), Math.Min(760, arbeit.Height));
        WindowState = FormWindowState.Maximized;
        BackColor = AktuelleFarben.Hg;
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);

        // ID und Passwort
        lanvedorId = Daten.LanvedorId((int?)daten.Werte["idVersuch"] ?? 0);
        freigabe = new Freigabe(lanvedorId, SitzungspasswortLesen(), Fragen, Melden)
        {
            Aktiv = daten.Schalter("erlauben"),
        };
        // Fernzugang über den Vermittlungsserver, gleiche ID
        fern = new Fernzugang(daten.Text("vermittlung", "relay.vendor.example:47820"), lanvedorId, Daten.Geraetegeheimnis(),
            async (strom) => await freigabe.UeberServer(strom)) { Aktiv = freigabe.Aktiv };
        fern.Geaendert += FernGeaendert;
        freigabe.Begonnen += (s) => BeginInvoke(new Action(() => GastfensterOeffnen(s)));
        // Autostart-Eintrag auffrischen
        if (Autostart.An()) Autostart.Setzen(true, Autostart.MitFenster());
        freigabe.FestesPasswort = Geheim(daten.Text("festesPasswort", ""));

        // Version and download checks use the licence object when there is one, otherwise a
        // separate Lizenz on the same folder.
        konto = lizenz ?? new Lizenz(ordner);

        // Cloud-Anbindung einrichten
        CloudModul.Einrichten(daten, lanvedorId, () => true);
        CloudModul.Geaendert += () => { if (bereit) Senden("cloud", CloudModul.Zustand()); };
        CloudModul.Melden();
        // alle 24 Stunden erneut melden
        var cloudTakt = new System.Windows.Forms.Timer { Interval = 24 * 3600 * 1000 };
        cloudTakt.Tick += async (_, _) => await CloudModul.Melden();
        cloudTakt.Start();

        // automatische Updatesuche im Hintergrund
        update = new Aktualisierung(konto);
        updateTakt.Tick += async (_, _) => await UpdateSuchen(false);

        symbol = new NotifyIcon { Text = "BriveTia Client", Visible = true };
        symbol.Icon = Symbol.Klein();
        // Symbol nach kurzer Frist erneut setzen
        var symbolFrist = new System.Windows.Forms.Timer { Interval = 8000 };
        symbolFrist.Tick += (_, _) => { symbolFrist.Stop(); symbolFrist.Dispose(); try { if (symbol != null) symbol.Icon = Symbol.Klein(); } catch { } };
        symbolFrist.Start();
        var menue = new ContextMenuStrip();
        menue.Renderer = new LanvedorMenue();
        menue.ShowImageMargin = false;
        menue.Font = new Font("Segoe UI", 10f);
        menue.Padding = new Padding(4);
        onlineEintrag = new ToolStripMenuItem(T("Onlinestatus wird geprüft …", "Checking online status …")) { Enabled = false };
        menue.Items.Add(onlineEintrag);
        menue.Items.Add(T("Öffnen", "Open"), null, (_, _) => Nachvorn());
        menue.Items.Add(T("Nach Updates suchen", "Check for updates"), null, async (_, _) => { Nachvorn(); await UpdateSuchen(true); });
        menue.Items.Add(new ToolStripSeparator());
        menue.Items.Add(T("Beenden", "Exit"), null, (_, _) => { wirklichBeenden = true; Close(); });
        foreach (ToolStripItem eintrag in menue.Items)
        {
            eintrag.ForeColor = Color.FromArgb(230, 243, 255);
            eintrag.Padding = new Padding(10, 4, 18, 4);
        }
        symbol.ContextMenuStrip = menue;
        symbol.DoubleClick += (_, _) => Nachvorn();
        FormClosing += (_, e) =>
        {
            // A Windows shutdown must be allowed through. Every other close only hides the window
            // to the tray unless Beenden was chosen.
            if (wirklichBeenden || e.CloseReason == CloseReason.WindowsShutDown) return;
            e.Cancel = true;
            Hide();
            symbol.ShowBalloonTip(3000, "BriveTia Client",
                T("BriveTia Client läuft im Infobereich weiter. Beenden mit Rechtsklick auf das Symbol.",
                  "BriveTia Client keeps running in the notification area. Exit with a right-click on the icon."),
                ToolTipIcon.Info);
        };
        // The tray icon is removed explicitly so no stale icon stays in the notification area.
        FormClosed += (_, _) => { symbol.Visible = false; symbol.Dispose(); };

        unsichtbarStart = imTray;
        if (!imTray) StartBildBeginnen();

        Load += async (_, _) => await Einrichten();
        Shown += async (_, _) => await NachStart();

        // ein weiterer Start weckt dieses Fenster
        new Thread(() =>
        {
            // Each signal from another start brings this window forward. The thread is a
            // background thread so it never keeps the process alive.
            while (wecker.WaitOne())
                BeginInvoke(new Action(Nachvorn));
        }) { IsBackground = true }.Start();
    }

    bool gezeichnet;
    bool unsichtbarStart;
    LanvedorGemeinsam.LanvedorStartBild? startBild;
    void StartBildBeginnen()
    {
        // No splash screen is shown if one is already up or the page has drawn.
        if (startBild != null || gezeichnet) return;
        startBild = new LanvedorGemeinsam.LanvedorStartBild(this, "BriveTia Client", Icon!, AktuelleFarben.Hg,
            AktuelleFarben.Akzent, daten.Text("sprache", "de") == "en", 4, true);
    }
    protected override void SetVisibleCore(bool value)
    {
        // When started in the tray, the first Show is swallowed. The handle is created so
        // BeginInvoke works, the window stays hidden, and setup and the licence and version check
        // still run in the background. The flag is cleared first so a later Nachvorn really shows
        // the window.
        if (unsichtbarStart && value)
        {
            unsichtbarStart = false;   // Anlauf im Tray: Seite im Hintergrund fertig und Lizenz geprüft
            if (!IsHandleCreated) CreateHandle();
            base.SetVisibleCore(false);
            BeginInvoke(new Action(async () => { await Einrichten(); await NachStart(); }));
            return;
        }
        base.SetVisibleCore(value);
    }

    bool eingerichtet;
    bool nachStartGelaufen;
    async Task NachStart()
    {
        // Both the Shown event and the tray path call this method. The flag makes it run once.
        if (nachStartGelaufen) return;
        nachStartGelaufen = true;
        try
        {
            if (lizenz != null) { await lizenz.Nachpruefen(); Senden("lizenz", lizenz.Zustand()); }
            else if (!await konto!.VersionHolen()) throw new InvalidOperationException("keine Version");
            // This is skipped when the check throws or finds no version, so the time shows only successful checks.
            updateGeprueft = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
        }
        catch { }
        Senden("update", UpdateInfo());
        UpdateTaktSetzen();
        await DienstAutomatisch();
    }

    // beim Start still von allein einrichten, wenn der Dienst fehlt (einmalig, Fehler nur im Protokoll)
    async Task DienstAutomatisch()
    {
        Aktualisierung.AltesUpdateAufraeumen();
        try
        {
            // Both flags are set before the UAC prompt, so a refusal or failure is never retried
            // on a later start.
            if (Dienst.Status() != "fehlt" || daten.Schalter("dienstAutoVersucht")) return;
            daten.Setzen("dienstAutoVersucht", true);
            daten.Setzen("dienstGefragt", true);
            await Task.Delay(1500); // erst das Fenster fertig zeichnen, damit keine UAC-Frage über dem Anlauf steht
            var fehler = await Dienst.AlsAdmin(true);
            Start.Sitzungslog("Dienst automatisch einrichten: " + (fehler ?? "ok"));
        }
        catch (Exception e) { Start.Protokoll("Dienst automatisch: " + e.Message); }
    }

    async Task Einrichten()
    {
        // This is the same once-only guard as NachStart, because Load and the tray path both call
        // it.
        if (eingerichtet) return;
        eingerichtet = true;
        string? laufzeit = null;
        try { laufzeit = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch { }
        if (string.IsNullOrEmpty(laufzeit))
        {
            startBild?.Fertig();
            if (MessageBox.Show(this,
                    T("BriveTia braucht die Microsoft WebView2-Laufzeit. Sie ist bei Windows 11 dabei und für Windows 10 kostenlos.\n\nJetzt die Downloadseite öffnen?",
                      "BriveTia needs the Microsoft WebView2 runtime. It ships with Windows 11 and is free for Windows 10.\n\nOpen the download page now?"),
                    "BriveTia Client", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703")
                    { UseShellExecute = true });
            wirklichBeenden = true;
            Close();
            return;
        }
        int versuch = 1;
        while (true)
        {
            // Waits grow by 800 ms each time: 800, 1600, 2400 and 3200 ms, so about 8 seconds in
            // total. The fifth failure, or a disposed form, falls through to the catch below.
            try { await web.EnsureCoreWebView2Async(await WebFenster.Umgebung()); break; }
            catch (Exception) when (versuch < 5 && !IsDisposed)
            {
                await Task.Delay(800 * versuch);   // nach wachsender Pause erneut versuchen
            }
            catch (Exception e)
            {
                Start.Protokoll("WebView2: " + e);
                startBild?.Fertig();
                // nur einmal selbst neu starten, statt die Laufzeit nur schlecht zu melden
                if (!Environment.GetCommandLineArgs().Contains("--neustart"))
                {
                    try
                    {
                        // Skip(1) drops the executable path. Any earlier marker is removed before
                        // exactly one is appended.
                        var args = Environment.GetCommandLineArgs().Skip(1).Where(x => x != "--neustart").Append("--neustart");
                        Process.Start(new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", args))
                            { UseShellExecute = false });
                    }
                    catch { }
                    wirklichBeenden = true;
                    Close();
                    Application.Exit();
                }
                return;
            }
            versuch++;
        }
        startBild?.Schritt(2);
        var kern = web.CoreWebView2;
        kern.NavigationCompleted += (_, _) => startBild?.Schritt(3);
        kern.Settings.AreDefaultContextMenusEnabled = false;
        kern.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("BRIVETIA_ENTWICKLER") == "1";
        kern.Settings.IsStatusBarEnabled = false;
        kern.Settings.IsZoomControlEnabled = false;
        kern.Settings.AreBrowserAcceleratorKeysEnabled = false;
        kern.Settings.IsGeneralAutofillEnabled = false;   // Formulareingaben bleiben außerhalb der Seite
        kern.Settings.IsPasswordAutosaveEnabled = false;
        // Only requests to the app host are intercepted. Datei then serves them from the embedded
        // resources and the preview folder.
        kern.AddWebResourceRequestedFilter("https://app.vendor.example/*", CoreWebView2WebResourceContext.All);
        kern.WebResourceRequested += Datei;
        kern.WebMessageReceived += async (_, e) => await Nachricht(e);
        kern.NewWindowRequested += (_, e) => { e.Handled = true; Oeffnen(e.Uri); };
        kern.NavigationStarting += (_, e) =>
        {
            // The page may only navigate inside Adresse. Anything else is cancelled and handed to
            // Oeffnen.
            if (!e.Uri.StartsWith(Adresse)) { e.Cancel = true; Oeffnen(e.Uri); }
        };
        kern.Navigate(Adresse + "index.html");
        // Sharing and the relay link start only after WebView2 is ready. If setup returned early
        // above, this process never accepts guests.
        freigabe.Starten();
        fern.Starten();
        onlineTakt.Tick += OnlineTaktTick;
        onlineTakt.Interval = 30_000;
        onlineTakt.Start();
    }

    // Favoriten: welche Geräte am Server online sind
    async void OnlineTaktTick(object? s, EventArgs e)
    {
        await OnlinePruefen();
    }
    async Task OnlinePruefen()
    {
        var ids = daten.Favoriten.OfType<JsonObject>().Select(f => (string)f["id"] ?? "").ToArray();
        var online = await Fernzugang.Online(fern.Adresse, ids);
        var sortiert = online == null ? null : online.OrderBy((x) => x).ToArray();
        // nur senden, wenn sich was geändert hat
        bool gleich = onlineGesendet && onlineBekannt == (online != null)
            && (sortiert ?? []).SequenceEqual(onlineIds);
        onlineIds = sortiert ?? [];
        onlineGesendet = true;
        onlineBekannt = online != null;
        var info = online == null
            ? T("LANVEDOR-Server nicht erreichbar", "LANVEDOR server not reachable")
            : T($"{onlineIds.Length} von {ids.Length} Geräten online", $"{onlineIds.Length} of {ids.Length} devices online");
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (onlineEintrag != null) onlineEintrag.Text = info;
                // The tray tooltip is cut to 63 characters. The prefix "BriveTia Client\n" takes
                // 16, which leaves 47 for the status text.
                if (symbol != null) { var text = "BriveTia Client\n" + info; symbol.Text = text.Length > 63 ? text[..63] : text; }
            }));
        }
        catch { }
        if (!gleich) Senden("online", new { bekannt = onlineBekannt, ids = onlineIds });
    }

    void FernGeaendert(string art)
    {
        if (art == "idBelegt")
        {
            int versuch = ((int?)daten.Werte["idVersuch"] ?? 0) + 1;
            // After 20 attempts the ID stays as it is.
            if (versuch > 20) return;   // kein Weiterzählen
            daten.Setzen("idVersuch", versuch);
            lanvedorId = Daten.LanvedorId(versuch);
            freigabe.Id = lanvedorId;
            fern.Id = lanvedorId;
            Senden("id", new { id = lanvedorId, idText = Daten.Formatiert(lanvedorId) });
        }
        else Senden("server", fern.Verbunden);
    }

    static void Oeffnen(string ziel)
    {
        // Only http and https targets reach the shell. Other schemes are ignored.
        if (ziel.StartsWith("https://") || ziel.StartsWith("http://"))
        {
            try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); } catch { }
        }
    }

    // die Seite liegt im Programm; WebView2 hostet sie auf https://app.vendor.example
    void Datei(object? s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var pfad = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        if (pfad == "") pfad = "index.html";
        if (pfad.StartsWith("vorschau/"))   // Kartenvorschauen, die der Hintergrunddienst gespeichert hat
        {
            // GetFileNameWithoutExtension keeps only the last name without its extension, so
            // "vorschau/123.jpg" asks VorschauDatei for "123". A missing or unreadable file gives
            // a 404.
            var ziel = daten.VorschauDatei(Path.GetFileNameWithoutExtension(pfad));
            try
            {
                e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(
                    new MemoryStream(File.ReadAllBytes(ziel)), 200, "OK",
                    "Content-Type: image/jpeg\nCache-Control: max-age=31536000");
            }
            catch { e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); }
            return;
        }
        var sammlung = typeof(Hauptfenster).Assembly;
        // Resource names may contain backslashes. Both sides are compared with forward slashes
        // under the "ui/" prefix.
        var name = sammlung.GetManifestResourceNames().FirstOrDefault((n) => n.Replace('\\', '/') == "ui/" + pfad);
        if (name == null) { e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }
        var art = Path.GetExtension(pfad).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            _ => "application/octet-stream",
        };
        // no-store makes the page load the embedded files every time instead of using a cached
        // copy.
        e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(sammlung.GetManifestResourceStream(name), 200, "OK",
            "Content-Type: " + art + "\nCache-Control: no-store");
    }

    void Senden(string ereignis, object? d)
    {
        var json = JsonSerializer.Serialize(new { e = ereignis, d });
        // BeginInvoke lets this be called from any thread. It throws before the handle exists or
        // after disposal, which is swallowed, so early events are lost.
        try { BeginInvoke(new Action(() => { if (!IsDisposed) web.CoreWebView2?.PostWebMessageAsString(json); })); }
        catch { }
    }

    object Zustand() => new
    {
        id = lanvedorId, idText = Daten.Formatiert(lanvedorId), passwort = freigabe.Passwort,
        rechner = Environment.MachineName, version = Version,
        design = Design, sprache = daten.Text("sprache", "de"), qualitaet = daten.Text("qualitaet", "mittel"),
        erlauben = freigabe.Aktiv, favoriten = FavoritenOhnePasswort(),
        client = true, quick = false, programm = "BriveTia Client",
        lizenz = lizenz?.Zustand(), server = fern.Verbunden, cloud = CloudModul.Zustand(),
        online = new { bekannt = onlineBekannt, ids = onlineIds },
        festesPasswort = freigabe.FestesPasswort.Length > 0,
        autostart = Autostart.An(),
        startFenster = Autostart.MitFenster(),
        anzeigename = Anzeigename(),
        dateiOrdner = Sitzungsfenster.Empfangsordner(daten),
        screenshotOrdner = Uebertragung.Screenshotordner(),
        fps = (int?)(daten.Werte["sitzung"] as JsonObject)?["fps"] ?? 15,
        sitzungVollbild = daten.Schalter("sitzungVollbild"),
        chatOffen = (bool?)(daten.Werte["sitzung"] as JsonObject)?["chatOffen"] ?? false,
        zwischenablage = (bool?)(daten.Werte["sitzung"] as JsonObject)?["zwischenablage"] ?? false,
        mikrofon = (int?)daten.Werte["mikrofon"] ?? -1,
        lautsprecher = (int?)daten.Werte["lautsprecher"] ?? -1,
        dienst = Dienst.Status(), dienstGefragt = daten.Schalter("dienstGefragt"),
    };

    // Favoriten ohne gespeichertes Passwort, aber mit Kartenvorschau
    JsonArray FavoritenOhnePasswort()
    {
        var liste = new JsonArray();
        foreach (JsonObject f in daten.Favoriten.OfType<JsonObject>())
        {
            var kopie = (JsonObject)f.DeepClone();
            // Remove runs on the copy, so the original still holds "pw". pwGespeichert is true
            // only if the key existed and held a non-empty value.
            kopie["pwGespeichert"] = kopie.Remove("pw") && ((string?)f["pw"] ?? "") != "";
            try
            {
                var ziel = daten.VorschauDatei((string?)f["id"] ?? "");
                // The preview's write time in ticks changes whenever the preview file is
                // rewritten.
                if (File.Exists(ziel)) kopie["vorschau"] = File.GetLastWriteTimeUtc(ziel).Ticks.ToString();
            }
            catch { }
            liste.Add(kopie);
        }
        return liste;
    }

    string Anzeigename()
    {
        var name = daten.Text("anzeigename", "");
        return name == "" ? Environment.UserName : name;
    }

    string SitzungspasswortLesen()
    {
        string pw = Geheim(daten.Text("sitzungsPasswort", ""));
        // A missing or unreadable stored password creates a new one and saves it encrypted.
        if (pw == "") { pw = Daten.NeuesPasswort(); daten.Setzen("sitzungsPasswort", Verschluesseln(pw)); }
        return pw;
    }

    Gastfenster? gastfenster;
    bool versteckt;   // war das Fenster vor der Anfrage verborgen?
    void GastfensterOeffnen(GastSitzung s)
    {
        // Only one guest window exists at a time.
        try { gastfenster?.Close(); } catch { }
        gastfenster = new Gastfenster(s, daten, Design, AktuelleFarben.Hg);
        gastfenster.FormClosed += (_, _) => gastfenster = null;
        gastfenster.Show();
    }

    async Task Nachricht(CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject nachricht;
        try { nachricht = (JsonNode.Parse(e.TryGetWebMessageAsString())!).AsObject(); }
        catch { return; }
        string art = (string?)nachricht["m"] ?? "";
        var p = nachricht["p"] as JsonObject ?? new JsonObject();
        int? rkenn = (int?)nachricht["r"];
        object? antwort = null;
        try
        {
            switch (art)
            {
                // From now on cloud and window-size events are forwarded to the page.
                case "bereit": bereit = true; antwort = Zustand(); break;
                case "gezeichnet": gezeichnet = true; startBild?.Fertig(); break;   // Seite steht: Startbild ausblenden
                case "min": WindowState = FormWindowState.Minimized; break;
                case "max": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
                case "zu": Close(); break;
                case "ziehen": Systemschleife(HTCAPTION); break;   // ganze Titelzeile zieht das Fenster
                case "groesse":
                    {
                        // These are the Win32 hit-test codes for the edges and corners. Left is
                        // 10, right 11, top 12, bottom 15, and the combined corners are 13, 14, 16
                        // and 17. Any other value yields 0, which Systemschleife ignores.
                        int ht = (string?)p["r"] switch
                        {
                            "l" => 10, "r" => 11, "o" => 12, "lo" => 13, "ro" => 14, "u" => 15, "lu" => 16, "ru" => 17, _ => 0,
                        };
                        Systemschleife(ht);
                        break;
                    }
                case "setzen":
                    {
                        string k = (string?)p["k"] ?? "";
                        // Only these keys are written straight through. Unlisted keys are ignored
                        // apart from the cases below.
                        if (k is "design" or "sprache" or "qualitaet" or "sitzungVollbild" or "mikrofon" or "lautsprecher") daten.Setzen(k, p["w"]);
                        if (k is "fps" or "chatOffen" or "zwischenablage")
                        {
                            // The stored object is cloned and the incoming value is cloned,
                            // because a JsonNode can belong to only one parent.
                            var sitzung = (daten.Werte["sitzung"] as JsonObject) ?? new JsonObject();
                            sitzung = (JsonObject)sitzung.DeepClone();
                            sitzung[k] = p["w"]?.DeepClone();
                            daten.Setzen("sitzung", sitzung);
                        }
                        if (k == "anzeigename") daten.Setzen(k, ((string?)p["w"] ?? "").Trim());
                        if (k == "design") { BackColor = AktuelleFarben.Hg; web.DefaultBackgroundColor = BackColor; WebFenster.DesignAnAlle(Design, BackColor); }
                        antwort = Zustand();
                        break;
                    }
                // A missing "an" means allow. The relay link always follows the local sharing
                // switch.
                case "erlauben": freigabe.Aktiv = p["an"]?.GetValue<bool>() ?? true; fern.Aktiv = freigabe.Aktiv; daten.Setzen("erlauben", freigabe.Aktiv); antwort = Zustand(); break;
                case "passwortNeu":
                    freigabe.Passwort = Daten.NeuesPasswort();
                    daten.Setzen("sitzungsPasswort", Verschluesseln(freigabe.Passwort));
                    antwort = Zustand();
                    break;
                // A missing "ok" counts as refused. TrySetResult ignores an answer after the
                // timeout.
                case "anfrageAntwort": anfrage?.TrySetResult(p["ok"]?.GetValue<bool>() ?? false); break;
                case "trennen": freigabe.Trennen(); break;
                case "cloudTrennen": await CloudModul.Trennen(); antwort = Zustand(); break;
                case "cloudVerknuepfen":
                    {
                        var (ok, meldung) = await CloudModul.Verknuepfen((string?)p["adresse"] ?? "", (string?)p["code"] ?? "");
                        antwort = new { ok, fehler = meldung, zustand = Zustand() };
                        break;
                    }
                case "chat":
                    if (freigabe.Sitzung != null) await freigabe.Sitzung.ChatSenden((string?)p["text"] ?? "");
                    break;
                case "infofenster":   // Gastfenster aus der Taskleiste holen
                    if (gastfenster != null) { gastfenster.Show(); gastfenster.WindowState = FormWindowState.Normal; gastfenster.Activate(); }
                    break;
                case "favPasswort":
                    {
                        var fav = daten.Favoriten.OfType<JsonObject>().FirstOrDefault(f => (string)f["id"]! == (string)p["id"]!);
                        if (fav != null)
                        {
                            string neu = ((string?)p["passwort"] ?? "").Trim();
                            // An empty password removes the stored one.
                            fav["pw"] = neu == "" ? null : Verschluesseln(neu);   // leer entfernt
                            daten.Speichern();
                        }
                        antwort = Zustand();
                        break;
                    }
                case "ordnerWaehlen":
                    {
                        using var d = new FolderBrowserDialog { SelectedPath = Sitzungsfenster.Empfangsordner(daten) };
                        d.Description = T("Ordner für empfangene Dateien", "Folder for received files");
                        if (d.ShowDialog(this) == DialogResult.OK) daten.Setzen("dateiOrdner", d.SelectedPath);
                        antwort = Zustand();
                        break;
                    }
                case "ordnerStandard":
                    daten.Setzen("dateiOrdner", "");
                    antwort = Zustand();
                    break;
                case "sicherungExport": antwort = SicherungExport(); break;
                case "sicherungImport": antwort = SicherungImport(); break;
                case "ordnerOeffnen": WebFenster.OrdnerZeigen((string?)p["w"] == "screenshots" ? Uebertragung.Screenshotordner() : Sitzungsfenster.Empfangsordner(daten)); break;
                case "tonGeraete": antwort = new { mikrofone = Sprache.Mikrofone(), lautsprecher = Sprache.Lautsprecher() }; break;
                case "favUmbenennen":
                    {
                        var fav = daten.Favoriten.OfType<JsonObject>().FirstOrDefault(f => (string)f["id"]! == (string)p["id"]!);
                        if (fav != null)
                        {
                            // An empty or blank name falls back to the device name.
                            fav["name"] = (((string?)p["name"] ?? "").Trim()) is { Length: > 0 } neu ? neu : (string)fav["geraetename"]!;
                            daten.Speichern();
                        }
                        antwort = Zustand();
                        break;
                    }
                case "favEntfernen":
                    {
                        var fav = daten.Favoriten.OfType<JsonObject>().FirstOrDefault(f => (string)f["id"]! == (string)p["id"]!);
                        if (fav != null)
                        {
                            daten.Favoriten.Remove(fav);
                            daten.Speichern();
                            // The favourite's preview file is deleted with it.
                            try { File.Delete(daten.VorschauDatei((string?)fav["id"] ?? "")); } catch { }
                        }
                        antwort = Zustand();
                        break;
                    }
                case "tokenAktivieren":
                    if (lizenz != null) {
                        var (ok, meldung) = await lizenz.Aktivieren((string?)p["token"] ?? "");
                        antwort = new { ok, fehler = meldung, zustand = Zustand() };
                    }
                    break;
                case "tokenEntfernen": lizenz?.TokenEntfernen(); antwort = Zustand(); break;
                case "kaufen": Oeffnen("https://vendor.example/"); break;
                case "unbeaufsichtigt":
                    {
                        var pw = ((string?)p["passwort"] ?? "").Trim();
                        // beim Löschen wird gar nichts geprüft
                        if (p["loeschen"]?.GetValue<bool>() != true && pw.Length is > 0 and < 8) { antwort = new { fehler = "kurz" }; break; }
                        if (p["loeschen"]?.GetValue<bool>() == true)
                        {
                            freigabe.FestesPasswort = "";
                            daten.Setzen("festesPasswort", "");
                        }
                        else if (pw.Length > 0)
                        {
                            freigabe.FestesPasswort = pw;
                            daten.Setzen("festesPasswort", Verschluesseln(pw));
                        }
                        // Autostart changes only when the page sends a real boolean.
                        if (p["autostart"] is JsonValue aw) Autostart.Setzen(aw.GetValue<bool>(), p["startFenster"]?.GetValue<bool>() == true);
                        antwort = Zustand();
                        break;
                    }
                case "dienst":   // Windowsdienst einrichten oder entfernen
                    {
                        daten.Setzen("dienstGefragt", true);
                        // nurMerken only records that the user was asked. A missing "an" means
                        // install.
                        string? fehler = p["nurMerken"]?.GetValue<bool>() == true ? null
                            : await Dienst.AlsAdmin(p["an"]?.GetValue<bool>() != false);
                        antwort = new { fehler, zustand = Zustand() };
                        break;
                    }
                case "updateInfo":
                    antwort = UpdateInfo();
                    break;
                case "updateSuchen":
                    antwort = await UpdateSuchen(false);
                    break;
                case "updateHolen": antwort = await UpdateHolen(); break;
                case "updateStarten": antwort = UpdateStarten(); break;
                case "updateSpaeter":   // diese Version merken, nicht erneut anbieten
                    daten.Setzen("updateAus", (string?)p["version"] ?? "");
                    antwort = UpdateInfo();
                    break;
                case "updateTakt":   // Minuten zwischen den Updatesuchen, 0 = aus
                    // The default is 60 minutes. The range is 0 (off) to 10080, one week.
                    daten.Setzen("updateTakt", Math.Clamp((int?)p["minuten"] ?? 60, 0, 10080));
                    UpdateTaktSetzen();
                    antwort = UpdateInfo();
                    break;
                case "updateSeite":
                    {
                        string url = (string?)konto!.Zustand()["downloadUrl"] ?? "";
                        // Only an https URL on the vendor hosts is opened. Anything else opens the
                        // home page.
                        Oeffnen(Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https"
                            && (uri.Host == "vendor.example" || uri.Host == "www.vendor.example") ? url : "https://vendor.example/");
                        break;
                    }
                case "verbinden":
                    antwort = await Verbinden((string?)p["ziel"] ?? "", (string?)p["passwort"] ?? "", p["merken"]?.GetValue<bool>() ?? true);
                    break;
            }
        }
        catch (Exception f) { antwort = new { fehler = f.Message }; }
        // A reply goes out whenever the page gave a request number. It carries null, the result,
        // or the error text.
        if (rkenn != null) Senden("antwort", new { r = rkenn, d = antwort });
    }

    // Verbindung zu einem anderen Gerät aufbauen, bei Erfolg das Sitzungsfenster öffnen
    async Task<object> Verbinden(string ziel, string passwort, bool merken)
    {
        // per Name suchen
        if (!System.Net.IPAddress.TryParse(ziel, out var adresse))
        {
            var fund = await Helfer.SucheNachName(ziel, Anzeigename(), lanvedorId);
            if (fund == null) return new { ok = false, fehler = "client" };
            adresse = fund.Value.Item1;
        }
        var fav = daten.Favoriten.OfType<JsonObject>().FirstOrDefault(f => (string)f["id"]! == ziel);
        bool mitGespeichertem = false;
        // An empty password uses the favourite's stored one. mitGespeichertem lets the page tell
        // that a failure came from a saved password.
        if (passwort.Trim() == "" && fav != null)
        {
            passwort = Geheim((string?)fav["pw"] ?? "");
            mitGespeichertem = passwort != "";
        }
        if (passwort.Trim() == "") return new { ok = false, fehler = "keinPasswort" };
        // per Ziffern vom fernen Server, schlägt das fehl, die Adresse aus der Favoritenliste prüfen
        var ergebnis = ziel.All(char.IsAsciiDigit)
            ? await Helfer.VerbindenUeberServer(fern.Adresse, ziel, passwort, Anzeigename(), lanvedorId)
            : await Helfer.Verbinden(adresse, passwort, Anzeigename(), lanvedorId);
        // If the relay reports the device offline or itself unreachable, the favourite's stored IP
        // is tried. The first error is kept when that also fails with "nichtErreichbar".
        if (ziel.All(char.IsAsciiDigit)
            && ergebnis.Fehler is "offline" or "server"
            && System.Net.IPAddress.TryParse((string?)fav?["adresse"], out var alt))
        {
            var zweit = await Helfer.Verbinden(alt, passwort, Anzeigename(), lanvedorId);
            if (zweit.Fehler != "nichtErreichbar") ergebnis = zweit;
        }
        if (ergebnis.Verbindung == null) return new { ok = false, fehler = ergebnis.Fehler, ausFavorit = mitGespeichertem };
        string adresseAlsText = (string?)fav?["adresse"] ?? "";
        // A relay connection has no useful peer address, so the address already stored for the
        // favourite is kept.
        daten.Verbunden(ergebnis.Id, ergebnis.Name, ergebnis.Typ, ergebnis.Verbindung.UeberServer ? adresseAlsText : ergebnis.Adresse);
        // Only a password typed in by hand is saved. A password taken from the favourite is not
        // written back.
        if (merken && !mitGespeichertem)
        {
            var f = daten.Favoriten.OfType<JsonObject>().FirstOrDefault(f => (string)f["id"]! == ergebnis.Id);
            if (f != null) { f["pw"] = Verschluesseln(passwort.Trim()); daten.Speichern(); }
        }
        // The licence is checked after connecting, and a refused connection is disposed.
        if (lizenz != null && !lizenz.Darf()) { ergebnis.Verbindung.Dispose(); return new { ok = false, fehler = "lizenz" }; }
        var fenster = new Sitzungsfenster(ergebnis, daten, AktuelleFarben.Hg, () => Design);
        // Closing the session refreshes the favourite list and the online state.
        fenster.FormClosed += (_, _) => { Senden("favoriten", FavoritenOhnePasswort()); _ = OnlinePruefen(); };
        fenster.Show();
        return new { ok = true, favoriten = FavoritenOhnePasswort() };
    }

    async Task<bool> Fragen(string name, string adresse)
    {
        // Continuations run asynchronously, so TrySetResult in the message handler does not resume
        // Fragen inline on the UI thread.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        anfrage = tcs;
        BeginInvoke(new Action(() =>
        {
            // This records whether the window was hidden or minimized before the request. Melden
            // hides it again when the guest disconnects.
            versteckt = !Visible || WindowState == FormWindowState.Minimized;
            Nachvorn();
            FlashWindow(Handle, true);
        }));
        Senden("anfrage", new { name, adresse });
        // Unanswered after 60 seconds counts as refused, and the page is told to drop the prompt.
        if (await Task.WhenAny(tcs.Task, Task.Delay(60_000)) != tcs.Task) { Senden("anfrageWeg", null); return false; }
        return tcs.Task.Result;
    }

    void Melden(string art, string text)
    {
        Senden("zustand", new { art, text });
        if (art == "getrennt")
        {
            BeginInvoke(new Action(() =>
            {
                gastfenster?.Beenden();
                if (versteckt && symbol != null) { versteckt = false; Hide(); }
            }));
        }
    }

    // welche Dateien in die Sicherung gehören
    static bool Sichern(string relativ)
    {
        // Logs, .neu and .tmp files and anything under an "update" path are never exported or
        // imported.
        string name = Path.GetFileName(relativ).ToLowerInvariant();
        return !name.EndsWith(".log") && !name.EndsWith(".neu") && !name.EndsWith(".tmp")
            && !relativ.StartsWith("update", StringComparison.OrdinalIgnoreCase);
    }
    object SicherungExport()
    {
        using var dialog = new SaveFileDialog
        {
            Title = T("Einstellungen exportieren", "Export settings"),
            Filter = "ZIP (*.zip)|*.zip",
            FileName = "BriveTia Client Einstellungen " + DateTime.Now.ToString("dd.MM.yyyy") + ".zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return new { ok = false, text = "" };
        try
        {
            // Pending settings are flushed before the folder is zipped.
            daten.Speichern();
            // The archive is written to a .neu file and then moved, so an existing ZIP is only
            // replaced by a finished one.
            string ziel = dialog.FileName + ".neu";   // erst neben das Ziel schreiben, dann umbenennen
            if (File.Exists(ziel)) File.Delete(ziel);
            int anzahl = 0;
            using (var zip = System.IO.Compression.ZipFile.Open(ziel, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (string datei in Directory.EnumerateFiles(daten.Ordner, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(daten.Ordner, datei);
                    if (!Sichern(rel)) continue;
                    try { zip.CreateEntryFromFile(datei, rel.Replace('\\', '/')); anzahl++; } catch { }
                }
                using (var nachweis = new StreamWriter(zip.CreateEntry("brivetia-sicherung.json").Open()))
                    nachweis.Write(JsonSerializer.Serialize(new
                    {
                        programm = "BriveTia Client", produkt = "brivetia-client", version = Version,
                        datum = DateTime.Now.ToString("dd.MM.yyyy HH:mm"), rechner = Environment.MachineName,
                    }));
            }
            File.Move(ziel, dialog.FileName, true);
            return new { ok = true, text = T($"Gesichert: {Path.GetFileName(dialog.FileName)} ({anzahl} Dateien)", $"Saved: {Path.GetFileName(dialog.FileName)} ({anzahl} files)") };
        }
        catch (Exception e) { return new { ok = false, text = T("Export fehlgeschlagen: ", "Export failed: ") + e.Message }; }
    }
    object SicherungImport()
    {
        using var dialog = new OpenFileDialog
        {
            Title = T("Einstellungen importieren", "Import settings"), Filter = "ZIP (*.zip)|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return new { ok = false, text = "" };
        try
        {
            using (var zip = System.IO.Compression.ZipFile.OpenRead(dialog.FileName))
            {
                // Only an archive that contains einstellungen.json is accepted.
                if (zip.GetEntry("einstellungen.json") == null)
                    return new { ok = false, text = T("Diese ZIP enthält keine Einstellungen von BriveTia.", "This ZIP does not contain BriveTia settings.") };
            }
            if (MessageBox.Show(this,
                    T("Die Einstellungen aus der ZIP ersetzen die jetzigen (Geräte, Favoriten, Design, Lizenz). Danach startet BriveTia Client neu. Fortfahren?",
                      "The settings from the ZIP replace the current ones (devices, favourites, design, licence). BriveTia Client restarts afterwards. Continue?"),
                    "BriveTia Client", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return new { ok = false, text = "" };
            try   // neben den bisherigen Einstellungen noch deren Sicherung anlegen
            {
                // The current settings are zipped beside the settings folder before being
                // overwritten. Failure here does not stop the import.
                string sicherungen = Path.Combine(Path.GetDirectoryName(daten.Ordner)!, "BriveTia Client Sicherungen");
                Directory.CreateDirectory(sicherungen);
                using var vor = System.IO.Compression.ZipFile.Open(Path.Combine(sicherungen, "vor-import-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".zip"), System.IO.Compression.ZipArchiveMode.Create);
                foreach (string datei in Directory.EnumerateFiles(daten.Ordner, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(daten.Ordner, datei);
                    if (!Sichern(rel)) continue;
                    try { vor.CreateEntryFromFile(datei, rel.Replace('\\', '/')); } catch { }
                }
            }
            catch { }
            // The trailing separator makes the prefix test reject sibling folders that share the
            // same name start.
            string ziel = Path.GetFullPath(daten.Ordner) + Path.DirectorySeparatorChar;
            using (var zip = System.IO.Compression.ZipFile.OpenRead(dialog.FileName))
                foreach (var eintrag in zip.Entries)
                {
                    // Directory entries carry no data and are skipped.
                    if (eintrag.FullName.EndsWith("/") || eintrag.Name == "") continue;
                    if (eintrag.FullName == "brivetia-sicherung.json") continue;
                    if (!Sichern(eintrag.FullName)) continue;
                    string ort = Path.GetFullPath(Path.Combine(ziel, eintrag.FullName));
                    // Entries whose resolved path lies outside the settings folder are skipped.
                    if (!ort.StartsWith(ziel, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(ort)!);
                    eintrag.ExtractToFile(ort, true);
                }
            Start.Sitzungslog("Einstellungen importiert aus " + dialog.FileName + ", Neustart");
            BeginInvoke(new Action(() =>
            {
                // The restart happens via BeginInvoke so this reply still reaches the page first.
                try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--neustart") { UseShellExecute = false }); } catch { }
                wirklichBeenden = true; Close(); Application.Exit();
            }));
            return new { ok = true, text = T("Importiert. BriveTia Client startet neu.", "Imported. BriveTia Client restarts.") };
        }
        catch (Exception e) { return new { ok = false, text = T("Import fehlgeschlagen: ", "Import failed: ") + e.Message }; }
    }

    // Passwort mit dem Windows-Anmeldeschutz, damit es nicht im Klartext liegt
    static string Geheim(string g)
    {
        try
        {
            if (g == "") return "";
            return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(g), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }
    static string Verschluesseln(string pw)
    {
        // An empty password stays empty, so clearing a setting never stores ciphertext.
        if (pw == "") return "";
        return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(pw), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    // Updates
    int UpdateMinuten => (int?)daten.Werte["updateTakt"] ?? 60;

    void UpdateTaktSetzen()
    {
        updateTakt.Stop();
        if (UpdateMinuten <= 0) return;   // aus
        // The timer takes milliseconds: 60 minutes gives 3,600,000 and the maximum of 10080 gives
        // 604,800,000.
        updateTakt.Interval = Math.Max(1, UpdateMinuten) * 60_000;
        updateTakt.Start();
    }
    object UpdateInfo()
    {
        var info = konto!.Zustand();
        string neu = (string?)info["serverVersion"] ?? "";
        var plan = update.Planung();
        return new
        {
            aktuell = Version, server = neu,
            neuer = neu != "" && Aktualisierung.Neuer(neu, Version),
            hinweis = daten.Text("sprache", "de") == "en" && ((string?)info["versionHinweisEn"] ?? "") != ""
                ? (string?)info["versionHinweisEn"] ?? ""
                : (string?)info["versionHinweis"] ?? "",
            beglaubigt = plan.Item1 && plan.Item3 == neu,
            quick = false, takt = UpdateMinuten,
            spaeter = daten.Text("updateAus", ""),
            geprueft = updateGeprueft,
        };
    }
    // Updatesuche, vom Menü und vom Takt
    async Task<object> UpdateSuchen(bool laut)
    {
        bool ok;
        try { ok = await konto!.VersionHolen(); } catch { ok = false; }
        // The check time changes only after a successful version fetch.
        if (ok) updateGeprueft = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
        var info = UpdateInfo();
        Senden("update", info);
        if (laut) Senden("updateErgebnis", new { ok, info });
        return info;
    }

    async Task<object> UpdateHolen()
    {
        var (ok, hinweis, datei) = await update.Holen((a, b) => Senden("updateFortschritt", new { a, b }));
        if (!ok) throw new InvalidOperationException(hinweis);
        updateDatei = datei;
        return true;
    }

    object UpdateStarten()
    {
        var (ok, hinweis) = update.Starten(updateDatei ?? "");
        if (!ok) throw new InvalidOperationException(hinweis);
        BeginInvoke(new Action(async () =>
        {
            // The short delay lets the reply reach the page before sessions are dropped and the
            // process exits.
            await Task.Delay(400);
            try { freigabe.Trennen(); } catch { }
            try { fern.Stoppen(); } catch { }
            wirklichBeenden = true;
            Application.Exit();
        }));
        return true;
    }

    void Nachvorn()
    {
        if (!Visible && !gezeichnet) StartBildBeginnen();
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The page sends a hit-test code and Windows runs its own move or size loop. Capture must be
    /// released first or the fake WM_NCLBUTTONDOWN is ignored while the mouse is captured.
    /// </summary>
    void Systemschleife(int ht)
    {
        // Code 0 is unknown. A maximized window may only be dragged by the caption, never
        // resized from an edge.
        if (ht == 0 || (WindowState == FormWindowState.Maximized && ht != HTCAPTION)) return;
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)ht, IntPtr.Zero);
    }

    const int WM_NCCALCSIZE = 0x0083, WM_NCLBUTTONDOWN = 0x00A1, HTCAPTION = 2, WM_SIZE = 5;

    [DllImport("user32.dll")] static extern bool FlashWindow(IntPtr h, bool invert);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr h);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int wert, int groesse);
    [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref Raender r);
    struct Raender { public int l, r, o, u; }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Attribute 33 is the corner preference, so Windows 11 draws rounded corners even though
        // the frame is removed.
        int abgerundet = 2;   // DWMWCP_ROUND
        DwmSetWindowAttribute(Handle, 33, ref abgerundet, 4);
        // One pixel of DWM frame is kept at the top so DWM still treats the window as framed and
        // draws its shadow.
        var raender = new Raender { l = 0, r = 0, o = 1, u = 0 };
        DwmExtendFrameIntoClientArea(Handle, ref raender);
    }

    protected override void WndProc(ref Message m)
    {
        // With a non-zero wParam, returning 0 without calling the base procedure makes the whole
        // window client area, so the system title bar and border disappear and the page draws its
        // own.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            // A maximized window is placed past the work area by its frame thickness. Shrinking
            // the client rectangle by the sizing frame plus padded border keeps the page edges on
            // screen.
            if (IsZoomed(Handle))
            {
                var r = Marshal.PtrToStructure<Rechteck>(m.LParam);
                int rx = GetSystemMetrics(32) + GetSystemMetrics(92);
                int ry = GetSystemMetrics(33) + GetSystemMetrics(92);
                r.l += rx; r.r -= rx; r.o += ry; r.u -= ry;
                Marshal.StructureToPtr(r, m.LParam, false);
            }
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
        // The page is told the maximize state so its own caption buttons can match.
        if (m.Msg == WM_SIZE && bereit) Senden("fenster", new { max = WindowState == FormWindowState.Maximized });
    }
    struct Rechteck { public int l, o, r, u; }
}
