using System.Text;

namespace Velvatix.Wspolne.Diagnostyka;

/// <summary>
/// Haslo pakietu diagnostycznego, przechowywane jako dane zakodowane XOR z kluczem.
/// </summary>
internal static class SekretDiagnostyki
{
    // wartosci zastepcze - uzupelnic przy wdrozeniu
    static readonly byte[] Klucz = { 0x00, 0x00, 0x00, 0x00 };
    static readonly byte[] Dane = { 0x00, 0x00, 0x00, 0x00 };

    public static string Haslo()
    {
        var wynik = new byte[Dane.Length];
        // Key bytes repeat cyclically over Dane; an empty Klucz makes the modulo throw
        // DivideByZeroException.
        for (var i = 0; i < Dane.Length; i++) wynik[i] = (byte)(Dane[i] ^ Klucz[i % Klucz.Length]);
        return Encoding.UTF8.GetString(wynik);
    }
}
