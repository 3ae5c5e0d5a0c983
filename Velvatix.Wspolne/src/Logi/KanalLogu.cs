namespace Velvatix.Wspolne.Logi;

/// <summary>
/// Kanal logow (katalog pod katalogiem logow): identyfikator stabilny w czasie.
/// <see cref="NieCzyscic"/> - kanal pomijany przy usuwaniu starych logow.
/// </summary>
public sealed record KanalLogu(string Nazwa, bool NieCzyscic = false)
{
    /// <summary>Logowanie wewnetrzne narzedzi bez wlasnego kanalu.</summary>
    public static readonly KanalLogu Aplikacja = new("aplikacja");

    /// <summary>Zmiany w plikach konfiguracji - nigdy nie kasowane.</summary>
    public static readonly KanalLogu ZmianyKonfiguracji = new("zmiany_konfiguracji", NieCzyscic: true);
}
