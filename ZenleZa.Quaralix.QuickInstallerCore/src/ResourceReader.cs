using System;
using System.IO;
using System.Reflection;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Wyszukuje zasoby w bibliotece.
    /// </summary>
    internal static class ResourceReader
    {
        /// <summary>
        /// Pobiera plik o podanej nazwie jako tekst.
        /// </summary>
        /// <param name="name">Nazwa pliku.</param>
        /// <returns>Plik tekstowy.</returns>
        internal static string GetResourceAsText(string name)
        {
            // Both the reader and the resource stream are disposed. StreamReader defaults to UTF-8
            // and detects a byte order mark.
            using var fileStream = GetResourceStream(name);
            using var sr = new StreamReader(fileStream);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Zwraca strumień z zawartością pliku o podanej nazwie.
        /// </summary>
        /// <param name="name">Nazwa pliku.</param>
        /// <returns>Strumień.</returns>
        internal static Stream GetResourceStream(string name)
        {
            var expectedName = GetExpectedResourceName(name);
            // Looks only in the assembly holding this code. A missing resource yields null from
            // the runtime, which is turned into an exception carrying the unprefixed name.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(expectedName) ?? throw new QuickInstallerException($"Nie znaleziono zasobu o nazwie '{name}'.");
        }

        /// <summary>
        /// Sprawdza czy plik o podanej nazwie istnieje.
        /// </summary>
        /// <param name="name">Nazwa pliku.</param>
        /// <returns>Wartość określająca czy plik istnieje.</returns>
        internal static bool HasResource(string name)
        {
            var expectedName = GetExpectedResourceName(name);
            var resources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            // Ordinal, case-sensitive comparison, matching how GetManifestResourceStream looks
            // names up.
            return Array.Exists(resources, x => string.Equals(expectedName, x));
        }

        private static string GetExpectedResourceName(string name)
        {
            // nameof gives only the last identifier of each part, so this builds
            // "ZenleZa.Quaralix.QuickInstallerCore.". Renaming the namespace changes every
            // resource name looked up.
            return $"{nameof(ZenleZa)}.{nameof(Quaralix)}.{nameof(QuickInstallerCore)}.{name}";
        }
    }
}
