using System;
using System.IO;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Zawiera ścieżkę do tymczasowego folderu w którym zapisane zostały zasoby pobrane z Payloadu.
    /// </summary>
    internal static class TemporaryPayload
    {
        #region Fields

        private static readonly string _tempPath;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// A GUID gives each process its own folder. It is created on the first use of this class,
        /// so any access creates it.
        /// </summary>
        static TemporaryPayload()
        {
            _tempPath = Path.Combine(Path.GetTempPath(), $"QuickInstaller_{Guid.NewGuid()}");
            Directory.CreateDirectory(_tempPath);
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Usuwa tymczasowy katalog wraz z ewentualnymi plikami kopiami z Payloadu.
        /// </summary>
        internal static void Delete()
        {
            // Does nothing if the folder is already gone. The folder is not recreated, so GetItem
            // after Delete fails on writing.
            if (string.IsNullOrWhiteSpace(_tempPath) || !Directory.Exists(_tempPath))
            {
                return;
            }

            Directory.Delete(_tempPath, true);
        }

        /// <summary>
        /// Kopiuje plik z Payloadu do podkatalogu tymczasowego katalogu.
        /// </summary>
        /// <param name="payloadItemName">Względny adres pliku w Payloadzie, oddzielony kropkami.</param>
        internal static string GetItem(string payloadItemName)
        {
            // The dotted name is used as a plain file name in the folder. A second call returns
            // the existing copy without extracting again.
            var filePath = Path.Combine(_tempPath, payloadItemName);
            if (File.Exists(filePath))
            {
                return filePath;
            }

            // A missing item throws QuickInstallerException from the resource lookup.
            var stream = Payload.GetItemStream(payloadItemName);
            if (stream != null)
            {
                using (var file = File.Create(filePath))
                {
                    stream.CopyTo(file);
                }
                stream.Dispose();
                return filePath;
            }

            return string.Empty;
        }

        #endregion Methods
    }
}
