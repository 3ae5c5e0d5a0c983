/*
 * Runs the licence check, deactivation and update query against a server that refuses, and checks
 * how each refusal shows up to the program and in the daily log.
 */
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Licencja;

namespace Testy;

/// <summary>Kontrola licencji przeciw stand-inowi serwera licencji (licencje.example -> 127.0.0.1), ktory zawsze odmawia.</summary>
public class SerwerLicencjiTesty
{
    public SerwerLicencjiTesty() => Srodowisko.Zainicjuj();

    [Fact]
    public void ZapisanyKlucz_OdrzuconyBlokujePraceIZapamietanyPrzezDwieMinuty()
    {
        // A fresh GUID makes the key unique, so the server cannot know it and the log line found
        // below belongs to this run.
        var klucz = "TEST-" + Guid.NewGuid().ToString("N");
        KontrolaLicencji.ZapiszKlucz(klucz);

        var w = KontrolaLicencji.Sprawdz();
        Assert.Equal(StanLicencji.KluczNieznany, w.Stan);
        Assert.False(KontrolaLicencji.MoznaPracowac(w));
        Assert.Equal(w.Komunikat, KontrolaLicencji.KomunikatBlokady(w));
        // Without wymus the second check returns the cached result object instead of asking again.
        Assert.Same(w, KontrolaLicencji.Sprawdz());

        var log = File.ReadAllLines(Path.Combine(SciezkiDanych.KatalogLogow, $"{DateTime.Now:yyyy-MM-dd}.log"));
        var linia = Assert.Single(log, l => l.Contains(KlientLicencji.Maska(klucz)));
        Assert.EndsWith("Licencja: KluczNieznany (klucz " + KlientLicencji.Maska(klucz) + ")", linia);
        // The full key must never reach the log, only its mask.
        Assert.DoesNotContain(log, l => l.Contains(klucz));
        KontrolaLicencji.ZapiszKlucz("");
    }

    [Fact]
    public async Task Dezaktywacja_IWersjaWSklepie_Odmowa()
    {
        var (ok, komunikat) = await KlientLicencji.DezaktywujAsync("TEST-KLUCZ-DEZAKTYWACJI", "1.2.3");
        Assert.False(ok);
        Assert.Equal("Serwer licencji nie zwolnil stanowiska (moze nie bylo aktywne).", komunikat);

        // A refused update query leaves no version and no description.
        Assert.Null(await NowaWersja.SprawdzAsync());
        Assert.Null(NowaWersja.Ostatnia);
        Assert.Null(NowaWersja.Opis);
    }
}
