using System.Text;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Diagnostyka;

/// <summary>
/// Pelna diagnostyka komputera i serwera SQL jako raport Markdown - bez okna, do pakietu diagnostycznego.
/// </summary>
public static class NarzedzieDiagnostyczne
{
    /// <summary>
    /// Zbiera sekcje raportu; kazdy krok idzie do <paramref name="postep"/> i do logu narzedzia.
    /// Blad sekcji trafia do raportu jako jej tresc.
    /// </summary>
    public static (string? Md, string Log) UruchomBezOkna(PolaczenieMssql polaczenie, Action<string>? postep)
    {
        var log = new StringBuilder();
        var md = new StringBuilder($"# Diagnostyka: {VelvatixKontekst.Aplikacja.NazwaProduktuDiagnostyki}\n\n");

        void Sekcja(string tytul, string nazwa, Func<string> zbierz)
        {
            var komunikat = $"{DateTime.Now:HH:mm:ss} {tytul}...";
            log.AppendLine(komunikat);
            postep?.Invoke(komunikat);
            var tekst = ZbieraczInformacji.Bezpiecznie(nazwa, zbierz);
            md.Append($"## {tytul}\n\n```\n{tekst.TrimEnd()}\n```\n\n");
        }

        Sekcja("Komputer", "system", ZbieraczInformacji.System_);
        Sekcja("Serwer SQL", "sql", () => ZbieraczInformacji.Sql(polaczenie));

        log.AppendLine($"{DateTime.Now:HH:mm:ss} Zakonczono");
        return (md.ToString(), log.ToString());
    }
}
