namespace Velvatix.Wspolne.Konfiguracja;

/// <summary>
/// Katalogi i pliki aplikacji: katalog programu oraz katalog danych (logi, konfiguracja).
/// </summary>
public static class SciezkiDanych
{
    /// <summary>Katalog programu.</summary>
    public static string KatalogAplikacji => AppContext.BaseDirectory;

    /// <summary>
    /// Katalog danych: ze zmiennej srodowiskowej aplikacji, gdy ustawiona, w przeciwnym razie z opisu aplikacji.
    /// </summary>
    public static string KatalogDanych =>
        Environment.GetEnvironmentVariable(VelvatixKontekst.Aplikacja.ZmiennaKataloguDanych) is { Length: > 0 } katalog
            ? katalog
            : VelvatixKontekst.Aplikacja.KatalogDanych;

    public static string KatalogLogow => Path.Combine(KatalogDanych, "logi");

    public static string KatalogKonfiguracji => Path.Combine(KatalogDanych, "konfiguracja");

    /// <summary>Polaczenie z baza SQL (JSON).</summary>
    public static string PlikPolaczenia => Path.Combine(KatalogKonfiguracji, "polaczenie_mssql.json");
}
