using System.Text;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Logi;

/// <summary>
/// Dziennik aplikacji - jeden plik dziennie (RRRR-MM-DD.log w katalogu logow), starsze ponad <see cref="RetencjaDni"/> dni usuwane.
/// Niezaleznie od pliku wpisy trafiaja na konsole i do <see cref="Wpisano"/> - podglad w oknie programu
/// (bez odczytu pliku).
/// </summary>
public sealed class DziennikDzienny : IDziennikAplikacji
{
    private const int RetencjaDni = 30;

    /// <summary>
    /// Separate from the channel log lock; keeps console, event and file lines in the same order.
    /// </summary>
    private static readonly object Blokada = new();

    public void Info(string tekst) => Wpis("INFO ", tekst);
    public void Ostrzezenie(string tekst) => Wpis("OSTRZ ", tekst);
    public void Blad(string tekst) => Wpis("BLAD ", tekst);

    /// <summary>Wpis sformatowany (data, poziom, tekst) - podglad logu w oknie programu.</summary>
    public static event Action<string>? Wpisano;

    private static void Wpis(string poziom, string tekst)
    {
        var linia = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {poziom} {tekst}";
        lock (Blokada)
        {
            // Each output has its own try, so one failing does not skip the others.
            try
            {
                Console.WriteLine(linia);
            }
            catch (IOException)
            {
                // swiadomy brak - Console.WriteLine wyrzuca IOException, gdy brak poprawnego standardowego wyjscia
            }
            try
            {
                // Handlers run on the logging thread while the lock is held.
                Wpisano?.Invoke(linia);
            }
            catch (Exception)
            {
                // blad podgladu nie przerywa logowania
            }
            try
            {
                Directory.CreateDirectory(SciezkiDanych.KatalogLogow);
                // Named by local date at the time of writing; UTF-8 without BOM, unlike channel
                // logs.
                File.AppendAllText(
                    Path.Combine(SciezkiDanych.KatalogLogow, $"{DateTime.Now:yyyy-MM-dd}.log"),
                    linia + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine("(nie mozna zapisac do pliku logu: " + ex.Message + ")");
            }
        }
    }

    /// <summary>Usuwa dzienniki dzienne starsze niz <see cref="RetencjaDni"/> dni.</summary>
    public static void UsunStare()
    {
        // One failing delete ends the pass; remaining files wait for the next call.
        try
        {
            if (!Directory.Exists(SciezkiDanych.KatalogLogow))
                return;
            foreach (var plik in Directory.GetFiles(SciezkiDanych.KatalogLogow, "*.log"))
            {
                // Only files directly in the logs directory; channel folders are not touched. With
                // 30 days, a file last written 30.5 days ago goes.
                if ((DateTime.Now - File.GetLastWriteTime(plik)).TotalDays > RetencjaDni)
                    File.Delete(plik);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // czyszczenie starych logow nie powstrzyma programu
        }
    }
}
