using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Velvatix.Wspolne.Licencja;

/// <summary>
/// Klient licencji po HTTPS (WooCommerce API Manager), wspolny dla wszystkich aplikacji VELVATIX: aktywacja
/// na stanowisku, sprawdzenie statusu i waznosci klucza, zwolnienie stanowiska oraz odczyt wersji ze sklepu.
/// Komunikacja idzie metoda POST do serwera licencji.
/// </summary>
public static class KlientLicencji
{
    public const string AdresApi = "https://licencje.example/?wc-api=wc-am-api";
    public const string AdresKontaKlienta = "https://licencje.example/moje-konto/api-keys/";

    // ID produktu w sklepie (WooCommerce API Manager). Zrodlem jest VelvatixKontekst.Aplikacja -
    // kazda aplikacja ma wlasny.
    public static int IdProduktu => VelvatixKontekst.Aplikacja.IdProduktuLicencji;

    // Pojedynczy klient HTTP: IPv4 przed IPv6, do 4 s na polaczenie z jednym adresem, calosc zapytania do 20 s.
    private static readonly HttpClient Http = StworzKlienta();

    private static HttpClient StworzKlienta()
    {
        SocketsHttpHandler obsluga = new()
        {
            ConnectCallback = async (kontekst, anuluj) =>
            {
                IPAddress[] adresy = await Dns.GetHostAddressesAsync(kontekst.DnsEndPoint.Host, anuluj);
                Exception? ostatniBlad = null;
                // OrderBy is stable, so IPv4 addresses come first and each family keeps the order
                // DNS returned.
                foreach (IPAddress adres in adresy.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
                {
                    Socket gniazdo = new(adres.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(anuluj);
                        // The limit is per address, so a host with three dead addresses can take
                        // about 12 s before the next one. The 20 s client Timeout still caps the
                        // whole request.
                        limit.CancelAfter(TimeSpan.FromSeconds(4));
                        await gniazdo.ConnectAsync(adres, kontekst.DnsEndPoint.Port, limit.Token);
                        // The stream owns the socket, so when HttpClient disposes the connection
                        // the socket closes too.
                        return new NetworkStream(gniazdo, ownsSocket: true);
                    }
                    catch (Exception ex) when (ex is SocketException or OperationCanceledException)
                    {
                        // A failed socket cannot be reused for the next address, so it is disposed
                        // here.
                        gniazdo.Dispose();
                        ostatniBlad = ex;
                        // Rethrow only when the caller's token was cancelled. A timeout from the 4
                        // s linked token just moves on to the next address.
                        anuluj.ThrowIfCancellationRequested();
                    }
                }
                // This is reached when every address failed, or when DNS returned none; in that
                // case the inner exception is null.
                throw new HttpRequestException("Nie udalo sie polaczyc z serwerem licencji.", ostatniBlad);
            }
        };
        // HttpClient's Timeout ends as TaskCanceledException, which WywolajAsync treats as a
        // transient failure.
        return new HttpClient(obsluga) { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Identyfikator tego stanowiska: skrot identyfikatora maszyny Windows (HKLM MachineGuid, zmienia sie przy
    /// przeinstalowaniu) i ID produktu w sklepie.
    /// </summary>
    public static string Instancja()
    {
        using RegistryKey klucz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? guid = klucz.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // The 64-bit registry view is opened explicitly, so a 32-bit process reads the same value
        // as a 64-bit one.
        string? maszyna = guid?.GetValue("MachineGuid") as string;
        // If MachineGuid cannot be read, the computer name is used instead. For example,
        // "guid:1234" is hashed with SHA-256 into 64 lowercase hex characters.
        return ObliczInstancje(maszyna ?? Environment.MachineName, IdProduktu);
    }

    /// <summary>
    /// Skrot ze stanowiska + produktu - czysta regula, bez odczytu rejestru: ta sama maszyna i ID produktu
    /// zawsze daja ten sam identyfikator; inny produkt na tej samej maszynie - inny.
    /// </summary>
    public static string ObliczInstancje(string machineGuid, int idProduktu)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{machineGuid}:{idProduktu}"))).ToLowerInvariant();

    /// <summary>Maska klucza do logow (pelny klucz tylko w oknie Licencja).</summary>
    public static string Maska(string klucz) => klucz.Length > 10 ? klucz[..4] + "..." + klucz[^4..] : "****";

    /// <summary>
    /// Pelna kontrola licencji: aktywacja tego stanowiska, a gdy juz aktywowane - sprawdzenie statusu i waznosci.
    /// </summary>
    public static Task<WynikLicencji> SprawdzAsync(string klucz, string wersja, string? nip = null)
        => SprawdzAsync(klucz, wersja, nip, IdProduktu, Instancja());

    /// <summary>
    /// Product ID and instance are passed in explicitly here. The short overload takes them from
    /// the context and the registry.
    /// </summary>
    public static async Task<WynikLicencji> SprawdzAsync(string klucz, string wersja, string? nip, int idProduktu, string instancja)
    {
        // A key that is empty or only whitespace is rejected without any request. Other keys are
        // trimmed when sent.
        if (string.IsNullOrWhiteSpace(klucz))
            return new WynikLicencji(StanLicencji.BrakKlucza, null, "Nie wprowadzono klucza licencji.");

        (WynikLicencji? brak, JsonElement? odp) = await WywolajAsync("status", klucz, instancja, wersja, nip, idProduktu);
        // A non-null brak means the network failed after retries, and odp is null. Otherwise odp
        // always has a value, hence the ! below.
        if (brak is not null) return brak;

        OpisOdpowiedzi opis = Rozbierz(odp!.Value);
        if (!opis.Rozpoznana) return Nieczytelna();
        if (!opis.Sukces)
            return new WynikLicencji(StanLicencji.KluczNieznany, null,
                "Klucz nieznany albo licencja wygasla i minal okres odnowienia. Skontaktuj sie z Przykladowa Firma.");

        // This instance already holds a seat, so only the expiry is checked and no activation is
        // sent.
        if (opis.Aktywowana)
            return OcenaWaznosci(opis);

        // Nieaktywny ale przeterminowany klucz - od razu wygasla, bez proby aktywacji.
        if (opis.DoKiedy is { } waznoscStatusu && waznoscStatusu < DateTime.Now)
            return new WynikLicencji(StanLicencji.Wygasla, waznoscStatusu, $"Licencja wygasla {waznoscStatusu:dd.MM.yyyy}. Odnow ja w panelu klienta.");

        // Stanowisko nieaktywne: aktywacja, o ile sa wolne stanowiska.
        if (opis.PozostaleAktywacje is null or <= 0)
            return new WynikLicencji(
                StanLicencji.BrakWolnychAktywacji, opis.DoKiedy,
                "Wykorzystano wszystkie stanowiska tej licencji. Dezaktywuj ja na innym komputerze albo skontaktuj sie z Przykladowa Firma.",
                opis.PozostaleAktywacje, opis.ZakupioneAktywacje);

        (WynikLicencji? brakA, JsonElement? odpA) = await WywolajAsync("activate", klucz, instancja, wersja, nip, idProduktu);
        if (brakA is not null) return brakA;

        OpisOdpowiedzi aktyw = Rozbierz(odpA!.Value);
        if (!aktyw.Rozpoznana) return Nieczytelna();

        // The expiry date comes from the first status reply, because the activate reply is not
        // read for dates.
        if (!aktyw.Sukces)
            return new WynikLicencji(StanLicencji.Niewazna, opis.DoKiedy, "Serwer licencji odrzucil aktywacje tego komputera.");

        (WynikLicencji? brakW, JsonElement? odpW) = await WywolajAsync("status", klucz, instancja, wersja, nip, idProduktu);
        if (brakW is not null) return brakW;

        OpisOdpowiedzi weryf = Rozbierz(odpW!.Value);
        if (!weryf.Rozpoznana) return Nieczytelna();
        return weryf.Sukces && weryf.Aktywowana
            ? OcenaWaznosci(weryf)
            : new WynikLicencji(StanLicencji.Niewazna, weryf.DoKiedy, "Aktywacja nie zostala potwierdzona przez serwer licencji.");
    }

    /// <summary>
    /// Sam status i termin klucza, bez aktywacji stanowiska.
    /// </summary>
    public static async Task<WynikLicencji> StanKluczaAsync(string klucz, string wersja, string? nip, int idProduktu, string instancja)
    {
        if (string.IsNullOrWhiteSpace(klucz))
            return new WynikLicencji(StanLicencji.BrakKlucza, null, "Nie wprowadzono klucza licencji.");

        (WynikLicencji? brak, JsonElement? odp) = await WywolajAsync("status", klucz, instancja, wersja, nip, idProduktu);
        if (brak is not null) return brak;

        OpisOdpowiedzi opis = Rozbierz(odp!.Value);
        if (!opis.Rozpoznana) return Nieczytelna();
        if (!opis.Sukces)
            return new WynikLicencji(StanLicencji.KluczNieznany, null,
                "Klucz nieznany albo licencja wygasla i minal okres odnowienia. Skontaktuj sie z Przykladowa Firma.");
        // Unlike SprawdzAsync, the activated flag is ignored, so a key that is valid but not
        // active on this computer still gives Ok.
        return OcenaWaznosci(opis);
    }

    /// <summary>
    /// An unreadable reply maps to BrakPolaczenia, so the caller retries later and does not treat
    /// the key as invalid.
    /// </summary>
    private static WynikLicencji Nieczytelna() =>
        new(StanLicencji.BrakPolaczenia, null, "Serwer licencji odpowiedzial w nieznany sposob - sprawdzenie zostanie ponowione.");

    /// <summary>Dezaktywacja tego stanowiska. Komunikat gotowy do pokazania. Domyslny produkt i instancja jak w SprawdzAsync.</summary>
    public static Task<(bool Ok, string Komunikat)> DezaktywujAsync(string klucz, string wersja, string? nip = null)
        => DezaktywujAsync(klucz, wersja, nip, IdProduktu, Instancja());

    public static async Task<(bool Ok, string Komunikat)> DezaktywujAsync(string klucz, string wersja, string? nip, int idProduktu, string instancja)
    {
        if (string.IsNullOrWhiteSpace(klucz))
            return (false, "Brak klucza licencji.");

        (WynikLicencji? brak, JsonElement? odp) = await WywolajAsync("deactivate", klucz, instancja, wersja, nip, idProduktu);
        // Network failures reuse the connection message from the license result.
        if (brak is not null) return (false, brak.Komunikat);

        OpisOdpowiedzi opis = Rozbierz(odp!.Value);
        if (!opis.Rozpoznana) return (false, Nieczytelna().Komunikat);

        // The server refuses to free the seat, for example when the instance was not active.
        return opis.Sukces
            ? (true, "Stanowisko zostalo zwolnione.")
            : (false, "Serwer licencji nie zwolnil stanowiska (moze nie bylo aktywne).");
    }

    private static WynikLicencji OcenaWaznosci(OpisOdpowiedzi o)
    {
        // A missing date means no expiry and gives Ok. A date already in the past gives Wygasla
        // even if the server reported success.
        if (o.DoKiedy is { } dok && dok < DateTime.Now)
            return new WynikLicencji(StanLicencji.Wygasla, dok, $"Licencja wygasla {dok:dd.MM.yyyy}. Odnow ja w panelu klienta.");

        // The free and purchased seat counts are passed on only with Ok.
        string komunikat = o.DoKiedy is { } d ? $"Licencja wazna do {d:dd.MM.yyyy}." : "Licencja bezterminowa.";
        return new WynikLicencji(StanLicencji.Ok, o.DoKiedy, komunikat, o.PozostaleAktywacje, o.ZakupioneAktywacje);
    }

    /// <summary>
    /// Rozbior odpowiedzi WC API Manager. Rozpoznane pola:
    /// - "success": true / "true" / liczba rozna od 0;
    /// - data.activated, data.activations_remaining (wolne stanowiska),
    ///   data.total_activations_purchased (kupione stanowiska);
    /// - termin: najpozniejszy data.resources[].access_expires.
    /// </summary>
    /// <param name="Rozpoznana">Czy odpowiedz ma ksztalt, z ktorego da sie wyczytac powodzenie.</param>
    /// <param name="Sukces">Powodzenie operacji (pole success).</param>
    /// <param name="Aktywowana">Czy stanowisko jest zajete (aktywowane).</param>
    /// <param name="PozostaleAktywacje">Wolne stanowiska; <see langword="null"/> - brak pojecia o liczbie.</param>
    /// <param name="DoKiedy">Najdluzszy termin dostepu z odpowiedzi; <see langword="null"/> - brak daty.</param>
    /// <param name="ZakupioneAktywacje">Liczba licencji (aktywacji) kupionych na klucz.</param>
    private sealed record OpisOdpowiedzi(
        bool Rozpoznana, bool Sukces, bool Aktywowana,
        int? PozostaleAktywacje, DateTime? DoKiedy, int? ZakupioneAktywacje);

    private static OpisOdpowiedzi Rozbierz(JsonElement korzen)
    {
        // A reply that is not an object, has no "success", or has a "success" in another form
        // counts as unrecognised, not as a failure.
        bool? sukces = korzen.ValueKind == JsonValueKind.Object ? Logiczna(korzen, "success") : null;
        if (sukces is null) return new OpisOdpowiedzi(false, false, false, null, null, null);

        // When "data" is missing: not activated, seat counts unknown, no expiry date.
        bool aktywowana = false;
        int? pozostale = null;
        int? kupione = null;
        DateTime? doKiedy = null;

        if (korzen.TryGetProperty("data", out JsonElement dane) && dane.ValueKind == JsonValueKind.Object)
        {
            aktywowana = Logiczna(dane, "activated") ?? false;
            pozostale = Liczba(dane, "activations_remaining") is { } r ? (int)r : null;
            kupione = Liczba(dane, "total_activations_purchased") is { } kz ? (int)kz : null;

            // Termin = najpozniejszy dodatni resources[].access_expires.
            if (dane.TryGetProperty("resources", out JsonElement zasoby) && zasoby.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement zasob in zasoby.EnumerateArray())
                {
                    // Zero, negative or non-numeric values are skipped. If no resource has a
                    // positive value, the key is treated as having no expiry.
                    if (Liczba(zasob, "access_expires") is { } sek && sek > 0)
                    {
                        // Unix seconds are converted to local time, so the comparison with
                        // DateTime.Now in OcenaWaznosci is made in the same clock.
                        DateTime koniec = DateTimeOffset.FromUnixTimeSeconds(sek).LocalDateTime;
                        if (doKiedy is null || koniec > doKiedy)
                            doKiedy = koniec;
                    }
                }
            }
        }

        return new OpisOdpowiedzi(true, sukces.Value, aktywowana, pozostale, doKiedy, kupione);
    }

    /// <summary>Jedno wywolanie API z ponowieniem; przy bledach sieci zwraca WynikLicencji.</summary>
    private static async Task<(WynikLicencji? Brak, JsonElement? Odp)> WywolajAsync(
        string akcja, string klucz, string instancja, string wersja, string? nip, int idProduktu)
    {
        // Bledy sieci, 5xx i niepoprawny JSON traktujemy jako chwilowe - do dwoch prob.
        for (int proba = 1; proba <= 2; proba++)
        {
            try
            {
                // A new request and new content are built on each attempt, because an
                // HttpRequestMessage cannot be sent twice.
                FormUrlEncodedContent tresc = new(new Dictionary<string, string>
                {
                    ["wc_am_action"] = akcja,
                    ["api_key"] = klucz.Trim(),
                    ["product_id"] = idProduktu.ToString(),
                    ["instance"] = instancja,
                    ["version"] = wersja,
                    ["object"] = string.IsNullOrEmpty(nip) ? Environment.MachineName : nip
                });
                using HttpRequestMessage zadanie = new(HttpMethod.Post, AdresApi) { Content = tresc };
                zadanie.Headers.UserAgent.ParseAdd("VELVATIX-Licence/" + wersja);
                using HttpResponseMessage odp = await Http.SendAsync(zadanie);
                // 5xx w oknie utrzymania hostingu czesto nie ma JSON-a.
                if ((int)odp.StatusCode >= 500)
                    throw new HttpRequestException($"HTTP {(int)odp.StatusCode}");
                using JsonDocument dokument = JsonDocument.Parse(await odp.Content.ReadAsStringAsync());
                JsonElement root = dokument.RootElement;
                // Clone is required because the JsonDocument is disposed when this method returns.
                return (null, root.Clone());
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
            {
                // The first failure is retried at once, with no delay. The second becomes a
                // readable result instead of an exception.
                if (proba < 2)
                    continue;
                return (new WynikLicencji(StanLicencji.BrakPolaczenia, null,
                    "Brak polaczenia z serwerem licencji (wymagany internet). Sprawdz polaczenie i sprobuj ponownie."), null);
            }
        }
        return (new WynikLicencji(StanLicencji.BrakPolaczenia, null, "Brak polaczenia z serwerem licencji."), null);
    }

    /// <summary>
    /// Wersja produktu w sklepie (akcja "information" WC API Manager).
    /// </summary>
    internal static async Task<string?> WersjaWSklepieAsync(int idProduktu, string nazwaAplikacji, string wersja)
    {
        FormUrlEncodedContent tresc = new(new Dictionary<string, string>
        {
            ["wc_am_action"] = "information",
            ["product_id"] = idProduktu.ToString(),
            ["instance"] = Instancja(),
            ["version"] = wersja,
            ["plugin_name"] = $"{idProduktu}/{nazwaAplikacji}.exe"
        });
        using HttpRequestMessage zadanie = new(HttpMethod.Post, AdresApi) { Content = tresc };
        zadanie.Headers.UserAgent.ParseAdd("VELVATIX-Licence/" + wersja);
        using HttpResponseMessage odp = await Http.SendAsync(zadanie).ConfigureAwait(false);
        // Unlike WywolajAsync, there is no retry here, and any non-2xx status is thrown to the
        // caller.
        if (!odp.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)odp.StatusCode}");
        using JsonDocument dokument = JsonDocument.Parse(await odp.Content.ReadAsStringAsync().ConfigureAwait(false));
        // Returns null for any other reply shape, so "no version" and "unexpected reply" look the
        // same to the caller.
        return WersjaZOdpowiedzi(dokument.RootElement);
    }

    /// <summary>Wyjmuje wersje z odpowiedzi: root.data.info.version (null przy kazdym innym ksztalcie).</summary>
    internal static string? WersjaZOdpowiedzi(JsonElement odpowiedz)
    {
        if (odpowiedz.ValueKind == JsonValueKind.Object
            && odpowiedz.TryGetProperty("data", out JsonElement dane)
            && dane.ValueKind == JsonValueKind.Object
            && dane.TryGetProperty("info", out JsonElement info)
            && info.ValueKind == JsonValueKind.Object
            && info.TryGetProperty("version", out JsonElement wersja)
            && wersja.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(wersja.GetString()))
        {
            // Surrounding whitespace is trimmed before the version is returned.
            return wersja.GetString()!.Trim();
        }
        return null;
    }

    /// <summary>Wartosc pola jako bool: JSON true/false, tekst "true"/"false", liczba (0 = false) - inny zapis daje null.</summary>
    private static bool? Logiczna(JsonElement e, string nazwa) => e.TryGetProperty(nazwa, out JsonElement w) ? w.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => bool.TryParse(w.GetString(), out bool b) ? b : null,
        JsonValueKind.Number => w.GetDouble() != 0,
        _ => null
    } : null;

    /// <summary>Wartosc pola jako liczba calkowita: JSON, tekst numeryczny, wszystko inne null.</summary>
    private static long? Liczba(JsonElement e, string nazwa) => e.TryGetProperty(nazwa, out JsonElement w) ? w.ValueKind switch
    {
        JsonValueKind.Number when w.TryGetInt64(out long n) => n,
        JsonValueKind.String when long.TryParse(w.GetString(), out long n) => n,
        _ => null
    } : null;
}
