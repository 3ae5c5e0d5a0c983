// STAND-IN serwera SQL (patrz Program.cs): tokeny odpowiedzi TDS - LOGINACK, ENVCHANGE, COLMETADATA, ROW,
// RETURNSTATUS, ERROR i DONE / DONEINPROC / DONEPROC, liczby little-endian, teksty UCS-2.
using System.Text;

namespace SqlServerStandIn;

internal sealed class Tokeny
{
    /// <summary>Sortowanie Latin1_General_CI_AS (LCID 0x0409).</summary>
    private static readonly byte[] Sortowanie = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly MemoryStream _dane = new();
    private readonly BinaryWriter _w;

    public Tokeny() => _w = new BinaryWriter(_dane, Encoding.Unicode);

    public byte[] Dane => _dane.ToArray();

    public Tokeny Bajt(byte b)
    {
        _w.Write(b);
        return this;
    }

    public Tokeny Bajty(byte[] b)
    {
        _w.Write(b);
        return this;
    }

    private void Tekst1(string s)
    {
        _w.Write((byte)s.Length);
        _w.Write(Encoding.Unicode.GetBytes(s));
    }

    public Tokeny ZmianaSrodowiska(byte typ, string nowa, string stara)
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)(3 + 2 * (nowa.Length + stara.Length)));
        _w.Write(typ);
        Tekst1(nowa);
        Tekst1(stara);
        return this;
    }

    /// <summary>ENVCHANGE 7: domyslne sortowanie serwera (klient koduje nim parametry tekstowe).</summary>
    public Tokeny ZmianaSortowania()
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)(3 + Sortowanie.Length));
        _w.Write((byte)7);
        _w.Write((byte)Sortowanie.Length);
        _w.Write(Sortowanie);
        _w.Write((byte)0);
        return this;
    }

    public Tokeny LoginAck()
    {
        const string program = "Microsoft SQL Server";
        // LOGINACK always sends the same fixed interface and version bytes whatever the client
        // offered, whereas SQL Server answers with the version it negotiated.
        _w.Write((byte)0xAD);
        _w.Write((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
        _w.Write((byte)1);
        _w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        Tekst1(program);
        _w.Write(new byte[] { 16, 0, 0x0F, 0xA0 });
        return this;
    }

    public Tokeny Blad(int numer, string tresc)
    {
        const string serwer = "standin";
        _w.Write((byte)0xAA);
        _w.Write((ushort)(4 + 1 + 1 + 2 + 2 * tresc.Length + 1 + 2 * serwer.Length + 1 + 4));
        _w.Write(numer);
        _w.Write((byte)1);
        _w.Write((byte)16);
        _w.Write((ushort)tresc.Length);
        _w.Write(Encoding.Unicode.GetBytes(tresc));
        Tekst1(serwer);
        Tekst1("");
        _w.Write(1);
        return this;
    }

    /// <summary>
    /// Token konca (0xFD DONE, 0xFF DONEINPROC, 0xFE DONEPROC) ze statusem, liczba wierszy i poleceniem
    /// (0xC1 SELECT, 0xC3 INSERT, 0xC5 UPDATE - klient liczy zmienione wiersze tylko poza SELECT).
    /// </summary>
    public Tokeny Done(ushort status, long wiersze, byte token, ushort polecenie = 0xC1)
    {
        _w.Write(token);
        _w.Write(status);
        _w.Write(polecenie);
        _w.Write(wiersze);
        return this;
    }

    public Tokeny StatusPowrotu(int wartosc)
    {
        _w.Write((byte)0x79);
        _w.Write(wartosc);
        return this;
    }

    public Tokeny Kolumny(List<Kolumna> kolumny)
    {
        _w.Write((byte)0x81);
        _w.Write((ushort)kolumny.Count);
        foreach (var k in kolumny)
        {
            _w.Write(0);
            _w.Write((ushort)0x0001);
            switch (k.Typ)
            {
                case Typ.Int:
                    _w.Write(new byte[] { 0x26, 4 });
                    break;
                case Typ.NVarChar:
                    _w.Write((byte)0xE7);
                    _w.Write((ushort)Math.Min(8000, 2 * Math.Max(k.Maks, 1)));
                    _w.Write(Sortowanie);
                    break;
                case Typ.VarBinary:
                    _w.Write((byte)0xA5);
                    _w.Write((ushort)Math.Min(8000, Math.Max(k.Maks, 1)));
                    break;
                case Typ.DateTime2:
                    // DATETIME2 is always described and sent with scale 7, ignoring any scale
                    // declared in the column definition, which SQL Server would use.
                    _w.Write(new byte[] { 0x2A, 7 });
                    break;
            }
            Tekst1(k.Nazwa);
        }
        return this;
    }

    public Tokeny Wiersz(List<Kolumna> kolumny, object?[] wartosci)
    {
        _w.Write((byte)0xD1);
        for (var i = 0; i < kolumny.Count; i++)
        {
            var w = wartosci[i];
            switch (kolumny[i].Typ)
            {
                case Typ.Int when w is null:
                case Typ.DateTime2 when w is null:
                    _w.Write((byte)0);
                    break;
                case Typ.Int:
                    _w.Write((byte)4);
                    _w.Write(Convert.ToInt32(w));
                    break;
                case Typ.DateTime2:
                    // Czas: 5 bajtow jednostek 100 ns od polnocy; data: 3 bajty dni od 0001-01-01.
                    var czas = (DateTime)w;
                    _w.Write((byte)8);
                    _w.Write(BitConverter.GetBytes(czas.TimeOfDay.Ticks), 0, 5);
                    _w.Write(BitConverter.GetBytes((int)(czas.Date.Ticks / TimeSpan.TicksPerDay)), 0, 3);
                    break;
                default:
                    var bajty = w switch { null => null, string s => Encoding.Unicode.GetBytes(s), _ => (byte[])w };
                    _w.Write(bajty is null ? (ushort)0xFFFF : (ushort)bajty.Length);
                    if (bajty is not null)
                        _w.Write(bajty);
                    break;
            }
        }
        return this;
    }
}
