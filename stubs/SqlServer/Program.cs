// STAND-IN: zastepuje serwer Microsoft SQL Server, ktorego tu nie ma. Maly serwer TDS 7.4 (wg MS-TDS) na 127.0.0.1:
// pre-login bez szyfrowania, logowanie dowolnym loginem do dowolnej bazy, wsadowe SQL i wywolania sp_executesql
// z parametrami NVARCHAR, VARBINARY i INT. Bazy i tabele trzymane w pamieci na czas dzialania (Silnik.cs);
// kazda baza ma tabele InsLauncher.InstalledProducts z pliku InstalledProducts.txt. Argument: port.
using System.Net;
using System.Net.Sockets;
using System.Text;
using SqlServerStandIn;

var port = int.Parse(args[0]);
var silnik = new Silnik(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "InstalledProducts.txt")));
var nasluch = new TcpListener(IPAddress.Loopback, port);
nasluch.Start();
Console.WriteLine($"SQL Server (stand-in) na 127.0.0.1:{port}");
while (true)
{
    var klient = await nasluch.AcceptTcpClientAsync();
    _ = Task.Run(() => new Polaczenie(klient, silnik).Obsluz());
}

namespace SqlServerStandIn
{
    /// <summary>Jedno polaczenie TDS: pakiety, pre-login, login, wsady i RPC.</summary>
    internal sealed class Polaczenie(TcpClient klient, Silnik silnik)
    {
        private const int RozmiarPakietu = 4096;
        private readonly NetworkStream _strumien = klient.GetStream();
        private string _baza = "master";

        public async Task Obsluz()
        {
            using (klient)
            {
                try
                {
                    while (await Czytaj() is var (typ, dane))
                    {
                        var odp = typ switch
                        {
                            0x12 => PreLogin(),
                            0x10 => Login(dane),
                            0x01 => Wsad(dane),
                            0x03 => Rpc(dane),
                            0x06 => new Tokeny().Done(0x0020, 0, 0xFD),
                            _ => new Tokeny().Blad(102, $"Nieobslugiwany typ pakietu {typ}").Done(0x0002, 0, 0xFD),
                        };
                        await Wyslij(odp.Dane);
                    }
                }
                catch (IOException)
                {
                    // klient zamknal polaczenie
                }
            }
        }

        /// <summary>Komunikat: pakiety do znacznika konca (status 0x01).</summary>
        private async Task<(byte Typ, byte[] Dane)?> Czytaj()
        {
            var dane = new MemoryStream();
            var naglowek = new byte[8];
            while (true)
            {
                if (!await CzytajDokladnie(naglowek))
                    return null;
                var dlugosc = (naglowek[2] << 8) | naglowek[3];
                var tresc = new byte[dlugosc - 8];
                if (!await CzytajDokladnie(tresc))
                    return null;
                dane.Write(tresc);
                if ((naglowek[1] & 0x01) != 0)
                    return (naglowek[0], dane.ToArray());
            }
        }

        private async Task<bool> CzytajDokladnie(byte[] bufor)
        {
            var przeczytane = 0;
            while (przeczytane < bufor.Length)
            {
                var n = await _strumien.ReadAsync(bufor.AsMemory(przeczytane));
                if (n == 0)
                    return false;
                przeczytane += n;
            }
            return true;
        }

        /// <summary>Odpowiedz (typ 0x04) w pakietach po najwyzej <see cref="RozmiarPakietu"/> bajtow.</summary>
        private async Task Wyslij(byte[] dane)
        {
            var pozycja = 0;
            byte numer = 1;
            do
            {
                var czesc = Math.Min(RozmiarPakietu - 8, dane.Length - pozycja);
                var pakiet = new byte[czesc + 8];
                pakiet[0] = 0x04;
                pakiet[1] = (byte)(pozycja + czesc == dane.Length ? 0x01 : 0x00);
                pakiet[2] = (byte)(pakiet.Length >> 8);
                pakiet[3] = (byte)pakiet.Length;
                pakiet[6] = numer++;
                Array.Copy(dane, pozycja, pakiet, 8, czesc);
                await _strumien.WriteAsync(pakiet);
                pozycja += czesc;
            } while (pozycja < dane.Length);
        }

        /// <summary>Opcje pre-login: wersja, szyfrowanie nieobslugiwane (2), instancja, MARS wylaczone.</summary>
        private static Tokeny PreLogin()
        {
            byte[][] opcje = [[16, 0, 0, 0, 0, 0], [2], [0], [0]];
            byte[] kody = [0x00, 0x01, 0x02, 0x04];
            var wynik = new Tokeny();
            var przesuniecie = opcje.Length * 5 + 1;
            for (var i = 0; i < opcje.Length; i++)
            {
                wynik.Bajt(kody[i]).Bajt((byte)(przesuniecie >> 8)).Bajt((byte)przesuniecie).Bajt(0).Bajt((byte)opcje[i].Length);
                przesuniecie += opcje[i].Length;
            }
            wynik.Bajt(0xFF);
            foreach (var o in opcje)
                wynik.Bajty(o);
            return wynik;
        }

        /// <summary>LOGIN7: kazdy login przyjety; baza z pola Database (przesuniecie 68).</summary>
        private Tokeny Login(byte[] dane)
        {
            var przes = BitConverter.ToUInt16(dane, 68);
            var dlugosc = BitConverter.ToUInt16(dane, 70);
            if (dlugosc > 0)
                _baza = Encoding.Unicode.GetString(dane, przes, dlugosc * 2);
            // The packet size sent back is always 4096, whatever the client asked for in LOGIN7,
            // whereas SQL Server reports the size it agreed with the client.
            return new Tokeny()
                .ZmianaSrodowiska(1, _baza, "master")
                .ZmianaSrodowiska(4, RozmiarPakietu.ToString(), RozmiarPakietu.ToString())
                .ZmianaSortowania()
                .LoginAck()
                .Done(0, 0, 0xFD);
        }

        /// <summary>Wsad SQL: naglowki ALL_HEADERS, potem tekst UCS-2.</summary>
        private Tokeny Wsad(byte[] dane)
        {
            var naglowki = BitConverter.ToInt32(dane, 0);
            var sql = Encoding.Unicode.GetString(dane, naglowki, dane.Length - naglowki);
            return silnik.Wykonaj(_baza, sql, new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase), rpc: false);
        }

        /// <summary>RPC: tylko sp_executesql (ProcID 10 albo nazwa) - instrukcja, definicje parametrow, wartosci.</summary>
        private Tokeny Rpc(byte[] dane)
        {
            var r = new BinaryReader(new MemoryStream(dane), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();
            var dlugoscNazwy = r.ReadUInt16();
            var procedura = dlugoscNazwy == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(dlugoscNazwy));
            r.ReadUInt16();
            var wartosci = new List<(string Nazwa, object? Wartosc)>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var nazwa = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                wartosci.Add((nazwa, Parametry.Czytaj(r)));
            }
            if (!procedura.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || wartosci.Count == 0 || wartosci[0].Wartosc is not string sql)
                return new Tokeny().Blad(2812, $"Could not find stored procedure '{procedura}'.").Done(0x0002, 0, 0xFE);
            // The parameter definitions in the second value are skipped and values reach the
            // engine by name without checks, whereas SQL Server validates them against those
            // definitions.
            var parametry = wartosci.Skip(2).ToDictionary(p => p.Nazwa, p => p.Wartosc, StringComparer.OrdinalIgnoreCase);
            return silnik.Wykonaj(_baza, sql, parametry, rpc: true);
        }
    }

    /// <summary>Wartosci parametrow RPC wg TYPE_INFO.</summary>
    internal static class Parametry
    {
        public static object? Czytaj(BinaryReader r)
        {
            var typ = r.ReadByte();
            switch (typ)
            {
                case 0x26: // INTN
                    r.ReadByte();
                    var n = r.ReadByte();
                    return n switch { 0 => null, 1 => (int)r.ReadByte(), 2 => (int)r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() };
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                    var dlugoscZnakow = r.ReadUInt16();
                    r.ReadBytes(5);
                    return CzytajBajty(r, dlugoscZnakow) is { } tekst ? Encoding.Unicode.GetString(tekst) : null;
                case 0xA5: // VARBINARY
                case 0xAD: // BINARY
                    return CzytajBajty(r, r.ReadUInt16());
                // Any other parameter type throws here, and since Obsluz catches only IOException
                // the connection ends without a reply, whereas SQL Server accepts every TDS data
                // type.
                default:
                    throw new InvalidDataException($"Nieobslugiwany typ parametru 0x{typ:X2}");
            }
        }

        /// <summary>Dlugosc 2-bajtowa albo, dla (max), PLP: dlugosc 8-bajtowa i kawalki zakonczone zerem.</summary>
        private static byte[]? CzytajBajty(BinaryReader r, ushort maks)
        {
            if (maks != 0xFFFF)
            {
                var dl = r.ReadUInt16();
                return dl == 0xFFFF ? null : r.ReadBytes(dl);
            }
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var wynik = new MemoryStream();
            for (var kawalek = r.ReadInt32(); kawalek > 0; kawalek = r.ReadInt32())
                wynik.Write(r.ReadBytes(kawalek));
            return wynik.ToArray();
        }
    }
}
