using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Licencja;

/// <summary>Kontrola licencji uruchamiana przy starcie programu: odczytuje klucz z ustawień aplikacji, pyta serwer, zapamiętuje wynik.</summary>
public static class KontrolaLicencji
{
    /// <summary>Wersja aplikacji.</summary>
    public static string Wersja => VelvatixKontekst.Aplikacja.Wersja;

    private static WynikLicencji? _ostatni;
    private static DateTime _kiedy;
    private static readonly object Blokada = new();

    /// <summary>Ostatnio ustalony wynik (bez nowego zapytania o serwer).</summary>
    public static WynikLicencji? Ostatni => _ostatni;

    /// <summary>Sprawdza licencję – odpytuje serwer tylko, gdy wynik nieaktualny (starszy niż 2 minuty) lub wymuszony.</summary>
    public static WynikLicencji Sprawdz(bool wymus = false)
    {
        lock (Blokada)
        {
            // The cached result is reused for two minutes. ZapiszKlucz clears it, so a newly saved
            // key is always sent to the server.
            if (!wymus && _ostatni is not null && DateTime.Now - _kiedy < TimeSpan.FromMinutes(2))
                return _ostatni;

            VelvatixAplikacja aplikacja = VelvatixKontekst.Aplikacja;
            string klucz;
            try
            {
                klucz = UstawieniaLicencji.Wczytaj().Klucz;
            }
            catch (Exception ex)
            {
                aplikacja.Dziennik.Blad($"Licencja: nie mozna odczytac klucza ({ex.GetType().Name}).");
                // When reading fails, the check goes on as if no key were stored.
                klucz = "";
            }

            // NipPodmiotu, and with it Polaczenie(), is called only when a key exists and the
            // application provides that delegate.
            string? nip = klucz.Length == 0 || aplikacja.NipPodmiotu is null
                ? null
                : aplikacja.NipPodmiotu(aplikacja.Polaczenie());

            // This blocks on the async call while holding the lock, so concurrent callers wait for
            // one server answer instead of each sending a query.
            WynikLicencji w = KlientLicencji.SprawdzAsync(klucz, Wersja, nip).GetAwaiter().GetResult();

            // Dziennik tylko przy zmianie stanu (żeby nie zaśmiecać logu).
            if (_ostatni is null || _ostatni.Stan != w.Stan)
                aplikacja.Dziennik.Info($"Licencja: {w.Stan}{(klucz.Length > 0 ? " (klucz " + KlientLicencji.Maska(klucz) + ")" : "")}{(w.WazneDo is { } d ? $", wazna do {d:yyyy-MM-dd}" : "")}");

            _ostatni = w;
            // The two-minute window counts from when the answer arrived, not from when the query
            // started.
            _kiedy = DateTime.Now;
            return w;
        }
    }

    /// <summary>Czy program może pracować przy podanym stanie licencji.</summary>
    /// <remarks>Gdy brak klucza i zakończył się okres demonstracyjny (<see cref="Demo.Zablokowane"/>) – program nie startuje.</remarks>
    public static bool MoznaPracowac(WynikLicencji w)
        => w.Ok || (w.Stan is StanLicencji.BrakKlucza && !Demo.Zablokowane);

    /// <summary>Treść odmowy startu: przy braku klucza po zakończeniu demonstracji – komunikat o jej zakończeniu zamiast ogólnego tekstu licencji.</summary>
    public static string KomunikatBlokady(WynikLicencji w)
        => w.Stan is StanLicencji.BrakKlucza && Demo.Zablokowane ? Demo.KomunikatBlokady : w.Komunikat;

    /// <summary>Krótki opis stanu licencji.</summary>
    public static string Opis(WynikLicencji w) => w.Stan switch
    {
        StanLicencji.Ok => w.Komunikat,
        StanLicencji.BrakKlucza => Demo.Opis,
        _ => w.Komunikat,
    };

    /// <summary>Zapisuje klucz (zaszyfrowany) i zapomina zapamiętany wynik – kolejne sprawdzenie idzie już z nowym kluczem.</summary>
    public static void ZapiszKlucz(string klucz)
    {
        new UstawieniaLicencji
        {
            // A blank key is stored as an empty string, not encrypted. Other keys are trimmed
            // before encryption.
            KluczZaszyfrowany = string.IsNullOrWhiteSpace(klucz) ? "" : Szyfrowanie.Zaszyfruj(klucz.Trim()),
        }.Zapisz();
        lock (Blokada)
            _ostatni = null;
    }
}
