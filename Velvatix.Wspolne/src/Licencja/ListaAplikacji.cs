/*
 * Keeps a trial-period record per application name in a SQL Server table and judges it against the
 * database server's clock. Sprawdz opens its own connection, creates the table if it is missing,
 * reads the server's UTC time, reads and decrypts the row, inserts one on first start, rates it
 * with OcenaDemo and sometimes rewrites the last-start time. The two dates are stored AES-GCM
 * encrypted under a key built from a constant and the application name. A row that fails
 * decryption is reported as expired, while SQL, invalid-operation and cryptographic errors come
 * back as an unknown state with the message.
 */
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using Velvatix.Wspolne.Logi;
using Velvatix.Wspolne.Konfiguracja;

namespace Velvatix.Wspolne.Licencja;

/// <summary>Stan okresu demonstracyjnego aplikacji.</summary>
public sealed record StanDemo(
    bool Znany,             // tabela dostępna (dane z odczytu lub świeżo zapisanego startu)
    bool Wygasla,           // zakończono okres próbny – od teraz potrzebny klucz licencji
    DateTime? Koniec,       // koniec okresu próbny = pierwsze uruchomienie + liczba dni demonstracyjnych
    string? Blad);          // gdy nie dało się odczytać tabeli (błąd połączenia, brak uprawnień)

/// <summary>Szyfrowany podpisany rejestr daty pierwszego i ostatniego uruchomienia aplikacji w tabeli dbo.VELVATIX_ListaAplikacji – okres próbny niezależny od daty w komputerze użytkownika.</summary>
public static class ListaAplikacji
{
    /// <summary>
    /// The name is placed directly into the SQL text of every statement below, so it must stay a
    /// fixed identifier, not input.
    /// </summary>
    const string Tabela = "dbo.VELVATIX_ListaAplikacji";
    const string Sekret = "<SEKRET_LISTY_APLIKACJI>";

    // Dopuszczalne cofnięcie zegara względem ostatnio zapisanego uruchomienia.
    static readonly TimeSpan DopuszczalnyCofniecieZegara = TimeSpan.FromDays(1);
    /// <summary>
    /// Added to the server time in Sprawdz; while it is zero, teraz is exactly the server's
    /// SYSUTCDATETIME.
    /// </summary>
    static TimeSpan Przesuniecie => TimeSpan.Zero;

    /// <summary>
    /// Wersja comes from the plain column, not the encrypted bytes; Uszkodzony marks a row that
    /// could not be decrypted, whose dates are then just defaults.
    /// </summary>
    internal sealed record Rekord(DateTime Pierwsze, DateTime Ostatnie, string Wersja = "", bool Uszkodzony = false);

    /// <summary>Czyta z tabeli datę pierwszego i ostatniego uruchomienia aplikacji; przy braku wiersza zakłada go (okres próbny zaczyna się więc od pierwszego uruchomienia). Tabela <c>dbo.VELVATIX_ListaAplikacji</c> powstaje sama.</summary>
    /// <param name="dniDemo">wyznacza koniec okresu próbny.</param>
    public static StanDemo Sprawdz(PolaczenieMssql polaczenie, string aplikacja, string wersja, int dniDemo)
    {
        try
        {
            using var cn = new SqlConnection(polaczenie.ZbudujParametry().ConnectionString);
            cn.Open();
            ZapewnijTabele(cn);

            // Using the server's clock means changing the date on the user's computer does not
            // move the trial.
            DateTime teraz = CzasSerwera(cn) + Przesuniecie;

            Rekord? tab = Odczytaj(cn, aplikacja);
            if (tab is null)
            {
                // Pierwsze uruchomienie aplikacji na tej bazie.
                var nowy = new Rekord(teraz, teraz);
                // Errors 2601 and 2627 are duplicate-key errors from the unique constraint on
                // Aplikacja, raised when another start inserted the row first.
                try { Wstaw(cn, aplikacja, wersja, nowy); }
                catch (SqlException ex) when (ex.Number is 2601 or 2627) { }        // ktoś zdążył wstawić – odczyt poniżej pokaże jego wiersz
                // Reading again makes a concurrently inserted row win; the local record is only a
                // fallback if nothing can be read.
                tab = Odczytaj(cn, aplikacja) ?? nowy;
            }
            // A damaged row counts as an expired trial with no known end date.
            if (tab.Uszkodzony)
                return new(Znany: true, Wygasla: true, Koniec: null, Blad: null);   // naruszone chronione dane

            (DateTime koniec, bool podejrzanyZegar, bool minal) = OcenaDemo(teraz, tab.Pierwsze, tab.Ostatnie, dniDemo);
            // Nothing is written when the clock looks rolled back. Otherwise a write happens only
            // after more than 6 hours or on a version change, e.g. last start 10:00 and now 17:00
            // gives 7 h, so 17:00 is stored. Ostatnie never moves backwards.
            if (!podejrzanyZegar &&
                (teraz - tab.Ostatnie > TimeSpan.FromHours(6) || tab.Wersja != wersja))
                Zapisz(cn, aplikacja, wersja, tab with { Ostatnie = teraz > tab.Ostatnie ? teraz : tab.Ostatnie });

            return new(Znany: true, Wygasla: minal, Koniec: koniec, Blad: null);
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or CryptographicException)
        {
            VelvatixKontekst.Aplikacja.Dziennik.Ostrzezenie($"Okres demonstracyjny: nie mozna odczytac stanu ({ex.GetType().Name}: {ex.Message})");
            // On failure Wygasla is false and Znany false, so the caller decides what an unknown
            // state means.
            return new(Znany: false, Wygasla: false, Koniec: null, Blad: ex.Message);
        }
    }

    /// <summary>Ocena metryk demonstracji (okres, pierwsze i ostatnie uruchomienie, czas serwera).</summary>
    internal static (DateTime Koniec, bool PodejrzanyZegar, bool Minal) OcenaDemo(
        DateTime teraz, DateTime pierwsze, DateTime ostatnie, int dniDemo)
    {
        // First start at day 0 08:00 with dniDemo 14 gives an end at day 14 08:00.
        DateTime koniec = pierwsze.AddDays(dniDemo);
        // With the last start at day 10 12:00, now at day 9 11:00 is 25 h back and suspicious,
        // while day 9 13:00 (23 h back) is not. A suspicious clock also counts as expired; now
        // equal to koniec is not yet expired.
        bool podejrzanyZegar = teraz < ostatnie - DopuszczalnyCofniecieZegara;
        // Okres próbny liczony od pierwszego uruchomienia.
        return (koniec, podejrzanyZegar, podejrzanyZegar || teraz > koniec);

    }

    static void ZapewnijTabele(SqlConnection cn)
    {
        using var cmd = cn.CreateCommand();
        // The unique constraint on Aplikacja keeps one row per application and is the source of
        // the duplicate-key errors handled in Sprawdz.
        cmd.CommandText = $"""
            IF OBJECT_ID(N'{Tabela}', N'U') IS NULL
            BEGIN
                CREATE TABLE {Tabela} (
                    Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_VELVATIX_ListaAplikacji PRIMARY KEY,
                    Aplikacja NVARCHAR(100) NOT NULL,
                    Wersja NVARCHAR(30) NOT NULL,
                    Dane VARBINARY(512) NOT NULL,
                    Zmieniono DATETIME2(0) NOT NULL CONSTRAINT DF_VELVATIX_ListaAplikacji_Zmieniono DEFAULT SYSUTCDATETIME(),
                    CONSTRAINT UQ_VELVATIX_ListaAplikacji_Aplikacja UNIQUE (Aplikacja)
                );
            END
            """;
        cmd.ExecuteNonQuery();
    }

    static DateTime CzasSerwera(SqlConnection cn)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT SYSUTCDATETIME()";
        return (DateTime)cmd.ExecuteScalar()!;
    }

    static Rekord? Odczytaj(SqlConnection cn, string aplikacja)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT Wersja, Dane FROM {Tabela} WHERE Aplikacja = @a";
        cmd.Parameters.AddWithValue("@a", aplikacja);
        using SqlDataReader czyt = cmd.ExecuteReader();
        // No row returns null, which makes Sprawdz insert the first-start record.
        if (!czyt.Read())
            return null;
        string wersja = czyt.GetString(0);
        var dane = (byte[])czyt.GetValue(1);
        Rekord? rekord = Odszyfruj(aplikacja, dane);
        // A row that fails decryption still keeps its plain version.
        return rekord is null ? new(default, default, wersja, Uszkodzony: true) : rekord with { Wersja = wersja };
    }

    static void Wstaw(SqlConnection cn, string aplikacja, string wersja, Rekord r)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"INSERT INTO {Tabela} (Aplikacja, Wersja, Dane) VALUES (@a, @w, @d)";
        cmd.Parameters.AddWithValue("@a", aplikacja);
        cmd.Parameters.AddWithValue("@w", wersja);
        // The payload is 12 nonce + 16 tag + 17 data = 45 bytes, well inside the 512-byte column.
        cmd.Parameters.Add("@d", System.Data.SqlDbType.VarBinary, 512).Value = Zaszyfruj(aplikacja, r);
        cmd.ExecuteNonQuery();
    }

    static void Zapisz(SqlConnection cn, string aplikacja, string wersja, Rekord r)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"UPDATE {Tabela} SET Wersja = @w, Dane = @d, Zmieniono = SYSUTCDATETIME() WHERE Aplikacja = @a";
        cmd.Parameters.AddWithValue("@a", aplikacja);
        cmd.Parameters.AddWithValue("@w", wersja);
        cmd.Parameters.Add("@d", System.Data.SqlDbType.VarBinary, 512).Value = Zaszyfruj(aplikacja, r);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// SHA-256 gives 32 bytes, an AES-256 key, so each application name has its own key.
    /// </summary>
    static byte[] Klucz(string aplikacja) =>
        SHA256.HashData(Encoding.UTF8.GetBytes($"{Sekret}|{aplikacja}"));

    internal static byte[] Zaszyfruj(string aplikacja, Rekord r)
    {
        // Byte 0 is format 1, bytes 1–8 hold Pierwsze.Ticks and bytes 9–16 hold Ostatnie.Ticks;
        // DateTime.Kind is not stored.
        byte[] jawny = new byte[1 + 8 + 8];   // wersja formatu, pierwsze uruchomienie, ostatnie uruchomienie (binarnie)
        jawny[0] = 1;
        BitConverter.TryWriteBytes(jawny.AsSpan(1, 8), r.Pierwsze.Ticks);
        BitConverter.TryWriteBytes(jawny.AsSpan(9, 8), r.Ostatnie.Ticks);

        // A new random nonce for every write, so rewriting the same dates gives different bytes.
        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] tekst = new byte[jawny.Length];
        byte[] znacznik = new byte[AesGcm.TagByteSizes.MaxSize];
        using var aes = new AesGcm(Klucz(aplikacja), AesGcm.TagByteSizes.MaxSize);
        // The application name is authenticated as associated data, so moving the bytes to another
        // application's row makes decryption fail.
        aes.Encrypt(nonce, jawny, tekst, znacznik, Encoding.UTF8.GetBytes(aplikacja));

        // Order nonce, tag, ciphertext must match the slicing in Odszyfruj.
        byte[] wynik = [.. nonce, .. znacznik, .. tekst];
        return wynik;
    }

    internal static Rekord? Odszyfruj(string aplikacja, byte[] dane)
    {
        const int rozmiarDanych = 1 + 8 + 8;
        // Anything other than exactly 45 bytes is rejected before any decryption.
        if (dane.Length != AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize + rozmiarDanych)
            return null;
        try
        {
            byte[] nonce = dane[..AesGcm.NonceByteSizes.MaxSize];
            byte[] znacznik = dane[AesGcm.NonceByteSizes.MaxSize..(AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize)];
            byte[] tekst = dane[(AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize)..];
            byte[] jawny = new byte[tekst.Length];
            using var aes = new AesGcm(Klucz(aplikacja), AesGcm.TagByteSizes.MaxSize);
            // A tag mismatch from a wrong key, a different name or altered bytes throws
            // CryptographicException, caught below.
            aes.Decrypt(nonce, tekst, znacznik, jawny, Encoding.UTF8.GetBytes(aplikacja));
            // An unknown format byte is treated like a damaged row.
            if (jawny[0] is not 1)
                return null;
            return new(
                new DateTime(BitConverter.ToInt64(jawny, 1)),
                new DateTime(BitConverter.ToInt64(jawny, 9)));
        }
        catch (CryptographicException)
        {
            return null;            // naruszony rejestr – traktowany jak uszkodzony
        }
    }
}
