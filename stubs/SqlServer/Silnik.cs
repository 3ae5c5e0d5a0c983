// STAND-IN serwera SQL (patrz Program.cs): bazy i tabele w pamieci oraz instrukcje, ktore wysylaja wywolujacy:
// CREATE TABLE pod IF OBJECT_ID(...) IS NULL, SELECT/INSERT/UPDATE z warunkiem rownosci, SELECT wyrazen bez FROM
// (liczba, SYSUTCDATETIME(), @@VERSION). Inna instrukcja konczy sie bledem, ktory klient widzi jako SqlException.
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

internal enum Typ { Int, NVarChar, VarBinary, DateTime2 }

internal sealed record Kolumna(string Nazwa, Typ Typ, int Maks = 0, bool Tozsamosc = false, bool DomyslnieCzas = false);

internal sealed class Tabela(string nazwa, List<Kolumna> kolumny)
{
    public string Nazwa { get; } = nazwa;
    public List<Kolumna> Kolumny { get; } = kolumny;
    public List<List<string>> Unikalne { get; } = [];
    public List<object?[]> Wiersze { get; } = [];
    public int Tozsamosc { get; set; }

    public int Indeks(string kolumna) => Kolumny.FindIndex(k => k.Nazwa.Equals(kolumna, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Blad instrukcji z numerem SQL Server.</summary>
internal sealed class BladSql(int numer, string tresc) : Exception(tresc)
{
    public int Numer { get; } = numer;
}

internal sealed partial class Silnik
{
    private readonly Dictionary<string, Dictionary<string, Tabela>> _bazy = new(StringComparer.OrdinalIgnoreCase);
    private readonly string[] _produkty;

    /// <summary>Wiersze InsLauncher.InstalledProducts (naglowek i dane rozdzielone ';') - w kazdej bazie.</summary>
    public Silnik(string[] produkty) => _produkty = produkty;

    public Tokeny Wykonaj(string baza, string sql, Dictionary<string, object?> parametry, bool rpc)
    {
        var tekst = Spacje().Replace(sql, " ").Trim().TrimEnd(';').Trim();
        var wynik = new Tokeny();
        lock (_bazy)
        {
            try
            {
                var tabele = Baza(baza);
                if (Utworz().Match(tekst) is { Success: true } u)
                    return Koniec(wynik, UtworzTabele(tabele, u.Groups["t"].Value, u.Groups["def"].Value), rpc, licz: false);
                if (Wybierz().Match(tekst) is { Success: true } w)
                    return Koniec(Wybierz(wynik, Tabela(tabele, w.Groups["t"].Value), w, parametry, out var ile), ile, rpc);
                if (Wstaw().Match(tekst) is { Success: true } i)
                    return Koniec(wynik, WstawWiersz(Tabela(tabele, i.Groups["t"].Value), Lista(i.Groups["kol"].Value), Lista(i.Groups["w"].Value), parametry), rpc, polecenie: 0xC3);
                if (Zmien().Match(tekst) is { Success: true } z)
                    return Koniec(wynik, ZmienWiersze(Tabela(tabele, z.Groups["t"].Value), z, parametry), rpc, polecenie: 0xC5);
                if (Wyrazenia().Match(tekst) is { Success: true } e)
                    return Koniec(WybierzWyrazenia(wynik, Lista(e.Groups["w"].Value)), 1, rpc);
                // Only the statement shapes matched above are run. Any other T-SQL, which SQL
                // Server would parse and run, ends here with error 102.
                throw new BladSql(102, $"Stand-in SQL nie obsluguje instrukcji: {tekst}");
            }
            catch (BladSql ex)
            {
                return new Tokeny().Blad(ex.Numer, ex.Message).Done(0x0002, 0, rpc ? (byte)0xFE : (byte)0xFD);
            }
        }
    }

    /// <summary>Konczy wynik: DONE wsadu albo DONEINPROC, status powrotu i DONEPROC wywolania RPC.</summary>
    private static Tokeny Koniec(Tokeny t, int ile, bool rpc, bool licz = true, ushort polecenie = 0xC1)
    {
        var status = (ushort)(licz ? 0x0010 : 0);
        return rpc ? t.Done(status, ile, 0xFF, polecenie).StatusPowrotu(0).Done(0, 0, 0xFE) : t.Done(status, ile, 0xFD, polecenie);
    }

    private Dictionary<string, Tabela> Baza(string nazwa)
    {
        // A database name not seen before is created on first use, always holding the
        // InstalledProducts table, whereas SQL Server rejects a database that does not exist.
        if (_bazy.TryGetValue(nazwa, out var tabele))
            return tabele;
        tabele = new(StringComparer.OrdinalIgnoreCase);
        var naglowek = _produkty[0].Split(';');
        var produkty = new Tabela("InsLauncher.InstalledProducts",
            naglowek.Select(n => new Kolumna(n, n.StartsWith("Version") ? Typ.Int : Typ.NVarChar, 100)).ToList());
        foreach (var linia in _produkty.Skip(1).Where(l => l.Length > 0))
            produkty.Wiersze.Add(linia.Split(';').Select((w, i) => w.Length == 0 ? null : produkty.Kolumny[i].Typ == Typ.Int ? int.Parse(w) : (object)w).ToArray());
        tabele[produkty.Nazwa] = produkty;
        return _bazy[nazwa] = tabele;
    }

    private static Tabela Tabela(Dictionary<string, Tabela> tabele, string nazwa) =>
        tabele.TryGetValue(nazwa, out var t) ? t : throw new BladSql(208, $"Invalid object name '{nazwa}'.");

    private static List<string> Lista(string tekst) => tekst.Split(',').Select(s => s.Trim()).ToList();

    /// <summary>Definicja: kolumny (typ, IDENTITY, DEFAULT SYSUTCDATETIME(), UNIQUE / PRIMARY KEY) i ograniczenia CONSTRAINT.</summary>
    private static int UtworzTabele(Dictionary<string, Tabela> tabele, string nazwa, string definicja)
    {
        if (tabele.ContainsKey(nazwa))
            return 0;
        var czesci = new List<string>();
        var poziom = 0;
        var biezaca = new StringBuilder();
        foreach (var z in definicja)
        {
            poziom += z == '(' ? 1 : z == ')' ? -1 : 0;
            if (z == ',' && poziom == 0)
            {
                czesci.Add(biezaca.ToString().Trim());
                biezaca.Clear();
            }
            else
                biezaca.Append(z);
        }
        czesci.Add(biezaca.ToString().Trim());

        var tabela = new Tabela(nazwa, []);
        foreach (var c in czesci.Where(c => c.Length > 0))
        {
            if (Ograniczenie().Match(c) is { Success: true } o)
            {
                tabela.Unikalne.Add(Lista(o.Groups["k"].Value));
                continue;
            }
            var k = DefinicjaKolumny().Match(c);
            if (!k.Success)
                throw new BladSql(102, $"Incorrect syntax near '{c}'.");
            var typ = k.Groups["typ"].Value.ToUpperInvariant() switch
            {
                "INT" => Typ.Int,
                "NVARCHAR" => Typ.NVarChar,
                "VARBINARY" => Typ.VarBinary,
                "DATETIME2" => Typ.DateTime2,
                var inny => throw new BladSql(2715, $"Column, parameter, or variable: Cannot find data type {inny}."),
            };
            var reszta = k.Groups["reszta"].Value;
            // IDENTITY arguments, NOT NULL and any other clause in the rest of the definition are
            // ignored here. Identity values always start at 1 and step by 1, while SQL Server
            // honours the declared seed and increment.
            tabela.Kolumny.Add(new Kolumna(k.Groups["n"].Value, typ, int.TryParse(k.Groups["a"].Value, out var maks) ? maks : 0,
                reszta.Contains("IDENTITY", StringComparison.OrdinalIgnoreCase),
                reszta.Contains("DEFAULT SYSUTCDATETIME()", StringComparison.OrdinalIgnoreCase)));
            if (Regex.IsMatch(reszta, @"\b(PRIMARY KEY|UNIQUE)\b", RegexOptions.IgnoreCase))
                tabela.Unikalne.Add([k.Groups["n"].Value]);
        }
        tabele[nazwa] = tabela;
        return 0;
    }

    private static Tokeny Wybierz(Tokeny t, Tabela tabela, Match m, Dictionary<string, object?> parametry, out int ile)
    {
        var kolumny = Lista(m.Groups["kol"].Value).Select(n => Indeks(tabela, n)).ToList();
        var limit = m.Groups["top"].Success ? int.Parse(m.Groups["top"].Value) : int.MaxValue;
        var wiersze = Pasujace(tabela, m, parametry).Take(limit).ToList();
        var wybrane = kolumny.Select(i => tabela.Kolumny[i]).ToList();
        t.Kolumny(wybrane);
        foreach (var w in wiersze)
            t.Wiersz(wybrane, kolumny.Select(i => w[i]).ToArray());
        ile = wiersze.Count;
        return t;
    }

    private static int WstawWiersz(Tabela tabela, List<string> kolumny, List<string> wartosci, Dictionary<string, object?> parametry)
    {
        var wiersz = new object?[tabela.Kolumny.Count];
        for (var i = 0; i < tabela.Kolumny.Count; i++)
            wiersz[i] = tabela.Kolumny[i].Tozsamosc ? tabela.Tozsamosc + 1 : tabela.Kolumny[i].DomyslnieCzas ? DateTime.UtcNow : null;
        for (var i = 0; i < kolumny.Count; i++)
            wiersz[Indeks(tabela, kolumny[i])] = Wartosc(wartosci[i], parametry);
        foreach (var unikalne in tabela.Unikalne)
        {
            var indeksy = unikalne.Select(n => Indeks(tabela, n)).ToList();
            if (tabela.Wiersze.Any(w => indeksy.All(i => Rowne(w[i], wiersz[i]))))
                throw new BladSql(2627, $"Violation of UNIQUE KEY constraint. Cannot insert duplicate key in object '{tabela.Nazwa}'. " +
                    $"The duplicate key value is ({string.Join(", ", indeksy.Select(i => wiersz[i]))}).");
        }
        if (tabela.Kolumny.Any(k => k.Tozsamosc))
            tabela.Tozsamosc++;
        tabela.Wiersze.Add(wiersz);
        return 1;
    }

    private static int ZmienWiersze(Tabela tabela, Match m, Dictionary<string, object?> parametry)
    {
        var zmiany = Lista(m.Groups["set"].Value).Select(s => s.Split('=', 2)).Select(s => (Indeks(tabela, s[0].Trim()), s[1].Trim())).ToList();
        var wiersze = Pasujace(tabela, m, parametry).ToList();
        // UPDATE changes matching rows without checking UNIQUE or PRIMARY KEY constraints, which
        // SQL Server enforces on updates too.
        foreach (var w in wiersze)
            foreach (var (i, wyrazenie) in zmiany)
                w[i] = Wartosc(wyrazenie, parametry);
        return wiersze.Count;
    }

    /// <summary>Wiersze spelniajace warunek WHERE kolumna = @parametr albo kolumna = 'literal'.</summary>
    private static IEnumerable<object?[]> Pasujace(Tabela tabela, Match m, Dictionary<string, object?> parametry)
    {
        var warunek = Indeks(tabela, m.Groups["c"].Value);
        var wartosc = m.Groups["p"].Success ? Parametr(parametry, m.Groups["p"].Value) : Literal(tabela.Kolumny[warunek], m.Groups["lit"].Value);
        return tabela.Wiersze.Where(w => Rowne(w[warunek], wartosc));
    }

    private static Tokeny WybierzWyrazenia(Tokeny t, List<string> wyrazenia)
    {
        var kolumny = new List<Kolumna>();
        var wartosci = new List<object?>();
        foreach (var w in wyrazenia)
        {
            var m = Alias().Match(w);
            var (typ, wartosc) = m.Groups["w"].Value.ToUpperInvariant() switch
            {
                "SYSUTCDATETIME()" => (Typ.DateTime2, (object)DateTime.UtcNow),
                "@@VERSION" => (Typ.NVarChar, "Microsoft SQL Server (stand-in TDS)"),
                var liczba when int.TryParse(liczba, out var n) => (Typ.Int, n),
                var inne => throw new BladSql(102, $"Stand-in SQL nie obsluguje wyrazenia: {inne}"),
            };
            kolumny.Add(new Kolumna(m.Groups["a"].Value, typ, 4000));
            wartosci.Add(wartosc);
        }
        return t.Kolumny(kolumny).Wiersz(kolumny, wartosci.ToArray());
    }

    private static int Indeks(Tabela tabela, string kolumna) =>
        tabela.Indeks(kolumna) is var i and >= 0 ? i : throw new BladSql(207, $"Invalid column name '{kolumna}'.");

    /// <summary>
    /// Only parameters and SYSUTCDATETIME() are accepted as values. A literal in VALUES or SET
    /// gives error 102 here, unlike SQL Server.
    /// </summary>
    private static object? Wartosc(string wyrazenie, Dictionary<string, object?> parametry) =>
        wyrazenie.Equals("SYSUTCDATETIME()", StringComparison.OrdinalIgnoreCase) ? DateTime.UtcNow
        : wyrazenie.StartsWith('@') ? Parametr(parametry, wyrazenie[1..])
        : throw new BladSql(102, $"Stand-in SQL nie obsluguje wartosci: {wyrazenie}");

    private static object? Parametr(Dictionary<string, object?> parametry, string nazwa) =>
        parametry.TryGetValue("@" + nazwa, out var w) ? w : throw new BladSql(137, $"Must declare the scalar variable \"@{nazwa}\".");

    private static object? Literal(Kolumna kolumna, string tekst) => kolumna.Typ == Typ.Int ? int.Parse(tekst) : tekst;

    private static bool Rowne(object? a, object? b) => (a, b) switch
    {
        (string x, string y) => x.Equals(y, StringComparison.OrdinalIgnoreCase),
        (byte[] x, byte[] y) => x.AsSpan().SequenceEqual(y),
        _ => Equals(a, b),
    };

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spacje();

    [GeneratedRegex(@"^IF OBJECT_ID\(N'(?<t>[^']+)', N'U'\) IS NULL BEGIN CREATE TABLE \k<t> \((?<def>.*)\);? END$", RegexOptions.IgnoreCase)]
    private static partial Regex Utworz();

    [GeneratedRegex(@"^SELECT (TOP (?<top>\d+) )?(?<kol>[\w, ]+?) FROM (?<t>[\w.]+) WHERE (?<c>\w+) = (@(?<p>\w+)|'(?<lit>[^']*)')$", RegexOptions.IgnoreCase)]
    private static partial Regex Wybierz();

    [GeneratedRegex(@"^INSERT INTO (?<t>[\w.]+) \((?<kol>[^)]*)\) VALUES \((?<w>[^)]*)\)$", RegexOptions.IgnoreCase)]
    private static partial Regex Wstaw();

    [GeneratedRegex(@"^UPDATE (?<t>[\w.]+) SET (?<set>.+) WHERE (?<c>\w+) = @(?<p>\w+)$", RegexOptions.IgnoreCase)]
    private static partial Regex Zmien();

    [GeneratedRegex(@"^SELECT (?<w>(?!.*\bFROM\b)[^']+)$", RegexOptions.IgnoreCase)]
    private static partial Regex Wyrazenia();

    [GeneratedRegex(@"^(?<w>\S+)( AS (?<a>\w+))?$", RegexOptions.IgnoreCase)]
    private static partial Regex Alias();

    [GeneratedRegex(@"^CONSTRAINT \w+ (PRIMARY KEY|UNIQUE) \((?<k>[^)]+)\)$", RegexOptions.IgnoreCase)]
    private static partial Regex Ograniczenie();

    [GeneratedRegex(@"^(?<n>\w+) (?<typ>\w+)(\((?<a>[^)]*)\))?(?<reszta>.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex DefinicjaKolumny();
}
