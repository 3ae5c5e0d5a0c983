using System;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Licencja;

/// <summary>
/// Wersja demonstracyjna aplikacji - okres okreslony na bazie centralnego rejestru (ListaAplikacji).
/// </summary>
public static class Demo
{
    public const string KomunikatWygasniecia = "Wersja demonstracyjna wygasla - skontaktuj sie z Firma Przykladowa (+48 000 000 000).";

    private static readonly object Blokada = new object();
    private static StanDemo? _stan;
    private static DateTime _kiedy;

    /// <summary>Nazwa aplikacji w rejestrze - z wlasciwosci programu.</summary>
    public static string NazwaAplikacji => VelvatixKontekst.Aplikacja.NazwaWListaAplikacji;

    /// <summary>Liczba dni okresu demonstracyjnego dla aplikacji (z wlasciwosci programu).</summary>
    public static int DniDemo => VelvatixKontekst.Aplikacja.DniDemo;

    /// <summary>Ostatni stan okresu demonstracyjnego (null = nie sprawdzono jeszcze).</summary>
    public static StanDemo? Stan => _stan;

    /// <summary>Okres demonstracyjny aktywny - mozna pracowac.</summary>
    public static bool Dozwolone => _stan?.Znany == true && !_stan!.Wygasla;

    /// <summary>Okres demonstracyjny wygasl - wymagana aktywacja.</summary>
    public static bool Wygasla => _stan?.Znany == true && _stan!.Wygasla;

    /// <summary>
    /// Czy praca jest zablokowana - stan sprawdzono, a okres demonstracyjny nie jest aktywny
    /// (wygasl lub nie mozna go bylo sprawdzic).
    /// </summary>
    public static bool Zablokowane => _stan is not null && !Dozwolone;

    /// <summary>
    /// Sprawdza okres demonstracyjny po polaczeniu bazy. Znany wynik jest pamietany przez 10 minut -
    /// w tym czasie ponowne wywolanie nie odpytuje bazy (wymus = true - ponowne sprawdzenie).
    /// </summary>
    /// <returns>Stan okresu demonstracyjnego.</returns>
    public static StanDemo Odswiez(PolaczenieMssql polaczenie, bool wymus = false)
    {
        // The lock stops concurrent callers from querying at once. The properties read _stan
        // without it.
        lock (Blokada)
        {
            // Only a known result is served from the cache. An unknown one queries the database
            // again on every call. Its age is measured in local time.
            if (!wymus && _stan is { Znany: true } && (DateTime.Now - _kiedy).TotalMinutes < 10)
            {
                return _stan;
            }

            _stan = ListaAplikacji.Sprawdz(polaczenie, NazwaAplikacji, KontrolaLicencji.Wersja, DniDemo);
            _kiedy = DateTime.Now;
            return _stan;
        }
    }

    /// <summary>Orientacyjnie - pozostala liczba dni okresu demonstracyjnego (ostatnie sprawdzenie).</summary>
    public static int PozostaloDni
    {
        get
        {
            var koniec = _stan?.Koniec;
            if (koniec is not DateTime k)
            {
                return DniDemo;
            }

            // Days round up and are clamped to 0..DniDemo: 2.1 days left gives 3, and a past end
            // gives 0. With no end date, the full period is reported.
            return Math.Clamp((int)Math.Ceiling((k - DateTime.UtcNow).TotalDays), 0, DniDemo);
        }
    }

    /// <summary>Tekst do wyswietlenia - np. w pasku stanu.</summary>
    public static string Opis
    {
        get
        {
            if (_stan is null)
            {
                return $"Wersja demonstracyjna - {DniDemo} dni od pierwszego uruchomienia programu.";
            }

            // An unknown status also makes Zablokowane true, so work is blocked, not allowed.
            if (!_stan.Znany)
            {
                return "Nie mozna sprawdzic okresu demonstracyjnego - sprawdz polaczenie z baza i uprawnienia konta SQL.";
            }

            return _stan.Wygasla
                ? "Wersja demonstracyjna wygasla. Skontaktuj sie z Firma Przykladowa: +48 000 000 000."
                : $"Wersja demonstracyjna - pozostalo dni: {PozostaloDni}.";
        }
    }

    /// <summary>
    /// Before any check (_stan null), this still returns the expiry message.
    /// </summary>
    public static string KomunikatBlokady => _stan is not null && !_stan.Znany
        ? "Nie mozna sprawdzic okresu demonstracyjnego (polaczenie z baza / uprawnienia SQL)."
        : KomunikatWygasniecia;
}
