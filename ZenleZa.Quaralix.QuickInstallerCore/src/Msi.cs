/*
 * Declares two Windows Installer (msi.dll) entry points and the install-state codes that go with
 * them. MsiGetProductCode writes into a caller-supplied StringBuilder. MsiGetComponentPath writes
 * into sbPath, and sizeBuf is passed by reference as the buffer size.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Import funkcji z biblioteki msi.dll.
    /// </summary>
    internal class Msi
    {
        #region Enums

        /// <summary>
        /// Negative members are error or unknown states; zero and above describe how the item is
        /// present.
        /// </summary>
        public enum MSI_INSTALLSTATE : long
        {
            INSTALLSTATE_NOTUSED = -7,
            INSTALLSTATE_BADCONFIG = -6,
            INSTALLSTATE_INCOMPLETE = -5,
            INSTALLSTATE_SOURCEABSENT = -4,
            INSTALLSTATE_MOREDATA = -3,
            INSTALLSTATE_INVALIDARG = -2,
            INSTALLSTATE_UNKNOWN = -1,
            INSTALLSTATE_BROKEN = 0,
            /// <summary>
            /// ADVERTISED and REMOVED share the value 1, so converting 1 back to a name cannot tell
            /// them apart.
            /// </summary>
            INSTALLSTATE_ADVERTISED = INSTALLSTATE_REMOVED,
            INSTALLSTATE_REMOVED = 1,
            INSTALLSTATE_ABSENT = 2,
            INSTALLSTATE_LOCAL = 3,
            INSTALLSTATE_SOURCE = 4,
            INSTALLSTATE_DEFAULT = 5
        }

        #endregion Enums

        #region DLL Imports

        /// <summary>
        /// CharSet.Auto binds the Unicode export on Windows. SetLastError lets
        /// Marshal.GetLastWin32Error be read after the call.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern long MsiGetProductCode(string strComponent, StringBuilder sbProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint MsiGetComponentPath(string szProduct, string szComponent, StringBuilder sbPath, ref long sizeBuf);

        #endregion DLL Imports
    }
}
