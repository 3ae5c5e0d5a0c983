/*
 * Shows the startup order for an application of the family. It registers the application in the
 * shared context, logs the start, optionally stores a licence key and refreshes the demo state
 * when a connection file exists. It then exits with code 1 if the licence check blocks work;
 * otherwise it logs the licence description and can build a diagnostic zip in the data folder.
 */
using Velvatix.Wspolne;
using Velvatix.Wspolne.Diagnostyka;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Licencja;
using Velvatix.Wspolne.Logi;

// Przyklad aplikacji rodziny: poczatek Main - kontekst, dziennik, okres demonstracyjny i licencja.
// Argumenty: [klucz licencji] - zapisuje klucz; /diagnostyka - tworzy pakiet diagnostyczny.
VelvatixKontekst.Zainicjuj(new VelvatixAplikacja
{
    Nazwa = "Przyklad",
    Wersja = VelvatixAplikacja.WersjaZ(typeof(Program).Assembly),
    IdProduktuLicencji = 100,
    EntropiaDpapi = "Velvatix.Przyklad",
    NazwaWSql = "Velvatix Przyklad",
    NazwaProduktuDiagnostyki = "Velvatix Przyklad",
    KatalogDanych = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velvatix", "Przyklad"),
    ZmiennaKataloguDanych = "VELVATIX_PRZYKLAD_DANE",
    NazwaWListaAplikacji = "Przyklad",
    Dziennik = new DziennikDzienny(),
    Polaczenie = () => File.Exists(SciezkiDanych.PlikPolaczenia) ? PlikJson.Wczytaj<PolaczenieMssql>(SciezkiDanych.PlikPolaczenia) : null,
});

var aplikacja = VelvatixKontekst.Aplikacja;
aplikacja.Dziennik.Info($"Start programu {aplikacja.Nazwa} {aplikacja.Wersja}, dane: {SciezkiDanych.KatalogDanych}");

// The first argument not starting with '/' is taken as the key, so switches may come before or
// after it.
var klucz = args.FirstOrDefault(a => !a.StartsWith('/'));
if (klucz != null)
    KontrolaLicencji.ZapiszKlucz(klucz);

// Demo state is refreshed before the licence check, whose blocking message can come from it.
if (aplikacja.Polaczenie() is { } polaczenie)
    Demo.Odswiez(polaczenie);
var licencja = KontrolaLicencji.Sprawdz();
if (!KontrolaLicencji.MoznaPracowac(licencja))
{
    aplikacja.Dziennik.Blad(KontrolaLicencji.KomunikatBlokady(licencja));
    return 1;
}
aplikacja.Dziennik.Info(KontrolaLicencji.Opis(licencja));

if (args.Contains("/diagnostyka"))
{
    var zip = Path.Combine(SciezkiDanych.KatalogDanych, PakietDiagnostyczny.ProponowanaNazwa());
    PakietDiagnostyczny.Utworz(zip, aplikacja.Dziennik.Info);
}
return 0;
