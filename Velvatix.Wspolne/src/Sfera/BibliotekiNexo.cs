using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using Microsoft.Data.SqlClient;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Sfera;

/// <summary>Biblioteki nexo w katalogu danych - poza katalogiem programu.</summary>
/// <remarks>
/// Wersja nexo jest w nazwie katalogu kopii, a poprzednie kopie zostaja po aktualizacji -
/// stad kopiowanie calego katalogu od nowa przy zmianie wersji. Wersje ukladamy nie jako tekst:
/// "12.9.0.594" i "12.10.0.1138" sortowalyby sie alfabetycznie na niekorzysc 12.10.
/// </remarks>
public static class BibliotekiNexo
{
    private static readonly object Blokada = new();

    private const string PlikZnacznika = "_kopia_kompletna.txt";

    private static string? _katalog;

    public static string? Katalog => _katalog;
    /// <summary>Wersja nexo bibliotek w uzyciu.</summary>
    public static string? Wersja { get; private set; }
    /// <summary>Katalog, z ktorego pochodzi kopia w uzyciu.</summary>
    public static string? Zrodlo { get; private set; }

    /// <summary>Wlacza rozwiazywanie bibliotek nexo znajdujacych sie poza programem.</summary>
    public static void Zarejestruj()
    {
        // Both handlers fire only after default probing has failed, so libraries found next to the
        // program take precedence over the copy.
        AssemblyLoadContext.Default.Resolving += Rozwiaz;
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += RozwiazNatywna;
    }

    /// <summary>Program (katalog aplikacji) wyglada na wydanie FULL - biblioteki obok siebie.</summary>
    public static bool ObokProgramu =>
        File.Exists(Path.Combine(SciezkiDanych.KatalogAplikacji, "InsERT.Moria.Sfera.dll"));

    private static Assembly? Rozwiaz(AssemblyLoadContext kontekst, AssemblyName nazwa)
    {
        if (nazwa.Name == null)
            return null;
        // resolvery sa wolane i dla bibliotek .NET (np. System.Private.CoreLib.resources)
        if (_katalog == null && !nazwa.Name.StartsWith("InsERT.", StringComparison.OrdinalIgnoreCase))
            return null;

        string? katalog;
        try
        {
            // After the first success Przygotuj returns the cached directory at once, so the
            // database query and file checks run only on the first unresolved load.
            katalog = Przygotuj(VelvatixKontekst.Aplikacja.Polaczenie());
        }
        catch (Exception ex)
        {
            VelvatixKontekst.Aplikacja.Dziennik.Blad($"Biblioteki nexo: nie mozna zaladowac {nazwa.Name}: {ex.Message}");
            // Wrapped as FileNotFoundException so the loader reports an ordinary failed load, with
            // the cause kept as the inner exception.
            throw new FileNotFoundException("Biblioteki nexo: " + ex.Message, nazwa.Name + ".dll", ex);
        }
        // Before the copy is ready only InsERT.* names get here; afterwards every unresolved name
        // is looked up in the copy, and a satellite with CultureName "pl" is looked for in
        // <copy>\pl\Name.dll.
        var sciezka = Path.Combine(string.IsNullOrEmpty(nazwa.CultureName)
                ? katalog
                : Path.Combine(katalog, nazwa.CultureName),
            nazwa.Name + ".dll");
        return File.Exists(sciezka) ? kontekst.LoadFromAssemblyPath(sciezka) : null;
    }

    /// <summary>
    /// Before Przygotuj has succeeded this returns nint.Zero and default probing decides. A name
    /// without the extension gets one: "abc" -&gt; "abc.dll".
    /// </summary>
    private static nint RozwiazNatywna(Assembly zestaw, string nazwa)
    {
        if (_katalog == null)
            return nint.Zero;
        var sciezka = Path.Combine(_katalog, nazwa.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? nazwa : nazwa + ".dll");
        return File.Exists(sciezka) && NativeLibrary.TryLoad(sciezka, out var uchwyt) ? uchwyt : nint.Zero;
    }

    /// <summary>
    /// Upewnia sie, ze katalog kopii jest zgodny z wersja z bazy (kopiuje, gdy nie); zwraca
    /// katalog z bibliotekami. Komunikaty ida do <paramref name="log"/>, a bez niego - do dziennika aplikacji.
    /// </summary>
    public static string Przygotuj(PolaczenieMssql c, Action<string>? log = null)
    {
        void loguj(string t)
        {
            if (log != null) log(t); else VelvatixKontekst.Aplikacja.Dziennik.Info(t);
        }

        lock (Blokada)
        {
            if (_katalog != null)
                return _katalog;

            if (ObokProgramu)
                throw new InvalidOperationException(
                    "Biblioteki InsERT leza obok programu, a mimo to nie zostaly znalezione - niepelne wydanie?");

            var (wersja, wdrozenie) = WersjaBazy(c);
            // One directory per version, named by the four-part string, e.g.
            // ...\biblioteki_nexo\12.10.0.1138.
            var katalogWersji = Path.Combine(KatalogKopii(c), wersja);
            // A version directory without the marker counts as absent, whatever files it holds.
            var jest = File.Exists(Path.Combine(katalogWersji, PlikZnacznika));

            if (jest)
            {
                // gotowa kopia jest porownywana ze zrodlem; przy roznicach - kopiowanie od nowa
                var zrodlo = ZnajdzZrodlo(c, wersja, wdrozenie);
                // With no source left for this version, the existing copy is used unchecked.
                var roznice = zrodlo == null ? new() : PorownajKopie(katalogWersji, zrodlo);
                if (roznice.Count > 0)
                {
                    loguj($"Biblioteki nexo {wersja}: kopia rozni sie od {zrodlo} ({string.Join("; ", roznice.Take(5))}) - kopiowanie od nowa");
                    try
                    {
                        // Skopiuj throws before touching the current copy or after putting it back,
                        // so the catch below can keep using the current copy.
                        Skopiuj(zrodlo!, katalogWersji, wersja);
                        jest = true;
                        Zrodlo = zrodlo;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        loguj($"Biblioteki nexo {wersja}: nie odswiezono kopii ({ex.Message}) - uzywam dotychczasowej");
                    }
                }
            }

            if (!jest)
            {
                var zrodlo = ZnajdzZrodlo(c, wersja, wdrozenie)
                    ?? throw new InvalidOperationException(KomunikatBrakuBibliotek(c, wersja));
                loguj($"Biblioteki nexo {wersja}: kopiowanie z {zrodlo} do {katalogWersji}");
                var sw = Stopwatch.StartNew();
                Skopiuj(zrodlo, katalogWersji, wersja);
                loguj($"Biblioteki nexo {wersja}: skopiowano w {sw.Elapsed.TotalSeconds:0} s");
                // Older versions are pruned only after a fresh copy, not after refreshing the same
                // version.
                UsunStareKopie(KatalogKopii(c), wersja, loguj);
                Zrodlo = zrodlo;
            }

            // kopia z poprzednich uruchomien programu - zrodlo zapisane w pliku znacznika
            Zrodlo ??= File.ReadAllLines(Path.Combine(katalogWersji, PlikZnacznika)).FirstOrDefault() ?? katalogWersji;

            // zaleznosci natywne bibliotek nexo sa w tym samym katalogu
            Environment.SetEnvironmentVariable("PATH", katalogWersji + ";" + Environment.GetEnvironmentVariable("PATH"));
            // Wersja and _katalog are set last, so a throw anywhere above leaves nothing cached
            // and the next resolve tries again.
            Wersja = wersja;
            // From here on Rozwiaz handles every assembly name, not only InsERT.*, and Przygotuj
            // never rereads the database version in this process.
            _katalog = katalogWersji;
            loguj($"Biblioteki nexo: wersja {wersja}, katalog {katalogWersji} (zrodlo: {Zrodlo})");
            return katalogWersji;
        }
    }

    /// <summary>Wersja nexo z bazy podmiotu (InsLauncher.InstalledProducts) i podpis wdrozenia.</summary>
    public static (string Wersja, string? Wdrozenie) WersjaBazy(PolaczenieMssql c)
    {
        // Checked before connecting so an empty configuration yields this message instead of an
        // SQL error.
        if (!c.JestUzupelnione)
            throw new InvalidOperationException("Brak konfiguracji polaczenia z baza nexo - nie mozna ustalic wersji bibliotek.");
        using var cn = new SqlConnection(c.ZbudujParametry().ConnectionString);
        cn.Open();
        using var cmd = new SqlCommand(
            "SELECT TOP 1 VersionMajor, VersionMinor, VersionBuild, VersionRevision, DeploymentName\n" +
            "FROM InsLauncher.InstalledProducts WHERE Name = 'Nexo'", cn);
        using var r = cmd.ExecuteReader();
        if (!r.Read())
            throw new InvalidOperationException(
                $"Baza {c.Baza} nie ma wpisu produktu Nexo w InsLauncher.InstalledProducts - to nie jest baza podmiotu nexo?");
        // Parts are joined as stored, e.g. 12, 10, 0, 1138 -> "12.10.0.1138". This string names
        // the copy directory and is compared as text with WersjaKatalogu. A NULL DeploymentName
        // means no deployment is tried first.
        return ($"{r.GetValue(0)}.{r.GetValue(1)}.{r.GetValue(2)}.{r.GetValue(3)}", r.IsDBNull(4) ? null : r.GetString(4));
    }

    /// <summary>Diagnostyka do okna polaczenia: wersja z bazy, kopia i zgodnosc z nia.</summary>
    public static string Diagnoza(PolaczenieMssql c)
    {
        // Only reports what Przygotuj would do; nothing is copied or loaded here.
        var (wersja, wdrozenie) = WersjaBazy(c);
        var katalogWersji = Path.Combine(KatalogKopii(c), wersja);
        var sb = new StringBuilder($"Wersja nexo w bazie {c.Baza}: {wersja} (wdrozenie {wdrozenie ?? "-"})\n");
        if (ObokProgramu)
            sb.Append($"UWAGA: biblioteki InsERT leza obok programu ({WersjaKatalogu(SciezkiDanych.KatalogAplikacji)}) - program uzyje ich zamiast kopii.\n");
        var zrodlo = ZnajdzZrodlo(c, wersja, wdrozenie);
        if (File.Exists(Path.Combine(katalogWersji, PlikZnacznika)))
        {
            sb.Append($"Kopia gotowa: {katalogWersji}\n");
            if (zrodlo == null)
                sb.Append("Bibliotek tej wersji nie ma juz w katalogu nexo - nie mozna sprawdzic zgodnosci kopii (program uzyje kopii).\n");
            else
            {
                var roznice = PorownajKopie(katalogWersji, zrodlo);
                sb.Append(roznice.Count == 0
                    ? "Kopia zgodna z bibliotekami nexo: " + zrodlo + "\n"
                    : $"Kopia NIEZGODNA z bibliotekami nexo ({zrodlo}): {string.Join("; ", roznice.Take(5))}\n"
                      + "  Program skopiuje biblioteki od nowa przy najblizszym imporcie.\n");
            }
        }
        else
        {
            var stara = PoprzedniaKopia(c, wersja);
            if (stara != null)
                sb.Append($"Zmiana wersji nexo: poprzednia kopia {stara}, baza ma wersje {wersja}.\n");
            sb.Append(zrodlo == null
                ? "BRAK bibliotek tej wersji. " + KomunikatBrakuBibliotek(c, wersja) + "\n"
                : $"Kopia zostanie zrobiona przy pierwszym uzyciu Sfery z: {zrodlo}\n  do: {katalogWersji}\n");
        }
        // The loaded version is fixed for the process, so a changed database version takes effect
        // only after a restart.
        if (_katalog != null && Wersja != wersja)
            sb.Append($"UWAGA: w tym uruchomieniu programu zaladowano juz wersje {Wersja} - uruchom program ponownie.\n");
        return sb.ToString();
    }

    /// <summary>Wyjasnienie braku bibliotek nexo.</summary>
    public static string KomunikatBrakuBibliotek(PolaczenieMssql c, string wersja) =>
        $"Nie znaleziono bibliotek nexo w wersji {wersja} (baza {c.Baza}). Po zmianie wersji nexo trzeba przed uruchomieniem " +
        $"importu jednorazowo uruchomic program nexo na tym komputerze i zalogowac sie do podmiotu {c.Baza} - nexo przygotuje "
        + "wtedy biblioteki nowej wersji. Mozna tez wskazac katalog SDK nexo w tej wersji (ustawienia zaawansowane polaczenia).";

    /// <summary>Poprzednia (inna niz biezaca) kopia - tylko diagnostyka.</summary>
    private static string? PoprzedniaKopia(PolaczenieMssql c, string biezaca) =>
        Podkatalogi(KatalogKopii(c))
            .Where(d => Path.GetFileName(d) != biezaca && File.Exists(Path.Combine(d, PlikZnacznika)))
            .Select(d => (Nazwa: Path.GetFileName(d), Wersja: Version.TryParse(Path.GetFileName(d), out var v) ? v : null))
            .Where(x => x.Wersja != null)
            .OrderByDescending(x => x.Wersja).Select(x => x.Nazwa).FirstOrDefault();

    /// <summary>
    /// Roznice miedzy kopia a zrodlem (brak pliku, inny rozmiar, inna data); pusta lista - kopia zgodna
    /// albo nie udalo sie sprawdzic.
    /// </summary>
    public static List<string> PorownajKopie(string kopia, string zrodlo)
    {
        // Only top-level files of the source count, as in Skopiuj; files present only in the copy,
        // such as the marker, are ignored.
        var roznice = new List<string>();
        try
        {
            foreach (var plik in Directory.GetFiles(zrodlo))
            {
                var nazwa = Path.GetFileName(plik);
                var cel = Path.Combine(kopia, nazwa);
                if (!File.Exists(cel))
                {
                    roznice.Add("brak " + nazwa);
                    continue;
                }
                var pi = new FileInfo(plik);
                var ci = new FileInfo(cel);
                // Write times may be stored with different precision; a difference of up to 2 s
                // counts as the same file.
                if (pi.Length != ci.Length)
                    roznice.Add(nazwa + ": inny rozmiar");
                else if (Math.Abs((pi.LastWriteTimeUtc - ci.LastWriteTimeUtc).TotalSeconds) > 2)
                    roznice.Add(nazwa + ": inna data");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // katalog znika w trakcie porownania - potraktuj jak "nie sprawdzono" (uzyj kopii)
            roznice.Clear();
        }
        // Empty also after a failed comparison, so callers cannot tell "same" from "not checked".
        return roznice;
    }

    /// <summary>
    /// A configured directory may contain environment variables, e.g. %ProgramData%\x; otherwise
    /// copies go under the data directory.
    /// </summary>
    public static string KatalogKopii(PolaczenieMssql c) =>
        !string.IsNullOrWhiteSpace(c.KatalogKopiiBibliotekNexo)
            ? Environment.ExpandEnvironmentVariables(c.KatalogKopiiBibliotekNexo.Trim())
            : Path.Combine(SciezkiDanych.KatalogDanych, "biblioteki_nexo");

    /// <summary>Katalog z bibliotekami nexo odpowiedniej wersji: wdrozenia nexo w profilach uzytkownikow, SDK z ustawien.</summary>
    private static string? ZnajdzZrodlo(PolaczenieMssql c, string wersja, string? wdrozenie)
    {
        // Order decides: the first candidate whose InsERT.Moria.Sfera.dll has exactly the database
        // version wins, so the deployment named in the database comes first, then this user's
        // other deployments, other profiles, then the SDK.
        var kandydaci = new List<string>();

        // wdrozenia nexo uzytkownika, ktory uruchomil program
        var lokalneDane = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var wdrozeniaNexo = Path.Combine(lokalneDane, "InsERT", "Deployments", "Nexo");
        if (wdrozenie != null)
            kandydaci.Add(Path.Combine(wdrozeniaNexo, wdrozenie, "Binaries"));
        kandydaci.AddRange(Podkatalogi(wdrozeniaNexo).Select(d => Path.Combine(d, "Binaries")));

        // wdrozenia nexo innych uzytkownikow tej stacji
        foreach (var profile in Podkatalogi(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(lokalneDane)))))
        {
            // Three levels up from the local application data folder, e.g.
            // C:\Users\x\AppData\Local -> C:\Users, is the profiles root. The current user's
            // profile is probed again here; Distinct drops the repeats.
            var nexo = Path.Combine(profile, "AppData", "Local", "InsERT", "Deployments", "Nexo");
            if (wdrozenie != null)
                kandydaci.Add(Path.Combine(nexo, wdrozenie, "Binaries"));
            kandydaci.AddRange(Podkatalogi(nexo).Select(d => Path.Combine(d, "Binaries")));
        }

        // SDK nexo (katalog wskazany w ustawieniach programu)
        if (!string.IsNullOrWhiteSpace(c.KatalogSdkNexo))
        {
            var sdk = Environment.ExpandEnvironmentVariables(c.KatalogSdkNexo.Trim());
            kandydaci.Add(sdk);
            kandydaci.Add(Path.Combine(sdk, "Bin"));
            // SDK subdirectories count only when their name ends with the version string.
            kandydaci.AddRange(Podkatalogi(sdk).Where(d => Path.GetFileName(d).EndsWith(wersja)).Select(d => Path.Combine(d, "Bin")));
        }

        // Compared case-insensitively as Windows paths are; the version file is read per candidate
        // only until one matches.
        return kandydaci.Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(d => WersjaKatalogu(d) == wersja);
    }

    /// <summary>
    /// A null, missing or unreadable directory yields nothing, so probing goes on past profiles
    /// this user cannot read.
    /// </summary>
    private static IEnumerable<string> Podkatalogi(string? katalog)
    {
        try
        {
            return katalog != null && Directory.Exists(katalog) ? Directory.GetDirectories(katalog) : Array.Empty<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Wersja assembly InsERT.Moria.Sfera.dll w katalogu (null, gdy brak lub nieczytelne).</summary>
    public static string? WersjaKatalogu(string katalog)
    {
        try
        {
            var plik = Path.Combine(katalog, "InsERT.Moria.Sfera.dll");
            if (!File.Exists(plik))
                return null;
            // Build metadata after '+' is cut off, e.g. "12.10.0.1138+abc" -> "12.10.0.1138", to
            // match the database string.
            return FileVersionInfo.GetVersionInfo(plik).ProductVersion?.Split('+')[0].Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Kopiuje do podkatalogu roboczego i dopiero przelacza nazwy - inny uruchomiony program
    /// nie zostaje bez bibliotek w polowie.
    /// </summary>
    private static void Skopiuj(string zrodlo, string cel, string wersja)
    {
        // The working directory sits next to the target, so the final Directory.Move stays on one
        // volume.
        var roboczy = cel + ".kopiowanie";
        // Leftovers of an interrupted copy are removed first.
        if (Directory.Exists(roboczy))
            Directory.Delete(roboczy, true);
        Directory.CreateDirectory(roboczy);
        foreach (var f in Directory.GetFiles(zrodlo))
            File.Copy(f, Path.Combine(roboczy, Path.GetFileName(f)), true);

        // Checked before the marker is written, so a copy of the wrong version never becomes
        // complete.
        if (WersjaKatalogu(roboczy) != wersja)
            throw new InvalidOperationException($"Kopia bibliotek w {roboczy} nie ma wersji {wersja} - zrodlo zmienilo sie w trakcie kopiowania?");
        // Marker lines: source, time, version; Przygotuj reads the first line back as Zrodlo.
        File.WriteAllLines(Path.Combine(roboczy, PlikZnacznika), new[] { zrodlo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), wersja });

        // przelaczenie: dotychczasowa kopia na bok, robocza na jej miejsce
        var stara = cel + ".stara";
        if (Directory.Exists(stara))
            Directory.Delete(stara, true);
        if (Directory.Exists(cel))
        {
            try
            {
                // If the current copy cannot be moved aside, e.g. files locked by a running
                // program, the working copy is dropped and the current one stays as it was.
                Directory.Move(cel, stara);
            }
            catch (IOException)
            {
                Directory.Delete(roboczy, true);
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                Directory.Delete(roboczy, true);
                throw;
            }
        }

        // Between the two moves the target name briefly does not exist. If the second move fails,
        // the current copy is put back in its place.
        try
        {
            Directory.Move(roboczy, cel);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (Directory.Exists(stara))
                Directory.Move(stara, cel);
            throw;
        }
        if (Directory.Exists(stara))
        {
            try { Directory.Delete(stara, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* zostanie usuniety przy nastepnym kopiowaniu */ }
        }
    }

    private static void UsunStareKopie(string katalog, string biezaca, Action<string> info)
    {
        // Keeps the two highest complete versions and always the current one; names that are not a
        // version, such as *.kopiowanie and *.stara, are left alone. E.g. 12.8, 12.9, 12.10 with
        // 12.10 current -> 12.8 removed.
        foreach (var d in Podkatalogi(katalog)
                     .Select(d => (Dir: d, Wersja: Version.TryParse(Path.GetFileName(d), out var v) ? v : null))
                     .Where(x => x.Wersja != null && File.Exists(Path.Combine(x.Dir, PlikZnacznika)))
                     .OrderByDescending(x => x.Wersja)
                     .ToList()
                     .Skip(2)
                     .Where(x => Path.GetFileName(x.Dir) != biezaca))
        {
            try
            {
                Directory.Delete(d.Dir, true);
                info("Biblioteki nexo: usunieto stara kopie " + d.Dir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                info("Biblioteki nexo: nie usunieto starej kopii " + d.Dir + ": " + ex.Message);
            }
        }
    }
}
