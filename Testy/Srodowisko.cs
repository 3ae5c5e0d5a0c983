using Velvatix.Wspolne;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Logi;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace Testy;

/// <summary>Jeden kontekst biblioteki na caly przebieg: katalog danych w katalogu tymczasowym.</summary>
internal static class Srodowisko
{
    internal static readonly string KatalogDanych = Path.Combine(Path.GetTempPath(), "VelvatixTesty_" + Guid.NewGuid().ToString("N"));

    /// <summary>Polaczenie, ktore zwraca opis aplikacji (testy podmieniaja je na stand-in SQL).</summary>
    internal static PolaczenieMssql Polaczenie = new();

    internal static readonly VelvatixAplikacja Aplikacja = new()
    {
        Nazwa = "Testy",
        Wersja = "1.2.3",
        IdProduktuLicencji = 1234,
        EntropiaDpapi = "entropia-testow",
        NazwaWSql = "Testy",
        NazwaProduktuDiagnostyki = "Testy",
        KatalogDanych = KatalogDanych,
        ZmiennaKataloguDanych = "VELVATIX_TESTY_KATALOG",
        NazwaWListaAplikacji = "Testy",
        DniDemo = 14,
        Dziennik = new DziennikDzienny(),
        Polaczenie = () => Polaczenie,
    };

    internal static void Zainicjuj() => VelvatixKontekst.Zainicjuj(Aplikacja);

    /// <summary>Polaczenie ze stand-inem serwera SQL (stubs/uruchom.sh), z nowa baza dla kazdego wywolania.</summary>
    internal static PolaczenieMssql SerwerSql() => new()
    {
        Serwer = "127.0.0.1,14330",
        Baza = "Podmiot_" + Guid.NewGuid().ToString("N")[..8],
        Login = "sa",
        HasloZaszyfrowane = Szyfrowanie.Zaszyfruj("haslo"),
        KatalogSdkNexo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "nexo-sdk")),
        KatalogKopiiBibliotekNexo = Path.Combine(KatalogDanych, "kopie_nexo"),
    };
}
