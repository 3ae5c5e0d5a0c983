namespace Velvatix.Wspolne.Licencja;

/// <summary>Wynik sprawdzenia sklepu w sprawie nowszej wersji programu.</summary>
/// <remarks>Sprawdzenie jest wyłącznie informacyjne – nie wpływa na uruchomienie programu i nie blokuje pracy.</remarks>
public sealed record InformacjaOWersji(string WSklepie, string Zainstalowana, bool JestNowsza);

/// <summary>Sprawdzenie w sklepie, czy istnieje nowsza wersja programu (jednorazowe na uruchomienie, linia do dziennika przy okazji).</summary>
public static class NowaWersja
{
    static Task<InformacjaOWersji?>? _zadanie;          // jednorazowe zapytanie na uruchomienie programu

    /// <summary>Wynik sklepowy, gdy zdążył nadejść (null dopóki nie nadszedł).</summary>
    public static InformacjaOWersji? Ostatnia { get; private set; }

    /// <summary>Adres pobrania nowej wersji programu.</summary>
    public static string AdresPobrania => VelvatixKontekst.Aplikacja.AdresPobraniaNowejWersji;

    /// <summary>Linia oceny ostatniego wyniku, gdy jest nowsza wersja w sklepie (albo null).</summary>
    public static string? Opis
    {
        get
        {
            var w = Ostatnia;
            return w is null || !w.JestNowsza ? null : $"Dostepna jest nowa wersja programu: {w.WSklepie} (zainstalowana: {w.Zainstalowana}).";
        }
    }

    /// <summary>Zlecenie sprawdzenia wersji w sklepie (idempotentne – jedno zapytanie na cały proces).</summary>
    public static Task<InformacjaOWersji?> SprawdzAsync()
    {
        lock (Blokada)
            return _zadanie ??= PobierzAsync();
    }

    static async Task<InformacjaOWersji?> PobierzAsync()
    {
        VelvatixAplikacja aplikacja = VelvatixKontekst.Aplikacja;
        try
        {
            string? wSklepie = await KlientLicencji.WersjaWSklepieAsync(aplikacja.IdProduktuLicencji, aplikacja.Nazwa, aplikacja.Wersja).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(wSklepie))
                return null;                                // sklep nie podał wersji – bez wniosków

            var wynik = new InformacjaOWersji(wSklepie.Trim(), aplikacja.Wersja, CzyNowsza(wSklepie, aplikacja.Wersja));
            // Ostatnia is set only when the store gave a version. It stays null after an empty
            // answer or a caught error.
            Ostatnia = wynik;
            if (wynik.JestNowsza)
                aplikacja.Dziennik.Info($"W sklepie jest nowsza wersja programu: {wynik.WSklepie} (zainstalowana {wynik.Zainstalowana}).");
            return wynik;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or IOException or InvalidOperationException)
        {
            aplikacja.Dziennik.Info($"Nie sprawdzono wersji programu w sklepie: {ex.Message}");
            return null;                                    // informacyjne, bez wpływu na start programu
        }
    }

    /// <summary>Czy wersja ze sklepu jest nowsza od zainstalowanej – porównanie liczbowe składników wersji; nierozstrzygalne → <c>false</c>.</summary>
    internal static bool CzyNowsza(string wSklepie, string zainstalowana)
    {
        // tolerancyjne parsowanie – gdy któryś z napisów nie daje się ocenić, zasada milczenia
        return Odczytaj(wSklepie) is { } s && Odczytaj(zainstalowana) is { } z && s > z;
    }

    static Version? Odczytaj(string tekst)                  // „1.2”, „v0.20-alf”, "31.4.1" – liczby i ewentualne litery
    {
        string liczby = tekst.Trim().TrimStart('v', 'V');
        // System.Version akceptuje 2–4 składowe liczbowe (major.minor.build.revision); końcówka -alf, +cos, spacja odcina się na znaku rozdzielającym
        int ciag = liczby.IndexOfAny(['-', '+', ' ']);
        // A separator at position 0 leaves the text as it is, so parsing fails and the result is
        // null.
        if (ciag > 0)
            liczby = liczby[..ciag];
        // Version.TryParse needs at least two parts, so a bare number gets ".0" added.
        if (!liczby.Contains('.'))
            liczby += ".0";
        return Version.TryParse(liczby, out Version? v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))      // ujemne (brak tego składnika) → 0
            : null;                                           // brak liczb – nierozstrzygalne
    }

    static readonly object Blokada = new();
}
