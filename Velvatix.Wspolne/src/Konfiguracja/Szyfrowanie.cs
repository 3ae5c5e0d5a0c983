using System.Security.Cryptography;
using System.Text;

namespace Velvatix.Wspolne.Konfiguracja;

/// <summary>
/// Szyfrowanie hasel i kluczy w plikach konfiguracji: DPAPI biezacego uzytkownika z entropia aplikacji, tekst Base64.
/// </summary>
public static class Szyfrowanie
{
    private static byte[] Entropia => Encoding.UTF8.GetBytes(VelvatixKontekst.Aplikacja.EntropiaDpapi);

    public static string Zaszyfruj(string tekst) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(tekst), Entropia, DataProtectionScope.CurrentUser));

    public static string Odszyfruj(string zaszyfrowany) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(zaszyfrowany), Entropia, DataProtectionScope.CurrentUser));
}
