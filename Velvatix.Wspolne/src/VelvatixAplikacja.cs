using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Logi;

namespace Velvatix.Wspolne;

/// <summary>
/// Opis aplikacji korzystajacej z biblioteki Velvatix.Wspolne.
/// Obiekt tworzony przez aplikacje i przekazywany na poczatku Main przez <see cref="VelvatixKontekst.Zainicjuj"/>.
/// </summary>
/// <remarks>
/// Obiekt jest niezmienny - zmiany przez wyrazenie "with".
/// Pola nieoznaczone jako wymagane maja wartosci domyslne.
/// </remarks>
public sealed record VelvatixAplikacja
{
    /// <summary>Nazwa aplikacji.</summary>
    public required string Nazwa { get; init; }

    /// <summary>Wersja wydania polaczona kropkami.</summary>
    public required string Wersja { get; init; }

    /// <summary>Id produktu uzywany przy obsludze licencji.</summary>
    public required int IdProduktuLicencji { get; init; }

    /// <summary>Skladnik entropii <c>ProtectedData</c> zaszyfrowanych plikow konfiguracji.</summary>
    public required string EntropiaDpapi { get; init; }

    /// <summary>Nazwa bazy w polaczeniu SQL.</summary>
    public required string NazwaWSql { get; init; }

    /// <summary>Nazwa produktu uzywana przez diagnostyke.</summary>
    public required string NazwaProduktuDiagnostyki { get; init; }

    /// <summary>Katalog danych produktu.</summary>
    public required string KatalogDanych { get; init; }

    /// <summary>Nazwa zmiennej srodowiskowej wskazujacej katalog danych.</summary>
    public required string ZmiennaKataloguDanych { get; init; }

    /// <summary>Nazwa aplikacji na liscie aplikacji.</summary>
    public required string NazwaWListaAplikacji { get; init; }

    /// <summary>Wskazowka, gdzie wpisac haslo.</summary>
    public string GdzieWpisacHaslo { get; init; } = "w ustawieniach polaczenia";

    /// <summary>Pliki konfiguracji dolaczane do diagnostyki.</summary>
    public IReadOnlyList<string>? PlikiKonfiguracjiDoDiagnostyki { get; init; } = Array.Empty<string>();

    /// <summary>Dodatkowe kanaly logow dolaczane obok dziennika aplikacji.</summary>
    public IReadOnlyList<KanalLogu> DodatkoweKanalyLogow { get; init; } = Array.Empty<KanalLogu>();

    /// <summary>Dziennik aplikacji.</summary>
    public required IDziennikAplikacji Dziennik { get; init; }

    /// <summary>Dostarcza glowne polaczenie do SQL.</summary>
    public required Func<PolaczenieMssql?> Polaczenie { get; init; }

    /// <summary>Opcjonalnie - NIP podmiotu dla danego polaczenia.</summary>
    public Func<PolaczenieMssql, string?>? NipPodmiotu { get; init; }

    /// <summary>Liczba dni okresu demonstracyjnego.</summary>
    public int DniDemo { get; init; } = 14;

    /// <summary>Adres strony z nowa wersja.</summary>
    public string AdresPobraniaNowejWersji { get; init; } = "";

    /// <summary>Wersja zestawu w postaci trzech skladnikow (np. 1.2.3); bez wersji "0.0.0".</summary>
    public static string WersjaZ(System.Reflection.Assembly zestaw)
        => zestaw.GetName().Version?.ToString(3) ?? "0.0.0";
}
