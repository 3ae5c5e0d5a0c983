/*
 * Appends one run's log lines to a file through Dziennik and counts warnings and errors. The
 * constructor writes a START line with context and program version. Dispose writes a KONIEC
 * summary with the counts and elapsed time, at error level if any error was logged.
 */
using System;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Logi;

public sealed class SesjaLogu : IDisposable
{
    private bool _zamknieta;

    public string Sciezka { get; }
    public int Ostrzezen { get; private set; }
    public int Bledow { get; private set; }
    /// <summary>
    /// Set by the field initializer before the constructor body runs, so the elapsed time includes
    /// writing the START line.
    /// </summary>
    private readonly DateTime _start = DateTime.Now;

    internal SesjaLogu(string sciezka, string opis)
    {
        Sciezka = sciezka;
        Info($"START: {opis}\n{Dziennik.Kontekst()} | wersja programu: {VelvatixKontekst.Aplikacja.Wersja}");
    }

    public void Info(string tekst) => Zapisz(PoziomLogu.Info, tekst);

    public void Ostrzezenie(string tekst)
    {
        Ostrzezen++;
        Zapisz(PoziomLogu.Ostrzezenie, tekst);
    }

    public void Blad(string tekst)
    {
        Bledow++;
        Zapisz(PoziomLogu.Blad, tekst);
    }

    /// <summary>Parametry przebiegu w czytelnej formie - z uwzglednieniem polimorfizmu.</summary>
    public void ZapiszParametry(object parametry) =>
        Info("Parametry przebiegu:\n" + System.Text.Json.JsonSerializer.Serialize(parametry, parametry.GetType(), PlikJson.Opcje));

    public void Dispose()
    {
        // A second Dispose writes nothing, so the summary appears only once.
        if (_zamknieta) return;
        _zamknieta = true;
        var czas = DateTime.Now - _start;
        Zapisz(Bledow > 0 ? PoziomLogu.Blad : PoziomLogu.Info,
            $"KONIEC: ostrzezen {Ostrzezen}, bledow {Bledow}, czas {czas:hh\\:mm\\:ss}");
    }

    /// <summary>
    /// Each line is formatted with its level, then appended to Sciezka.
    /// </summary>
    private void Zapisz(PoziomLogu poziom, string tekst) =>
        Dziennik.Dopisz(Sciezka, Dziennik.FormatujLinie(poziom, tekst));
}
