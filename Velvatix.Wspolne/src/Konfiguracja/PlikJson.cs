/*
 * Serializes configuration objects to and from JSON files with one shared set of options.
 */
using System.Text.Json;

namespace Velvatix.Wspolne.Konfiguracja;

/// <summary>Pliki konfiguracji w formacie JSON.</summary>
public static class PlikJson
{
    /// <summary>Wciecia dla czytelnosci; polskie znaki bez zamiany na \u.</summary>
    public static readonly JsonSerializerOptions Opcje = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// A missing file throws; a file holding only the JSON literal null gives null.
    /// </summary>
    public static T? Wczytaj<T>(string sciezka) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(sciezka), Opcje);

    internal static void Zapisz<T>(string sciezka, T dane)
    {
        // Creates the folder first, so the first save into a fresh data directory does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(sciezka)!);
        File.WriteAllText(sciezka, JsonSerializer.Serialize(dane, Opcje));
    }
}
