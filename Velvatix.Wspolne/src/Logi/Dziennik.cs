/*
 * Writes logs into per-channel subdirectories of the log directory. One-line entries and
 * multi-line blocks are appended to a monthly file of the channel, while each tool session gets a
 * file of its own. Every append goes through Dopisz under one static lock, and Dopisz recreates
 * the directory first, so UtworzKatalogi does not have to run before writing. The channel set is
 * the two built-in channels plus extra ones from the application context, with duplicates removed
 * by record equality. UsunStare walks that set and skips channels marked NieCzyscic.
 */
using System.Text;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Logi;

public static class Dziennik
{
    /// <summary>UTF-8 z BOM.</summary>
    internal static readonly UTF8Encoding Kodowanie = new(true);
    private static readonly object Blokada = new();

    /// <summary>
    /// Built-in channels come first. Distinct compares records by both Nazwa and NieCzyscic, so the
    /// same name with different flags appears twice.
    /// </summary>
    public static IEnumerable<KanalLogu> Kanaly() =>
        new[] { KanalLogu.ZmianyKonfiguracji, KanalLogu.Aplikacja }
            .Concat(VelvatixKontekst.Aplikacja.DodatkoweKanalyLogow)
            .Distinct();

    public static string Katalog(KanalLogu kanal) => Path.Combine(SciezkiDanych.KatalogLogow, kanal.Nazwa);

    /// <summary>Tworzy podkatalogi kanalow.</summary>
    public static void UtworzKatalogi()
    {
        foreach (var k in Kanaly())
            Directory.CreateDirectory(Katalog(k));
    }

    /// <summary>Krotki wpis do miesiecznego pliku kanalu.</summary>
    public static void Wpis(KanalLogu kanal, PoziomLogu poziom, string tekst) =>
        Dopisz(PlikMiesieczny(kanal), FormatujLinie(poziom, tekst));

    /// <summary>Wpis wielolinijkowy w miesiecznym pliku kanalu.</summary>
    public static void Blok(KanalLogu kanal, string tekst) =>
        Dopisz(PlikMiesieczny(kanal), tekst.TrimEnd() + Environment.NewLine + Environment.NewLine);

    /// <summary>Sesja narzedzia - odrebny plik tego przebiegu.</summary>
    public static SesjaLogu RozpocznijSesje(KanalLogu kanal, string opis)
    {
        var katalog = Katalog(kanal);
        Directory.CreateDirectory(katalog);
        var baza = Path.Combine(katalog, $"{kanal.Nazwa}_{DateTime.Now:yyyy-MM-dd_HHmmss}");
        var plik = baza + ".log";
        // Only files already on disk count: a second session started in the same second gets
        // base_2.log, and a third gets base_3.log.
        for (var i = 2; File.Exists(plik); i++)
            plik = $"{baza}_{i}.log";
        return new SesjaLogu(plik, opis);
    }

    /// <summary>Usuwa dzienniki kanalow (poza oznaczonymi <see cref="KanalLogu.NieCzyscic"/>) starsze niz <paramref name="dni"/> dni. Zwraca liczbe usunietych plikow.</summary>
    public static int UsunStare(int dni)
    {
        var granica = DateTime.Now.AddDays(-dni);
        var usuniete = 0;
        foreach (var k in Kanaly().Where(k => !k.NieCzyscic))
        {
            var katalog = Katalog(k);
            if (!Directory.Exists(katalog))
                continue;
            foreach (var plik in Directory.EnumerateFiles(katalog, "*.log"))
            {
                // With dni = 30, a file last written 31 days ago is deleted and one written 29
                // days ago stays.
                if (File.GetLastWriteTime(plik) < granica)
                {
                    try
                    {
                        File.Delete(plik);
                        usuniete++;
                    }
                    catch (IOException)
                    {
                        // plik w uzyciu - zostanie przy nastepnym razie, czyszczenie nie jest krytyczne
                    }
                }
            }
        }
        return usuniete;
    }

    public static string Kontekst() =>
        $"uzytkownik: {Environment.UserDomainName}\\{Environment.UserName} | komputer: {Environment.MachineName}";

    internal static string FormatujLinie(PoziomLogu poziom, string tekst)
    {
        // Every tag is five characters long, so the text column starts at the same offset for all
        // levels.
        var poz = poziom switch { PoziomLogu.Ostrzezenie => "OSTRZ", PoziomLogu.Blad => "BLAD ", _ => "INFO " };
        // Empty text still yields one element, so linie[0] always exists.
        var linie = tekst.Replace("\r\n", "\n").Split('\n');
        var sb = new StringBuilder();
        sb.Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{poz}] {linie[0]}").AppendLine();
        foreach (var l in linie.Skip(1))
            sb.Append(' ', 32).Append(l).AppendLine();
        return sb.ToString();
    }

    internal static void Dopisz(string plik, string tekst)
    {
        lock (Blokada)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(plik)!);
            File.AppendAllText(plik, tekst, Kodowanie);
        }
    }

    private static string PlikMiesieczny(KanalLogu kanal) =>
        Path.Combine(Katalog(kanal), $"{kanal.Nazwa}_{DateTime.Now:yyyy-MM}.log");
}
