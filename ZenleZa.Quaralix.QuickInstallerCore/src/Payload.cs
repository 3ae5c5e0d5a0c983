using System.IO;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Zasób dodatku.
    /// </summary>
    internal static class Payload
    {
        /// <summary>
        /// Pobiera zawartość pliku z obszaru Payload dodatku i zwraca ją jako tekst.
        /// </summary>
        /// <param name="payloadItemName">Wzglęny adres pliku w Payloadzie, oddzielny kropkami.</param>
        /// <returns>Zawartość pliku.</returns>
        /// <exception cref="QuickInstallerException">Nie znaleziono elementu dodatku.</exception>
        internal static string GetItemAsText(string payloadItemName)
        {
            return ResourceReader.GetResourceAsText(FormatPayloadItemName(payloadItemName));
        }

        /// <summary>
        /// Pobiera strumień z zawartościa pliku z obszaru Payload dodatku.
        /// </summary>
        /// <param name="payloadItemName">Wzglęny adres pliku w Payloadzie, oddzielny kropkami.</param>
        /// <returns>Zawartość pliku jako strumień.</returns>
        /// <exception cref="QuickInstallerException">Nie znaleziono elementu dodatku.</exception>
        internal static Stream GetItemStream(string payloadItemName)
        {
            // The caller owns the returned stream and must dispose it.
            return ResourceReader.GetResourceStream(FormatPayloadItemName(payloadItemName));
        }

        /// <summary>
        /// Sprawdza czy element dodatku istnieje.
        /// </summary>
        /// <param name="payloadItemName">Względny adres w Payloadzie elementu, oddzielony kropkami.</param>
        /// <returns>Wartość określająca czy element istnieje.</returns>
        internal static bool HasItem(string payloadItemName)
        {
            // The name must match exactly, including case.
            return ResourceReader.HasResource(FormatPayloadItemName(payloadItemName));
        }

        /// <summary>
        /// "Sql.init.sql" becomes "Payload.Sql.init.sql". ResourceReader then adds the namespace
        /// prefix, giving "ZenleZa.Quaralix.QuickInstallerCore.Payload.Sql.init.sql".
        /// </summary>
        private static string FormatPayloadItemName(string payloadItemName)
        {
            return $"{nameof(Payload)}.{payloadItemName}";
        }
    }
}
