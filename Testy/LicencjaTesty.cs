/*
 * Checks licence key storage, encrypted demo records and their date rules, instance hashes and key
 * masks, diagnostic package names and version comparison. Each test re-initialises the environment
 * first, and tests that store a key put back an empty one so the next test starts without a key.
 */
using Velvatix.Wspolne.Diagnostyka;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Licencja;

namespace Testy;

public class LicencjaTesty
{
    public LicencjaTesty() => Srodowisko.Zainicjuj();

    /// <summary>Port, na ktorym nic nie slucha - baza nieosiagalna.</summary>
    internal static PolaczenieMssql Nieosiagalne => new()
    {
        Serwer = "tcp:127.0.0.1,1", Baza = "Podmiot", Login = "sa", HasloZaszyfrowane = Szyfrowanie.Zaszyfruj("x"),
    };

    [Fact]
    public void PustyKlucz_BrakKlucza_ANieosiagalnaBazaBlokujePrace()
    {
        // A key of only spaces counts as no key at all.
        KontrolaLicencji.ZapiszKlucz("  ");
        var w = KontrolaLicencji.Sprawdz(wymus: true);
        Assert.Equal(StanLicencji.BrakKlucza, w.Stan);

        // Nothing listens on port 1, so the demo state stays unknown, and without a key that
        // unknown state alone blocks work.
        var demo = Demo.Odswiez(Nieosiagalne, wymus: true);
        Assert.False(demo.Znany);
        Assert.True(Demo.Zablokowane);
        Assert.False(KontrolaLicencji.MoznaPracowac(w));
        Assert.Equal(Demo.KomunikatBlokady, KontrolaLicencji.KomunikatBlokady(w));
        Assert.StartsWith("Nie mozna sprawdzic okresu demonstracyjnego", KontrolaLicencji.KomunikatBlokady(w));
    }

    [Fact]
    public void ZapiszKlucz_WczytajOdszyfrowujePrzezDpapi()
    {
        KontrolaLicencji.ZapiszKlucz(" ABCD-1234-EFGH-5678 ");
        var ustawienia = UstawieniaLicencji.Wczytaj();
        Assert.DoesNotContain("ABCD", ustawienia.KluczZaszyfrowany);
        Assert.Equal("ABCD-1234-EFGH-5678", ustawienia.Klucz);
        KontrolaLicencji.ZapiszKlucz("");
        Assert.Equal("", UstawieniaLicencji.Wczytaj().Klucz);
    }

    [Fact]
    public void Rekord_OdszyfrowanyTylkoDlaTejAplikacjiIBezZmian()
    {
        var r = new ListaAplikacji.Rekord(new DateTime(2026, 1, 2), new DateTime(2026, 3, 4));
        var dane = ListaAplikacji.Zaszyfruj("A", r);
        Assert.Equal(45, dane.Length);
        Assert.Equal(r, ListaAplikacji.Odszyfruj("A", dane));
        // Decryption is tied to the application name: another name, or one flipped bit in the
        // data, gives null rather than a wrong record.
        Assert.Null(ListaAplikacji.Odszyfruj("B", dane));
        dane[^1] ^= 1;
        Assert.Null(ListaAplikacji.Odszyfruj("A", dane));
    }

    [Fact]
    public void OcenaDemo_KoniecOkresuICofnietyZegar()
    {
        var pierwsze = new DateTime(2026, 1, 1);
        var (koniec, podejrzany, minal) = ListaAplikacji.OcenaDemo(pierwsze.AddDays(14), pierwsze, pierwsze, 14);
        Assert.Equal(pierwsze.AddDays(14), koniec);
        Assert.False(podejrzany || minal);
        // The end is first use plus 14 days; exactly at the end the demo is still on, one second
        // later it has passed.
        Assert.True(ListaAplikacji.OcenaDemo(pierwsze.AddDays(14).AddSeconds(1), pierwsze, pierwsze, 14).Minal);

        // Here the current time, day 3, lies before the third argument, day 5, so the clock counts
        // as set back and the demo is treated as ended.
        var cofniety = ListaAplikacji.OcenaDemo(pierwsze.AddDays(3), pierwsze, pierwsze.AddDays(5), 14);
        Assert.True(cofniety.PodejrzanyZegar);
        Assert.True(cofniety.Minal);
    }

    [Fact]
    public void InstancjaIMaska_ZaleznaOdMaszynyIProduktu_KrotkiKluczUkryty()
    {
        Assert.Equal(KlientLicencji.ObliczInstancje("guid", 1), KlientLicencji.ObliczInstancje("guid", 1));
        Assert.NotEqual(KlientLicencji.ObliczInstancje("guid", 1), KlientLicencji.ObliczInstancje("guid", 2));
        Assert.Matches("^[0-9a-f]{64}$", KlientLicencji.Instancja());
        // A 14-character key shows its first and last four characters; the 10-character key is
        // replaced by stars entirely.
        Assert.Equal("ABCD...5678", KlientLicencji.Maska("ABCD-1234-5678"));
        Assert.Equal("****", KlientLicencji.Maska("ABCD-12345"));
    }

    [Fact]
    public void PakietDiagnostyczny_NazwaWgKlucza_ABladSekcjiJakoLinia()
    {
        KontrolaLicencji.ZapiszKlucz("");
        Assert.Matches(@"^Diagnostyka_Testy_DEMO_\w+_\d{8}_\d{4}\.zip$", PakietDiagnostyczny.ProponowanaNazwa());
        KontrolaLicencji.ZapiszKlucz("KLUCZ-DO-NAZWY");
        Assert.Contains("_LIC_", PakietDiagnostyczny.ProponowanaNazwa());
        KontrolaLicencji.ZapiszKlucz("");

        // Bezpiecznie turns an exception from the section into one line with the section name and
        // exception type instead of letting it propagate.
        Assert.Equal("[sql] BLAD: IOException: brak\n", ZbieraczInformacji.Bezpiecznie("sql", () => throw new IOException("brak")));
    }

    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("v2-alf", "1.9.9", true)]
    [InlineData("1.2", "1.2.0.0", false)]
    [InlineData("abc", "1.0", false)]
    public void CzyNowsza_PorownujeLiczbowo(string wSklepie, string zainstalowana, bool nowsza) =>
        Assert.Equal(nowsza, NowaWersja.CzyNowsza(wSklepie, zainstalowana));
}
