namespace BriveTia;

record Farben(Color Hg, Color Fl, Color Tx, Color Tx2, Color Akzent, Color AkzentText, Color Linie, bool Dunkel);
