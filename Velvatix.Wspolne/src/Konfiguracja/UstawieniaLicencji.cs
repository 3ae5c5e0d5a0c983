namespace Velvatix.Wspolne.Konfiguracja;

/// <summary>Klucz licencji aplikacji, zaszyfrowany, w katalogu konfiguracji.</summary>
public sealed class UstawieniaLicencji
{
    private static string Plik => Path.Combine(SciezkiDanych.KatalogKonfiguracji, "licencja.json");

    public string KluczZaszyfrowany { get; set; } = "";

    /// <summary>Klucz jawny; pusty, gdy nie zapisano.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Klucz => string.IsNullOrEmpty(KluczZaszyfrowany) ? "" : Szyfrowanie.Odszyfruj(KluczZaszyfrowany);

    /// <summary>Brak pliku - puste ustawienia.</summary>
    public static UstawieniaLicencji Wczytaj() =>
        File.Exists(Plik) ? PlikJson.Wczytaj<UstawieniaLicencji>(Plik) ?? new() : new();

    public void Zapisz() => PlikJson.Zapisz(Plik, this);
}
