namespace BriveTia;

// dunkles Kontextmenü für das Infobereichssymbol
sealed class LanvedorMenue : ToolStripProfessionalRenderer
{
    public LanvedorMenue() : base(new Farbtabelle()) { RoundedEdges = false; }

    sealed class Farbtabelle : ProfessionalColorTable
    {
        static readonly Color Hg = Color.FromArgb(12, 22, 36), Wahl = Color.FromArgb(27, 45, 71);
        public override Color ToolStripDropDownBackground => Hg;
        public override Color MenuBorder => Wahl;
        public override Color MenuItemBorder => Wahl;
        public override Color MenuItemSelected => Wahl;
        public override Color SeparatorDark => Wahl;
    }
}
