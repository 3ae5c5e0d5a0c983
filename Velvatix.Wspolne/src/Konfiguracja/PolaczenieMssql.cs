using Microsoft.Data.SqlClient;

namespace Velvatix.Wspolne.Konfiguracja;

/// <summary>Polaczenie z baza SQL Server (plik <see cref="SciezkiDanych.PlikPolaczenia"/>).</summary>
public sealed class PolaczenieMssql
{
    public string Serwer { get; set; } = "";
    public string Baza { get; set; } = "";
    public bool AutentykacjaWindows { get; set; }
    public string Login { get; set; } = "";
    public string HasloZaszyfrowane { get; set; } = "";
    public string HasloOperatoraNexoZaszyfrowane { get; set; } = "";
    public string KatalogKopiiBibliotekNexo { get; set; } = "";
    public string KatalogSdkNexo { get; set; } = "";

    /// <summary>Serwer i baza podane, a przy logowaniu SQL - takze login.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool JestUzupelnione =>
        !string.IsNullOrWhiteSpace(Serwer) && !string.IsNullOrWhiteSpace(Baza)
        && (AutentykacjaWindows || !string.IsNullOrWhiteSpace(Login));

    /// <summary>
    /// Parametry polaczenia; szyfrowanie opcjonalne, certyfikat serwera zaufany (serwer lokalny bez zaufanego certyfikatu).
    /// </summary>
    public SqlConnectionStringBuilder ZbudujParametry()
    {
        var p = new SqlConnectionStringBuilder
        {
            DataSource = Serwer,
            InitialCatalog = Baza,
            IntegratedSecurity = AutentykacjaWindows,
            ApplicationName = VelvatixKontekst.Aplikacja.NazwaWSql,
            Encrypt = SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = true,
        };
        if (!AutentykacjaWindows)
        {
            p.UserID = Login;
            p.Password = string.IsNullOrEmpty(HasloZaszyfrowane) ? "" : Szyfrowanie.Odszyfruj(HasloZaszyfrowane);
        }
        return p;
    }
}
