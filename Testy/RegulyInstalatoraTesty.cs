/*
 * Tests the installer's rules in-process. They cover the key=value parameter parser, the XML
 * installation config, and how a database is shown for selection in install and uninstall modes.
 * They also cover the parsing of database lines from the deployer, and detection of the main
 * program along with shortcut creation. Private members are reached through reflection where a
 * test needs them.
 */
using System.Reflection;
using System.Text;
using ZenleZa.Quaralix.QuickInstallerCore;

namespace Testy;

/// <summary>Reguly, na ktorych opiera sie instalacja: parametry, konfiguracja XML, opis baz, instalacja programu glownego.</summary>
public class RegulyInstalatoraTesty
{
    [Fact]
    public void Parametry_PowtorzoneBazyPierwszaWartoscTakBezWzgleduNaWielkoscLiterIOdstepy()
    {
        // The first Serwer wins (A over B), TAK matches case-insensitively, and blank BazaDanych
        // values and lines without '=' are skipped, so only F1 and F2 remain; with no BazaDanych
        // line at all the list is null, not empty.
        var p = DeployParametersParser.Parse("Serwer=A", "Serwer=B", "UwierzytelnianieWindows=TAK", "BazaDanych=F1", "", "BazaDanych= ", "BazaDanych=F2", "smieci");
        Assert.Equal("A", p.SqlServer);
        Assert.True(p.WindowsAuthentication);
        Assert.Equal(new[] { "F1", "F2" }, p.Databases);
        Assert.Null(DeployParametersParser.Parse("Serwer=A").Databases);

        var zOdstepami = DeployParametersParser.Parse("UwierzytelnianieWindows = Tak", "BazaDanych = F1");
        Assert.True(zOdstepami.WindowsAuthentication);
        Assert.Equal(new[] { "F1" }, zOdstepami.Databases);
    }

    private static InstallationConfig Wczytaj(string xml)
    {
        // Created through reflection with nonPublic set, so a non-public constructor is accepted;
        // LoadXml then fills the existing object.
        var cfg = (InstallationConfig)Activator.CreateInstance(typeof(InstallationConfig), nonPublic: true)!;
        InstallationCfgXmlSerialization.LoadXml(new MemoryStream(Encoding.UTF8.GetBytes(xml)), cfg);
        return cfg;
    }

    [Fact]
    public void KonfiguracjaXml_SkrotyAssemblyInfoIFlagi()
    {
        // A missing menu-shortcut element leaves that flag true, and KiP2 set to 1 makes
        // DetermineProduct return Navireo.
        var cfg = Wczytaj("""
            <K><Tytul>T</Tytul><UtworzSkrotNaPulpicie>false</UtworzSkrotNaPulpicie><KiP2>1</KiP2>
            <Skroty><Skrot NazwaScenariusza="S" Opis="O"><PlikIkony>i.ico</PlikIkony></Skrot></Skroty>
            <AssemblyInfo><Company>Firma</Company></AssemblyInfo><Pakiet>p.pakiet</Pakiet></K>
            """);
        Assert.Equal("T", cfg.Title);
        Assert.False(cfg.CreateDesktopShortcut);
        Assert.True(cfg.CreateMenuStartShortcut);
        Assert.Equal(Product.Navireo, cfg.DetermineProduct());
        var skrot = Assert.Single(cfg.Shortcuts);
        Assert.Equal(("S", "O", "i.ico"), (skrot.NazwaScenariusza, skrot.Opis, skrot.PlikIkony));
        Assert.True(cfg.HasAssemblyInfo);
        Assert.Equal("p.pakiet", cfg.PackagePath);
        // An unknown element is rejected with FormatException rather than ignored.
        Assert.Throws<FormatException>(() => Wczytaj("<K><Alfa>tak</Alfa></K>"));
    }

    [Fact]
    public void Konfiguracja_PonowneWczytanieLicencjiILogo()
    {
        var cfg = Wczytaj("<K/>");
        // The relative names must resolve to files present where the test runs; the licence text
        // loaded from konfiguracja.cfg names the package.
        cfg.LicencePath = "konfiguracja.cfg";
        cfg.LogoPath = "ikona.ico";
        cfg.LoadLicenceFile();
        cfg.LoadLogoFile();
        Assert.Contains("<Pakiet>Przyklad.pakiet</Pakiet>", cfg.LicenceText);
        Assert.NotNull(cfg.Logo);
    }

    [Fact]
    public void OpisBazy_WybieralnoscWObuTrybach()
    {
        var v = new Version(1, 0);
        // In install mode a database that already holds the package stays selectable, and one
        // missing the required packages is disabled.
        var zPakietem = new DatabaseInfoWrapper("A", true, false, "", true, v, uninstallMode: false);
        Assert.Equal((true, "Baza zawiera już to rozwiązanie."), (zPakietem.IsEnabled, zPakietem.Description));
        var bezWymaganych = new DatabaseInfoWrapper("B", false, false, "", false, v, uninstallMode: false);
        Assert.Equal((false, "Baza nie zawiera pakietów wymaganych przez rozwiązanie."), (bezWymaganych.IsEnabled, bezWymaganych.Description));

        // In uninstall mode a database holding another version is disabled and unchecked, while
        // one holding this package starts enabled and checked.
        var innaWersja = new DatabaseInfoWrapper("C", false, true, "0.9", true, v, uninstallMode: true);
        Assert.Equal((false, false, "Baza zawiera rozwiązanie w wersji 0.9."), (innaWersja.IsEnabled, innaWersja.IsChecked, innaWersja.Description));
        var doUsuniecia = new DatabaseInfoWrapper("D", true, false, "", false, v, uninstallMode: true);
        Assert.True(doUsuniecia.IsEnabled && doUsuniecia.IsChecked);
    }

    [Fact]
    public void OpisBazyOdWdrazacza_NiepoprawneLiniePominiete()
    {
        var adapter = new PackageDeployerAdapter(null, Product.Nexo, false);
        var parsuj = typeof(PackageDeployerAdapter).GetMethod("ParseDatabase", BindingFlags.NonPublic | BindingFlags.Instance)!;
        DatabaseInfoWrapper? Parsuj(string linia) => (DatabaseInfoWrapper?)parsuj.Invoke(adapter, new object[] { linia });

        // A valid line has six semicolon fields, with True/False in any case and a version of at
        // least two parts. Five fields, an empty name, a non-boolean tak or a one-part version
        // such as 1 each give null.
        var baza = Parsuj("Firma;True;false;;TRUE;1.2")!;
        Assert.Equal(("Firma", true, new Version(1, 2)), (baza.Name, baza.HasPackage, baza.Version));
        Assert.Null(Parsuj("Firma;True;False;;True"));
        Assert.Null(Parsuj(";True;False;;True;1.2"));
        Assert.Null(Parsuj("Firma;tak;False;;True;1.2"));
        Assert.Null(Parsuj("Firma;True;False;;True;1"));
    }

    [Fact]
    public void ProgramGlowny_ZainstalowanyTylkoTenZKomponentemLaunchera()
    {
        // Nexo counts as installed here, with its launcher under ZenleZa\nexo, while Navireo does
        // not.
        Assert.True(new LauncherSupport(Product.Nexo).IsProductInstalled());
        Assert.EndsWith(@"ZenleZa\nexo\InsLauncher.exe", new LauncherSupport(Product.Nexo).GetInsLauncherFullPath());
        Assert.False(new LauncherSupport(Product.Navireo).IsProductInstalled());
    }

    [Fact]
    public async Task Skrot_NazwaNiedozwolonaWPlikach_NieUtworzonyBezZawieszenia()
    {
        var skroty = new[] { new ShortcutCfg("Zly?Raport", null, createOnDesktop: true, createInStartMenu: false) };
        // Runs on the thread pool with a 60-second limit, so a hang in shortcut creation fails the
        // test instead of stalling the run; '?' is not allowed in Windows file names, so no
        // shortcut may be reported as created.
        var wynik = await Task.Run(() => new LauncherSupport(Product.Nexo).CreateShortcuts(skroty, "Przyklad")).WaitAsync(TimeSpan.FromSeconds(60), TestContext.Current.CancellationToken);
        Assert.DoesNotContain("utworzony", wynik);
    }
}
