/*
 * Collects diagnostic text and files into an in-memory list of named byte arrays, then writes them
 * all into a password-protected ZIP whose entries use 256-bit AES. The parameterless Utworz only
 * tries to load the saved SQL connection and passes it to the full overload. That overload starts
 * from the caller's extra files and appends the sections in a fixed order: identification,
 * computer, SQL server, full diagnostics, Windows events, configuration and logs. The numbered
 * prefixes in the entry names group the sections, even though the "04" entries are added before
 * "03". Identyfikacja builds the first text entry, and ProponowanaNazwa suggests a file name for
 * the archive.
 */
using System.Text;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;
using Velvatix.Wspolne.Konfiguracja;
using Velvatix.Wspolne.Licencja;

namespace Velvatix.Wspolne.Diagnostyka;

/// <summary>
/// Pakiet diagnostyczny do analizy bledow - wspolny dla calej rodziny aplikacji.
/// Automatycznie zbiera komplet danych: informacje o komputerze (OS, procesory,
/// pamiec, dyski, siec), o serwerze SQL (wersja, zasoby), dzienniki programu,
/// konfiguracje (bez hasel) i bledy z dziennika zdarzen Windows.
/// Dane pakowane do ZIP-a z haslem.
/// </summary>
public static class PakietDiagnostyczny
{
    /// <summary>Nazwa aplikacji (z kontekstu) - w nazwie pakietu i danych.</summary>
    public static string NazwaAplikacji => VelvatixKontekst.Aplikacja.Nazwa;

    /// <summary>Proponowana nazwa pakietu (z czytelnym trybem klucza i komputerem).</summary>
    public static string ProponowanaNazwa()
    {
        bool lic = false;
        // Any failure, including a missing encrypted key, leaves lic false, so the suggested name
        // says DEMO rather than failing.
        try { lic = UstawieniaLicencji.Wczytaj().KluczZaszyfrowany.Length > 0; } catch { }
        // Only letters and digits of the machine name are kept, so "PC-01_A" becomes "PC01A" and
        // the name stays valid as a file name.
        var komputer = new string(Environment.MachineName.Where(char.IsLetterOrDigit).ToArray());
        return $"Diagnostyka_{NazwaAplikacji}_{(lic ? "LIC" : "DEMO")}_{komputer}_{DateTime.Now:yyyyMMdd_HHmm}.zip";
    }

    public static void Utworz(string sciezkaZip, Action<string> postep = null)
    {
        PolaczenieMssql polaczenie = null;
        try
        {
            // An unreadable or missing connection file leaves polaczenie null; the SQL sections
            // then record that no connection is configured and the masked JSON is skipped.
            if (File.Exists(SciezkiDanych.PlikPolaczenia))
                polaczenie = PlikJson.Wczytaj<PolaczenieMssql>(SciezkiDanych.PlikPolaczenia);
        }
        catch { }
        Utworz(sciezkaZip, polaczenie, Array.Empty<(string, byte[])>(), postep);
    }

    public static void Utworz(string sciezkaZip, PolaczenieMssql polaczenie,
        IReadOnlyList<(string Nazwa, byte[] Dane)> dodatkowe, Action<string> postep = null)
    {
        // Copying into a new list leaves the caller's collection untouched, and the extra files
        // come first in the archive.
        var pliki = new List<(string Nazwa, byte[] Dane)>(dodatkowe);

        postep?.Invoke("Identyfikacja i stan programu...");
        DodajTekst("00_identyfikacja_i_aplikacja.txt", ZbieraczInformacji.Bezpiecznie("aplikacja", () => Identyfikacja(polaczenie)));

        postep?.Invoke("Informacje o komputerze...");
        DodajTekst("01_komputer.txt", ZbieraczInformacji.Bezpiecznie("system", ZbieraczInformacji.System_));

        postep?.Invoke("Informacje o serwerze SQL...");
        DodajTekst("02_serwer_sql.txt", ZbieraczInformacji.Bezpiecznie("sql",
            () => polaczenie == null ? "Brak konfiguracji polaczenia." : ZbieraczInformacji.Sql(polaczenie)));

        postep?.Invoke("Pelna diagnostyka komputera i serwera SQL (moze potrwac do kilku minut)...");
        try
        {
            // The external tool runs only when there is a connection; otherwise only the log entry
            // is written, with the no-configuration text.
            var (md, log) = polaczenie != null
                ? NarzedzieDiagnostyczne.UruchomBezOkna(polaczenie, postep)
                : (null, "Brak konfiguracji polaczenia.");
            // md may be null even after a run, in which case no Markdown report entry is added.
            if (md != null)
                DodajTekst("04_pelna_diagnostyka_komputera_i_sql.md", md);
            DodajTekst("04_narzedzie_diagnostyczne_log.txt", string.IsNullOrWhiteSpace(log) ? "(brak komunikatow)" : log);
        }
        catch (Exception ex)
        {
            // Only the exception type and message are stored, and the remaining sections are still
            // collected.
            DodajTekst("04_narzedzie_diagnostyczne_BLAD.txt", ex.GetType().Name + ": " + ex.Message);
        }

        postep?.Invoke("Bledy w dzienniku zdarzen Windows...");
        DodajTekst("03_zdarzenia_windows.txt", ZbieraczInformacji.Bezpiecznie("zdarzenia", () => ZbieraczInformacji.ZdarzeniaWindows(NazwaAplikacji)));

        postep?.Invoke("Konfiguracja (bez hasel)...");
        if (polaczenie != null)
        {
            // A JSON round-trip produces a separate object, so masking the passwords below does
            // not change the caller's polaczenie.
            var bezHasel = JsonSerializer.Deserialize<PolaczenieMssql>(JsonSerializer.Serialize(polaczenie, PlikJson.Opcje), PlikJson.Opcje);
            // Empty values stay empty and set ones become "***", so a reader can still tell
            // whether a password was configured.
            bezHasel.HasloZaszyfrowane = string.IsNullOrEmpty(bezHasel.HasloZaszyfrowane) ? "" : "***";
            bezHasel.HasloOperatoraNexoZaszyfrowane = string.IsNullOrEmpty(bezHasel.HasloOperatoraNexoZaszyfrowane) ? "" : "***";
            DodajTekst("konfiguracja/polaczenie_mssql_bez_hasel.json", JsonSerializer.Serialize(bezHasel, PlikJson.Opcje));
        }
        // Listed configuration files are copied as raw bytes without masking, and files that don't
        // exist are skipped.
        foreach (var p in VelvatixKontekst.Aplikacja.PlikiKonfiguracjiDoDiagnostyki)
        {
            var sc = Path.Combine(SciezkiDanych.KatalogKonfiguracji, p);
            if (File.Exists(sc))
                pliki.Add(("konfiguracja/" + p, File.ReadAllBytes(sc)));
        }

        postep?.Invoke("Dzienniki programu...");
        if (Directory.Exists(SciezkiDanych.KatalogLogow))
        {
            // Subfolders are included, and sorting by path keeps the archive order repeatable.
            foreach (var plik in Directory.GetFiles(SciezkiDanych.KatalogLogow, "*.log", SearchOption.AllDirectories).OrderBy(x => x))
            {
                try
                {
                    // FileShare.ReadWrite allows reading log files that the running program still
                    // has open for writing.
                    using var fs = new FileStream(plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var ms = new MemoryStream();
                    fs.CopyTo(ms);
                    // Paths relative to the log folder, with forward slashes, keep the subfolder
                    // layout inside the ZIP, e.g. "logi/2024/app.log".
                    pliki.Add(("logi/" + Path.GetRelativePath(SciezkiDanych.KatalogLogow, plik).Replace('\\', '/'), ms.ToArray()));
                }
                catch (IOException ex)
                {
                    // Only IOException is turned into an error entry; any other exception ends the
                    // whole method.
                    DodajTekst("logi/BLAD_" + Path.GetFileName(plik) + ".txt", ex.Message);
                }
            }
        }

        // pakowanie + szyfrowanie AES
        postep?.Invoke("Pakowanie i szyfrowanie...");
        // GetFullPath makes a bare file name resolve to the current directory, so GetDirectoryName
        // does not return an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sciezkaZip)));
        using (var fs = File.Create(sciezkaZip))
        using (var zipWyj = new ZipOutputStream(fs))
        {
            // The password applies to the entries written after it; together with AESKeySize, each
            // entry is AES-encrypted.
            zipWyj.Password = SekretDiagnostyki.Haslo();
            zipWyj.SetLevel(6);
            foreach (var (nazwa, dane) in pliki)
            {
                var wpis = new ZipEntry(nazwa) { AESKeySize = 256, DateTime = DateTime.Now, Size = dane.Length };
                zipWyj.PutNextEntry(wpis);
                zipWyj.Write(dane, 0, dane.Length);
                zipWyj.CloseEntry();
            }
            zipWyj.IsStreamOwner = true;
        }
        // Size is truncated to whole kilobytes, so 2047 bytes shows as 1 KB; the count includes
        // the caller's extra files.
        VelvatixKontekst.Aplikacja.Dziennik.Info($"Pakiet diagnostyczny zapisany: {Path.GetFileName(sciezkaZip)} ({new FileInfo(sciezkaZip).Length / 1024} KB, plikow: {pliki.Count})");

        // Each text entry starts with the UTF-8 byte order mark, so editors recognise the encoding
        // of Polish text.
        void DodajTekst(string nazwa, string tekst) =>
            pliki.Add((nazwa, new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(tekst)).ToArray()));
    }

    /// <summary>
    /// Plik identyfikacji i stanu aplikacji - na poczatek pakietu. Pozwala od razu
    /// powiedziec, CO to za setup (NIP), czym on wystawia (biblioteki i wersja
    /// "wirtualna"), czy licencja/demo dzialaja prawidlowo, gdzie leza pliki.
    /// </summary>
    static string Identyfikacja(PolaczenieMssql polaczenie)
    {
        var sb = new StringBuilder("== IDENTYFIKACJA I STAN APLIKACJI ==\n");
        sb.AppendLine($"Aplikacja: {NazwaAplikacji}; wersja programu: {KontrolaLicencji.Wersja}; plik: {Environment.ProcessPath}");
        sb.AppendLine($"Data pakietu: {DateTime.Now:yyyy-MM-dd HH:mm:ss}; komputer: {Environment.MachineName}");
        sb.AppendLine($"Katalog programu: {SciezkiDanych.KatalogAplikacji}");
        sb.AppendLine($"Katalog danych: {SciezkiDanych.KatalogDanych}");

        // klucz licencji - JAWNIE w pakiecie, zeby sprawdzic, do jakiej firmy nalezy instalacja
        var klucz = "";
        // On failure the error type is noted and klucz stays empty, so the next line reports the
        // demo version.
        try { klucz = UstawieniaLicencji.Wczytaj().Klucz; } catch (Exception ex) { sb.AppendLine($"Odczyt klucza: BLAD {ex.GetType().Name}"); }
        sb.AppendLine(klucz.Length > 0
            ? "IDENTYFIKACJA KLIENTA - klucz licencji: " + klucz
            : "IDENTYFIKACJA KLIENTA - brak klucza: WERSJA DEMONSTRACYJNA");
        var wynik = KontrolaLicencji.Ostatni;
        // A null Ostatni means the licence has not been checked in this session.
        sb.AppendLine($"Ostatni wynik licencji: {(wynik == null ? "(jeszcze nie sprawdzano w tej sesji)" : $"{wynik.Stan}; {wynik.Komunikat}")}");
        sb.AppendLine($"Instancja aktywacji: {KlientLicencji.Instancja()}");

        // NipPodmiotu is an optional delegate; the pattern takes it only when it is set, and a
        // null result prints "(nie ustalono)".
        if (polaczenie != null && VelvatixKontekst.Aplikacja.NipPodmiotu is { } nipf)
            sb.AppendLine($"NIP podmiotu z bazy: {nipf(polaczenie) ?? "(nie ustalono)"}");
        sb.AppendLine($"Demo: {Demo.Opis}");

        if (polaczenie != null)
        {
            sb.AppendLine();
            try
            {
                // Only the first line of an error message is kept, so multi-line messages don't
                // flood the report.
                var (wersja, wdrozenie) = Sfera.BibliotekiNexo.WersjaBazy(polaczenie);
                sb.AppendLine($"Wersja nexo wg bazy: {wersja}; wdrozenie: {wdrozenie}");
            }
            catch (Exception ex) { sb.AppendLine($"Wersja nexo wg bazy: BLAD {ex.Message.Split('\n')[0]}"); }

            // This step has its own try, so a failure here does not hide the version line above.
            try { sb.AppendLine(Sfera.BibliotekiNexo.Diagnoza(polaczenie)); }
            catch (Exception ex) { sb.AppendLine($"Diagnoza bibliotek: BLAD {ex.Message.Split('\n')[0]}"); }
        }

        sb.AppendLine();
        sb.AppendLine("Zaladowane biblioteki InsERT:");
        // Only loaded assemblies whose name starts with the prefix, in any letter case, are
        // listed; an assembly with no name counts as no match.
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name?.StartsWith("InsERT", StringComparison.OrdinalIgnoreCase) ?? false))
            sb.AppendLine($"  {a.GetName().Name} {a.GetName().Version} ({a.Location})");

        return sb.ToString();
    }
}
