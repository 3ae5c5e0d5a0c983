/*
 * Drives the demo period, the nexo library copy and the SQL diagnostics against the server given
 * by Srodowisko.SerwerSql. ZapiszRekord overwrites the demo row directly with chosen bytes, so the
 * tests can plant an expired or damaged record and see how Demo.Odswiez reads it back.
 */
using Microsoft.Data.SqlClient;
using Velvatix.Wspolne.Diagnostyka;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Licencja;
using Velvatix.Wspolne.Sfera;

namespace Testy;

/// <summary>Okres demonstracyjny, biblioteki nexo i diagnostyka SQL przeciw stand-inowi serwera SQL.</summary>
public class SerwerSqlTesty
{
    public SerwerSqlTesty() => Srodowisko.Zainicjuj();

    /// <summary>Rekord zapisany tak, jak zapisuje go ListaAplikacji.</summary>
    private static void ZapiszRekord(PolaczenieMssql polaczenie, byte[] dane)
    {
        using var cn = new SqlConnection(polaczenie.ZbudujParametry().ConnectionString);
        cn.Open();
        using var cmd = cn.CreateCommand();
        // An UPDATE, not an insert: the row must already exist from an earlier Demo.Odswiez, and
        // exactly one row must change.
        cmd.CommandText = "UPDATE dbo.VELVATIX_ListaAplikacji SET Wersja = @w, Dane = @d, Zmieniono = SYSUTCDATETIME() WHERE Aplikacja = @a";
        cmd.Parameters.AddWithValue("@a", Demo.NazwaAplikacji);
        cmd.Parameters.AddWithValue("@w", KontrolaLicencji.Wersja);
        cmd.Parameters.Add("@d", System.Data.SqlDbType.VarBinary, 512).Value = dane;
        Assert.Equal(1, cmd.ExecuteNonQuery());
    }

    [Fact]
    public void PierwszeUruchomienie_ZakladaRekordIPozwalaPracowac()
    {
        var polaczenie = Srodowisko.SerwerSql();
        var stan = Demo.Odswiez(polaczenie, wymus: true);

        Assert.True(stan.Znany);
        Assert.True(Demo.Dozwolone);
        Assert.Equal(Demo.DniDemo, Demo.PozostaloDni);
        // Without wymus the state cached by the first call comes back as the same object.
        Assert.Same(stan, Demo.Odswiez(polaczenie));
        KontrolaLicencji.ZapiszKlucz("");
        Assert.True(KontrolaLicencji.MoznaPracowac(KontrolaLicencji.Sprawdz(wymus: true)));
    }

    [Fact]
    public void PrzeterminowanyLubUszkodzonyRekord_WygaslaIBlokujePrace()
    {
        var polaczenie = Srodowisko.SerwerSql();
        Demo.Odswiez(polaczenie, wymus: true);
        var teraz = DateTime.UtcNow;
        // First use DniDemo + 1 days ago and last use an hour ago: the clock has not moved back,
        // but the period ended a day ago, so the date alone makes it expire.
        ZapiszRekord(polaczenie, ListaAplikacji.Zaszyfruj(Demo.NazwaAplikacji, new(teraz.AddDays(-Demo.DniDemo - 1), teraz.AddHours(-1))));

        Assert.True(Demo.Odswiez(polaczenie, wymus: true).Wygasla);
        Assert.True(Demo.Wygasla);
        Assert.Equal(0, Demo.PozostaloDni);
        KontrolaLicencji.ZapiszKlucz("");
        var w = KontrolaLicencji.Sprawdz(wymus: true);
        Assert.False(KontrolaLicencji.MoznaPracowac(w));
        Assert.Equal(Demo.KomunikatWygasniecia, KontrolaLicencji.KomunikatBlokady(w));

        // 45 zero bytes have a real record's length but fail decryption; such a record is treated
        // as expired with no known end date.
        ZapiszRekord(polaczenie, new byte[45]);
        var uszkodzony = Demo.Odswiez(polaczenie, wymus: true);
        Assert.True(uszkodzony.Wygasla);
        Assert.Null(uszkodzony.Koniec);
    }

    [Fact]
    public void BibliotekiNexo_KopiaWersjiZBazyIZgodnoscZeZrodlem()
    {
        var polaczenie = Srodowisko.SerwerSql();
        Assert.Equal(("12.10.0.1138", (string?)null), BibliotekiNexo.WersjaBazy(polaczenie));

        var komunikaty = new List<string>();
        // The first call copies the libraries into a folder named after the database version,
        // marks the copy complete and reports its source; the second returns the same path and is
        // given no callback.
        var katalog = BibliotekiNexo.Przygotuj(polaczenie, komunikaty.Add);
        Assert.Equal(Path.Combine(BibliotekiNexo.KatalogKopii(polaczenie), "12.10.0.1138"), katalog);
        Assert.Equal("12.10.0.1138", BibliotekiNexo.WersjaKatalogu(katalog));
        Assert.True(File.Exists(Path.Combine(katalog, "_kopia_kompletna.txt")));
        Assert.Contains(komunikaty, k => k.Contains("kopiowanie z " + polaczenie.KatalogSdkNexo));
        Assert.Same(katalog, BibliotekiNexo.Przygotuj(polaczenie));
        Assert.Contains("Kopia zgodna z bibliotekami nexo", BibliotekiNexo.Diagnoza(polaczenie));

        // Appending changes the size, which the comparison with the source reports for that file
        // and the diagnosis flags.
        File.AppendAllText(Path.Combine(katalog, "InsERT.Moria.Sfera.dll"), "zmiana");
        Assert.Equal(new[] { "InsERT.Moria.Sfera.dll: inny rozmiar" }, BibliotekiNexo.PorownajKopie(katalog, polaczenie.KatalogSdkNexo));
        Assert.Contains("Kopia NIEZGODNA", BibliotekiNexo.Diagnoza(polaczenie));
    }

    [Fact]
    public void DiagnostykaSql_SerwerICzasy_ANiepelnePolaczenieBezLaczenia()
    {
        var polaczenie = Srodowisko.SerwerSql();
        var raport = ZbieraczInformacji.Sql(polaczenie);
        Assert.Contains($"Serwer: 127.0.0.1,14330; baza: {polaczenie.Baza}; logowanie: SQL sa", raport);
        Assert.Contains("Serwer na tym samym komputerze: tak", raport);
        Assert.Matches(@"SELECT 1 x10: min [\d.,]+ / srednio", raport);
        Assert.Contains("Wersja=Microsoft SQL Server", raport);
        // Line endings are made uniformly \r\n before searching, so the check holds whatever
        // endings the report uses.
        Assert.Contains("-- Instancja\r\n  BLAD: ", raport.Replace("\r\n", "\n").Replace("\n", "\r\n"));

        // No database name is set, so Sql reports a missing configuration instead of trying the
        // closed port.
        var niepelne = new PolaczenieMssql { Serwer = "tcp:127.0.0.1,1", Login = "sa" };
        Assert.EndsWith("Polaczenie z baza nie jest skonfigurowane.\r\n", ZbieraczInformacji.Sql(niepelne));
    }
}
