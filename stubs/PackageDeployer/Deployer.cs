// STAND-IN: zastepuje wdrazacz pakietow (PackageDeployer) programu glownego ZenleZa nexo, ktorego tu nie ma.
// QuickInstallerCore laduje go z zasobu i wola przez refleksje. "Serwer SQL" to katalog podany jako serwer:
// kazda baza to plik <nazwa>.baza (linia "Wersja=..." i linie "Pakiet=nazwa;wersja"), baza dystrybucyjna
// to plik dystrybucja.pakiety (linie "nazwa;wersja"). Plik pakietu to tekst: Nazwa=, Wersja=, Wymaga= (wiele),
// Scenariusz= (wiele).
using System.ComponentModel;

namespace PackageDeployer;

public sealed class Deployer : INotifyPropertyChanged
{
    private const string RozszerzenieBazy = ".baza";
    private const string PlikDystrybucji = "dystrybucja.pakiety";

    private readonly string _produkt;
    private string? _serwer;
    private string _status = "";

    /// <summary>Okno programu jest tylko wlascicielem okien wdrazacza - stand-in ich nie pokazuje.</summary>
    public Deployer(object window, string product) => _produkt = product;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Status
    {
        get => _status;
        private set
        {
            _status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }
    }

    /// <summary>Wersja pakietu ("ERROR", gdy pliku nie da sie odczytac) i scenariusze, dla ktorych tworzy sie skroty.</summary>
    public static Tuple<string, string[]> GetPackageInfo(string packageFile)
    {
        var pakiet = Pakiet.Wczytaj(packageFile);
        return pakiet is null ? Tuple.Create("ERROR", Array.Empty<string>()) : Tuple.Create(pakiet.Wersja, pakiet.Scenariusze.ToArray());
    }

    public void SetServerConnectionParameters(string server, bool windowsAuth, string user, string password)
    {
        _serwer = server.Trim();
        Status = Directory.Exists(_serwer)
            ? $"Polaczono z serwerem {_serwer} ({(windowsAuth ? "uwierzytelnianie Windows" : "uzytkownik " + user)}, produkt {_produkt})."
            : $"Nie mozna polaczyc sie z serwerem {_serwer}.";
    }

    /// <summary>Linia na baze: nazwa;ma pakiet w tej wersji;ma go w innej wersji;ta inna wersja;ma wymagane pakiety;wersja bazy.</summary>
    public IEnumerable<string> TryGetDatabaseInfos(string packageFile, bool uninstall)
    {
        var pakiet = Pakiet.Wczytaj(packageFile);
        if (pakiet is null || _serwer is null || !Directory.Exists(_serwer))
        {
            Status = "Nie mozna odczytac baz danych.";
            return Array.Empty<string>();
        }
        var linie = new List<string>();
        foreach (var plik in Directory.GetFiles(_serwer, "*" + RozszerzenieBazy).OrderBy(p => p))
        {
            var baza = Baza.Wczytaj(plik);
            baza.Pakiety.TryGetValue(pakiet.Nazwa, out var wersja);
            linie.Add(string.Join(";", Path.GetFileNameWithoutExtension(plik), wersja == pakiet.Wersja, wersja is not null && wersja != pakiet.Wersja,
                wersja ?? "", pakiet.Wymaga.All(baza.Pakiety.ContainsKey), baza.Wersja));
        }
        Status = $"Odczytano bazy danych: {linie.Count}.";
        return linie;
    }

    /// <summary>Wdraza pakiet w bazach; baza, ktorej nie ma albo brak jej wymaganego pakietu, jest odrzucana.</summary>
    public bool Deploy(string packageFile, IEnumerable<string> databases)
    {
        var pakiet = Otworz(packageFile);
        if (pakiet is null)
            return false;
        var ok = WKazdejBazie(databases, (nazwa, baza) =>
        {
            var brak = pakiet.Wymaga.Where(w => !baza.Pakiety.ContainsKey(w)).ToList();
            if (brak.Count > 0)
            {
                Status = $"Baza {nazwa} nie zawiera wymaganych pakietow: {string.Join(", ", brak)}.";
                return null;
            }
            Status = $"Wdrazanie pakietu {pakiet.Nazwa} {pakiet.Wersja} w bazie {nazwa}...";
            baza.Pakiety[pakiet.Nazwa] = pakiet.Wersja;
            return $"Pakiet {pakiet.Nazwa} wdrozony w bazie {nazwa}.";
        });
        if (ok)
        {
            var dystrybucja = Dystrybucja();
            dystrybucja[pakiet.Nazwa] = pakiet.Wersja;
            ZapiszDystrybucje(dystrybucja);
        }
        return ok;
    }

    public bool Undeploy(string packageFile, IEnumerable<string> databases, bool removeFromDistributionDatabase)
    {
        var pakiet = Otworz(packageFile);
        if (pakiet is null)
            return false;
        var ok = WKazdejBazie(databases, (nazwa, baza) =>
        {
            baza.Pakiety.Remove(pakiet.Nazwa);
            return $"Pakiet {pakiet.Nazwa} usuniety z bazy {nazwa}.";
        });
        if (ok && removeFromDistributionDatabase)
        {
            var dystrybucja = Dystrybucja();
            dystrybucja.Remove(pakiet.Nazwa);
            ZapiszDystrybucje(dystrybucja);
            Status = $"Pakiet {pakiet.Nazwa} usuniety z bazy dystrybucyjnej.";
        }
        return ok;
    }

    /// <summary>
    /// Zmienia kazda z baz i zapisuje ja, gdy zmiana zwrocila komunikat (ten idzie do Status po zapisie);
    /// false, gdy ktorejs bazy nie ma albo zmiana ja odrzucila (null).
    /// </summary>
    private bool WKazdejBazie(IEnumerable<string> databases, Func<string, Baza, string?> zmiana)
    {
        var ok = true;
        foreach (var nazwa in databases)
        {
            var plik = Path.Combine(_serwer!, nazwa + RozszerzenieBazy);
            if (!File.Exists(plik))
            {
                Status = $"Baza {nazwa} nie istnieje.";
                ok = false;
                continue;
            }
            var baza = Baza.Wczytaj(plik);
            if (zmiana(nazwa, baza) is not { } komunikat)
            {
                ok = false;
                continue;
            }
            baza.Zapisz(plik);
            Status = komunikat;
        }
        return ok;
    }

    private Pakiet? Otworz(string packageFile)
    {
        var pakiet = _serwer is null ? null : Pakiet.Wczytaj(packageFile);
        if (pakiet is null)
            Status = "Nie mozna odczytac pakietu albo nie ustawiono serwera.";
        return pakiet;
    }

    private Dictionary<string, string> Dystrybucja()
    {
        var plik = Path.Combine(_serwer!, PlikDystrybucji);
        return File.Exists(plik)
            ? File.ReadAllLines(plik).Select(l => l.Split(';')).Where(c => c.Length == 2).ToDictionary(c => c[0], c => c[1])
            : new();
    }

    private void ZapiszDystrybucje(Dictionary<string, string> pakiety) =>
        File.WriteAllLines(Path.Combine(_serwer!, PlikDystrybucji), pakiety.Select(p => $"{p.Key};{p.Value}"));

    private sealed record Pakiet(string Nazwa, string Wersja, List<string> Wymaga, List<string> Scenariusze)
    {
        internal static Pakiet? Wczytaj(string plik)
        {
            try
            {
                var linie = File.ReadAllLines(plik).Select(l => l.Split('=', 2)).Where(c => c.Length == 2)
                    .Select(c => (Klucz: c[0].Trim(), Wartosc: c[1].Trim())).ToList();
                List<string> Wartosci(string klucz) => linie.Where(l => l.Klucz == klucz).Select(l => l.Wartosc).ToList();
                var nazwa = Wartosci("Nazwa").FirstOrDefault();
                var wersja = Wartosci("Wersja").FirstOrDefault();
                return nazwa is null || wersja is null ? null : new(nazwa, wersja, Wartosci("Wymaga"), Wartosci("Scenariusz"));
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    private sealed record Baza(string Wersja, Dictionary<string, string> Pakiety)
    {
        internal static Baza Wczytaj(string plik)
        {
            var linie = File.ReadAllLines(plik);
            var wersja = linie.FirstOrDefault(l => l.StartsWith("Wersja="))?["Wersja=".Length..] ?? "1.0";
            var pakiety = linie.Where(l => l.StartsWith("Pakiet=")).Select(l => l["Pakiet=".Length..].Split(';'))
                .Where(c => c.Length == 2).ToDictionary(c => c[0], c => c[1]);
            return new(wersja, pakiety);
        }

        internal void Zapisz(string plik) =>
            File.WriteAllLines(plik, Pakiety.Select(p => $"Pakiet={p.Key};{p.Value}").Prepend("Wersja=" + Wersja));
    }
}
