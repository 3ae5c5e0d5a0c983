using System.Runtime.InteropServices;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    internal partial class Shortcut
    {
        /// <summary>
        /// Klasa COM skrótu powłoki Windows, z której rzutowane są IShellLink i IPersistFile.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }
    }
}
