/*
 * Starts the installer executable as a child process in console mode, with a temporary folder as
 * its server holding .baza text files. The tests then check console output, the package lines in
 * those files, the distribution file, the Raport.lnk shortcuts on the desktop and in the Start
 * menu, and the installer log. Uruchom always prepends the switches that suppress the window and
 * the final pause, and Parametry writes the parameters file the installer reads.
 */
using System.Diagnostics;
using System.Text;

namespace Testy;

/// <summary>QuickInstallerCore.exe uruchamiany tak, jak uruchamia go uzytkownik (tryb konsolowy), na stand-inach.</summary>
public class InstalatorTesty
{
    private static readonly string Pulpit = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    private static readonly string MenuStart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "ZenleZa", "ZenleZa nexo");
    private static readonly string Log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenleZa", "QuickInstaller", "QuickInstaller.log");

    /// <summary>
    /// The field initializer runs for each test instance, so every test gets a new folder of its
    /// own.
    /// </summary>
    private readonly string _serwer = Directory.CreateTempSubdirectory("serwer_").FullName;

    public InstalatorTesty()
    {
        File.WriteAllText(Path.Combine(_serwer, "Firma1.baza"), "Wersja=1.0\nPakiet=Podstawa;2.0\n");
        File.WriteAllText(Path.Combine(_serwer, "Firma2.baza"), "Wersja=1.0\nPakiet=Podstawa;2.0\n");
    }

    private static string Uruchom(params string[] argumenty)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "QuickInstallerCore.exe")) { RedirectStandardOutput = true };
        // Prepend puts each item in front, so the later call wins: the list becomes /bezUI,
        // /bezPauzy, then the given arguments.
        foreach (var a in argumenty.Prepend("/bezPauzy").Prepend("/bezUI"))
            start.ArgumentList.Add(a);
        using var proces = Process.Start(start)!;
        // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
        // pipe.
        var wyjscie = proces.StandardOutput.ReadToEnd();
        proces.WaitForExit();
        return wyjscie;
    }

    private string Parametry(params string[] bazy)
    {
        var plik = Path.Combine(_serwer, "parametry.txt");
        // For Parametry("Firma1", "Firma2") the file reads Serwer=<folder>,
        // UwierzytelnianieWindows=tak, BazaDanych=Firma1, BazaDanych=Firma2, in that order.
        File.WriteAllLines(plik, bazy.Select(b => "BazaDanych=" + b).Prepend("UwierzytelnianieWindows=tak").Prepend("Serwer=" + _serwer));
        return "/parametryInstalacji:" + plik;
    }

    private string Baza(string nazwa) => File.ReadAllText(Path.Combine(_serwer, nazwa + ".baza"));

    /// <summary>Cel i argument skrotu zapisane w pliku .lnk (UTF-16, od parzystego lub nieparzystego bajtu).</summary>
    private static string Skrot(string katalog)
    {
        var bajty = File.ReadAllBytes(Path.Combine(katalog, "Raport.lnk"));
        // A UTF-16 string starting at an odd byte offset decodes as garbage from offset 0, so the
        // bytes are decoded both from 0 and from 1 and joined; each stored text is readable in one
        // of the two halves.
        return Encoding.Unicode.GetString(bajty) + Encoding.Unicode.GetString(bajty, 1, bajty.Length - 1);
    }

    [Fact]
    public void Instalacja_WdrazaWBazachITworzySkroty()
    {
        var wyjscie = Uruchom(Parametry("Firma1", "Firma2"));

        Assert.Contains("Pakiet Przyklad wdrozony w bazie Firma1.", wyjscie);
        Assert.Contains("Instalacja zako", wyjscie);
        Assert.Contains("na pulpicie", wyjscie);
        Assert.Contains("Pakiet=Przyklad;1.0.0", Baza("Firma1"));
        Assert.Contains("Pakiet=Przyklad;1.0.0", Baza("Firma2"));
        Assert.Contains("Przyklad;1.0.0", File.ReadAllText(Path.Combine(_serwer, "dystrybucja.pakiety")));
        foreach (var katalog in new[] { Pulpit, MenuStart })
        {
            var skrot = Skrot(katalog);
            Assert.Contains("\"nexo/Raport\"", skrot);
            Assert.Contains("InsLauncher.exe", skrot);
        }
    }

    [Fact]
    public void Odinstalowanie_UsuwaZWybranejBazyIZostawiaDystrybucje()
    {
        Uruchom(Parametry("Firma1", "Firma2"));
        // Only Firma1 is named for removal, so Firma2 keeps the package from the first run and the
        // distribution file still lists it.
        var wyjscie = Uruchom(Parametry("Firma1"), "/odinstaluj");

        Assert.Contains("Odinstalowywanie zako", wyjscie);
        Assert.DoesNotContain("Przyklad", Baza("Firma1"));
        Assert.Contains("Pakiet=Przyklad;1.0.0", Baza("Firma2"));
        Assert.Contains("Przyklad;1.0.0", File.ReadAllText(Path.Combine(_serwer, "dystrybucja.pakiety")));
        Assert.False(File.Exists(Path.Combine(Pulpit, "Raport.lnk")));
        Assert.False(File.Exists(Path.Combine(MenuStart, "Raport.lnk")));
    }

    [Theory]
    [InlineData("", "Parametry nie zawierają nazwy serwera SQL")]
    [InlineData("Serwer=S\nUwierzytelnianieWindows=Nie\nBazaDanych=Firma1", "Parametry nie zawierają nazwy użytkownika, wymaganej do połączenia z serwerem SQL")]
    [InlineData("Serwer=S\nUwierzytelnianieWindows=Tak\nBazaDanych= ", "Parametry nie zawierają nazw baz danych, w których ma zostać zainstalowany pakiet")]
    [InlineData(null, "Plik o podanej ścieżce nie istnieje")]
    public void BledneParametry_KomunikatNaKonsoliIWLogu_BezInstalacji(string? tresc, string komunikat)
    {
        var plik = Path.Combine(_serwer, "bledne.txt");
        // A null case writes nothing, so the path does not exist and the missing-file message is
        // expected.
        if (tresc != null)
            File.WriteAllText(plik, tresc);
        var wyjscie = Uruchom("/parametryInstalacji:" + plik);

        // Only the first 12 characters of the message are required at the very start of the
        // console output.
        Assert.StartsWith(komunikat[..12], wyjscie);
        Assert.DoesNotContain("Instalacja", wyjscie);
        Assert.Contains(komunikat, File.ReadAllText(Log));
        Assert.DoesNotContain("Przyklad", Baza("Firma1"));
        // No QuickInstaller_* folder may remain in the temp directory after a rejected run.
        Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "QuickInstaller_*"));
    }
}
