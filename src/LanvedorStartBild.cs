namespace LanvedorGemeinsam;

// kleines randloses Startbild mit Fortschrittsbalken, bis die Seite steht
sealed class LanvedorStartBild : Form
{
    readonly int schritte;
    readonly Color akzent;
    int stand = 1;
    bool fertig;

    public LanvedorStartBild(Form besitzer, string titel, Icon symbol, Color hg, Color akzent, bool englisch, int schritte, bool oben)
    {
        this.schritte = schritte;
        this.akzent = akzent;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = oben;
        Size = new Size(380, 180);
        BackColor = hg;
        ForeColor = hg.GetBrightness() < 0.5 ? Color.White : Color.Black;
        Controls.Add(new PictureBox { Image = symbol.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(24, 36, 56, 56) });
        Controls.Add(new Label { Text = titel, Font = new Font("Segoe UI", 16f), AutoSize = true, Location = new Point(96, 38) });
        Controls.Add(new Label { Text = englisch ? "Starting …" : "Wird gestartet …", AutoSize = true, Location = new Point(98, 74) });
        besitzer.FormClosed += (_, _) => Fertig();
        if (oben) besitzer.Shown += (_, _) => BringToFront();   // auch ohne Fenstermanager über dem Hauptfenster
        Show();
        Refresh();
    }

    public void Schritt(int n) { stand = n; Invalidate(); }

    public void Fertig()
    {
        if (fertig) return;
        fertig = true;
        Close();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var balken = new SolidBrush(akzent);
        e.Graphics.FillRectangle(balken, 24, 140, (Width - 48) * Math.Min(stand, schritte) / schritte, 6);
    }
}
