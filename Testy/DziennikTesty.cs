/*
 * Exercises the logging layer through real files. It covers a session log with a start line,
 * parameters and one end line carrying warning and error counts, and indented continuation lines.
 * It also covers age-based cleanup that spares the configuration-change channel, and a daily log
 * that writes a file line and raises a static event. xUnit builds a new instance per test, so the
 * constructor initialises the environment before each one.
 */
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Logi;

namespace Testy;

public class DziennikTesty
{
    public DziennikTesty() => Srodowisko.Zainicjuj();

    [Fact]
    public void Sesja_ZapisujeStartParametryIKoniecZLicznikami()
    {
        string plik;
        using (var sesja = Dziennik.RozpocznijSesje(KanalLogu.Aplikacja, "import"))
        {
            plik = sesja.Sciezka;
            sesja.ZapiszParametry(new { Plik = "faktury.xml" });
            sesja.Ostrzezenie("uwaga");
            sesja.Blad("blad");
            // Disposing inside the using block means Dispose runs twice; the single KONIEC line
            // asserted below requires the second call to write nothing.
            sesja.Dispose();
        }
        var tekst = File.ReadAllText(plik);
        Assert.StartsWith(Path.Combine(SciezkiDanych.KatalogLogow, "aplikacja"), plik);
        Assert.Contains("[INFO ] START: import", tekst);
        Assert.Contains("wersja programu: 1.2.3", tekst);
        Assert.Contains("\"Plik\": \"faktury.xml\"", tekst);
        Assert.Contains("[BLAD ] KONIEC: ostrzezen 1, bledow 1", tekst);
        Assert.Single(tekst.Split('\n'), l => l.Contains("KONIEC"));
    }

    [Fact]
    public void FormatujLinie_WciecieKolejnychLiniiPodTekstem()
    {
        var linie = Dziennik.FormatujLinie(PoziomLogu.Ostrzezenie, "pierwsza\r\ndruga").Split(Environment.NewLine);
        Assert.EndsWith(" [OSTRZ] pierwsza", linie[0]);
        // 32 spaces is the width of the prefix in front of the text, so the continuation line
        // starts in the same column as the first line's text, which the next assertion checks.
        Assert.Equal(new string(' ', 32) + "druga", linie[1]);
        Assert.Equal(linie[0].IndexOf("pierwsza"), linie[1].IndexOf("druga"));
    }

    [Fact]
    public void UsunStare_OszczedzaKanalyNieCzyscic()
    {
        new DziennikKanalowy().Info("stary");
        Dziennik.Wpis(KanalLogu.ZmianyKonfiguracji, PoziomLogu.Info, "zmiana");
        var stare = DateTime.Now.AddDays(-40);
        var aplikacja = Directory.GetFiles(Dziennik.Katalog(KanalLogu.Aplikacja), "*.log");
        var zmiany = Directory.GetFiles(Dziennik.Katalog(KanalLogu.ZmianyKonfiguracji), "*.log");
        foreach (var f in aplikacja.Concat(zmiany))
            File.SetLastWriteTime(f, stare);

        // The return value counts only deleted files, here those of the Aplikacja channel; the
        // configuration-change files stay although they were aged forty days, past the 30-day
        // limit, just the same.
        Assert.Equal(aplikacja.Length, Dziennik.UsunStare(30));
        Assert.Empty(Directory.GetFiles(Dziennik.Katalog(KanalLogu.Aplikacja), "*.log"));
        Assert.Equal(zmiany, Directory.GetFiles(Dziennik.Katalog(KanalLogu.ZmianyKonfiguracji), "*.log"));
    }

    [Fact]
    public void DziennikDzienny_PiszeDoPlikuDniaIZglaszaWpisano()
    {
        var wpisy = new List<string>();
        Action<string> obsluga = wpisy.Add;
        DziennikDzienny.Wpisano += obsluga;
        try { new DziennikDzienny().Ostrzezenie("test dziennika"); }
        finally { DziennikDzienny.Wpisano -= obsluga; }

        var linia = Assert.Single(wpisy);
        Assert.EndsWith(" OSTRZ  test dziennika", linia);
        var plik = Path.Combine(SciezkiDanych.KatalogLogow, $"{DateTime.Now:yyyy-MM-dd}.log");
        Assert.Contains(linia, File.ReadAllLines(plik));
    }
}
