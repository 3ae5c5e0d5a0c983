/*
 * Creates and removes Windows .lnk shortcuts on the desktop and in a per-product Start Menu
 * folder, using the IShellLink COM interface and IPersistFile. Creation first asks ShortcutExists
 * whether a link with the same target and arguments already exists under the name or one of its
 * numbered variants. If none does, CreateShortcut fills an IShellLink and saves it under a name
 * that GetLinkUniqueFilename reserves beforehand. Removal loads every .lnk in a folder and deletes
 * those whose target matches and whose arguments contain the given text. Failures while handling a
 * single link are swallowed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.InteropServices.ComTypes;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Klasa służąca do tworzenia skrótów.
    /// </summary>
    internal partial class Shortcut
    {
        private const string extLink = ".lnk";

        /// <summary>
        /// Tworzy skrót na pulpicie.
        /// </summary>
        public static bool CreateDesktopShortcut(string name, string description, string target, string iconPath, int icon, params string[] args)
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // A link with this name, or a numbered one, with this target and arguments counts as
            // success, so no duplicate is made. A same-named link with a different target leads
            // CreateShortcut to a numbered name.
            if (ShortcutExists(desktop, name, target, args))
            {
                return true;
            }

            return CreateShortcut(desktop, name, description, target, iconPath, icon, args);
        }

        /// <summary>
        /// Tworzy skrót w menu start.
        /// </summary>
        public static bool CreateStartMenuShortcut(string product, string name, string description, string target, string iconPath, int icon, params string[] args)
        {
            // Existence is checked before the folder is created; a missing folder makes
            // ShortcutExists return false at once.
            var startMenu = GetStartMenuFolder(product);
            if (ShortcutExists(startMenu, name, target, args))
            {
                return true;
            }

            // CreateDirectory builds the whole chain, including the Programs\ZenleZa level, if it
            // is missing.
            if (!Directory.Exists(startMenu))
            {
                Directory.CreateDirectory(startMenu);
            }

            return CreateShortcut(startMenu, name, description, target, iconPath, icon, args);
        }

        /// <summary>
        /// Checks the file named name plus ".lnk" and then the numbered names that
        /// GetLinkUniqueFilename gives, up to the first one missing. The target and the space-joined
        /// arguments must both match, ignoring case. Any COM or load failure counts as absent, and
        /// values longer than 1024 characters are cut off.
        /// </summary>
        private static bool ShortcutExists(string path, string name, string target, string[] args)
        {
            // Null or empty args become an empty string, the same value a link saved without
            // SetArguments reports.
            var arguments = args != null && args.Length > 0 ? string.Join(" ", args) : string.Empty;

            // cnt 0 checks "name.lnk", cnt 1 checks "name (1).lnk", and so on. The loop ends only
            // at the first missing file or at a match, so a gap in the numbering hides any later
            // links.
            for (UInt32 cnt = 0; ; ++cnt)
            {
                var link = Path.Combine(path, string.Join(string.Empty, name, cnt == 0 ? string.Empty : $" ({cnt})", extLink));
                if (!File.Exists(link))
                {
                    return false;
                }

                var fPath = new StringBuilder(1024);
                var linkArguments = new StringBuilder(1024);
                // A link that fails to load or read is passed over and the next number is tried.
                try
                {
                    var sl = new ShellLink() as IShellLink;
                    var pf = sl as IPersistFile;
                    pf.Load(link, 0);

                    var findData = new WIN32_FIND_DATAW();
                    sl.GetPath(fPath, fPath.Capacity, out findData, 0);
                    sl.GetArguments(linkArguments, linkArguments.Capacity);
                    if (string.Equals(target, fPath.ToString(), StringComparison.OrdinalIgnoreCase) && string.Equals(arguments, linkArguments.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Link to strony, gdzie występują skróty Windows.
        /// https://learn.microsoft.com/en-us/windows/win32/api/shlobj_core/nf-shlobj_core-shgetfolderpatha
        /// </summary>
        /// <returns>Ścieżka do skrótów menu start.</returns>
        private static string GetStartMenuFolder(string product)
        {
            var userStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            // The match is exact and case-sensitive, so any other value, including "Nexo", gets
            // the Navireo folder.
            var productName = product == "nexo" ? "ZenleZa nexo" : "Navireo";
            // For "nexo" this gives <user Start Menu>\Programs\ZenleZa\ZenleZa nexo.
            return Path.Combine(userStartMenu, @"Programs", "ZenleZa", productName);
        }

        private static bool CreateShortcut(string locationPath, string name, string description, string target, string iconPath, int icon, params string[] args)
        {
            try
            {
                var sl = new ShellLink() as IShellLink;
                sl.SetPath(target);
                // The working directory is the target's folder, e.g. C:\App\run.exe gives C:\App.
                sl.SetWorkingDirectory(Path.GetDirectoryName(target));

                if (args.Length != 0)
                {
                    // The arguments are joined with single spaces, the same form ShortcutExists
                    // compares against.
                    sl.SetArguments(string.Join(" ", args));
                }

                if (!string.IsNullOrWhiteSpace(description))
                {
                    sl.SetDescription(description);
                }

                // A negative index leaves the default icon. Otherwise the icon at that index comes
                // from iconPath, or from the target itself when iconPath is null.
                if (icon >= 0)
                {
                    sl.SetIconLocation(iconPath ?? target, icon);
                }

                var pf = sl as IPersistFile;
                // The name is reserved as an empty file first; Save then writes the link over it.
                var linkName = GetLinkUniqueFilename(name, locationPath);
                pf.Save(linkName, false);
                return true;
            }
            catch
            {
                // Any failure, including an IOException thrown from GetLinkUniqueFilename, becomes
                // false.
                return false;
            }
        }

        /// <summary>
        /// Reserves a name by creating an empty file with CreateNew, so a concurrent writer cannot
        /// take it. Tries "App.lnk", then "App (1).lnk", "App (2).lnk", and so on. A create
        /// that another writer won moves on to the next number; any other failure, e.g. a name with
        /// a character not allowed in file names, is thrown.
        /// </summary>
        private static string GetLinkUniqueFilename(string baseName, string path)
        {
            string filename = null;
            string filenamePath = null;

            UInt32 cnt = 0;

            while (true)
            {
                var brackets = cnt == 0 ? string.Empty : $" ({cnt})";
                filename = string.Join(string.Empty, baseName, brackets, extLink);
                filenamePath = Path.Combine(path, filename);

                if (!File.Exists(filenamePath))
                {
                    try
                    {
                        // CreateNew fails if the file appeared between the Exists check and this
                        // call; the filter below then treats that as a lost race.
                        using (var fileStream = File.Open(filenamePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                        }

                        break;
                    }
                    catch (IOException) when (File.Exists(filenamePath))
                    {
                    }
                }

                // Reached both when the name was already taken and when another writer created it
                // during the attempt.
                ++cnt;
            }

            return filenamePath;
        }

        /// <summary>
        /// Returns false only when the Start Menu folder is missing; otherwise it returns
        /// RemoveShortcut's result, which is true.
        /// </summary>
        internal static bool RemoveStartMenuShortcut(string product, string target, string arg)
        {
            var startMenu = GetStartMenuFolder(product);

            if (!Directory.Exists(startMenu))
            {
                return false;
            }

            return RemoveShortcut(startMenu, target, arg);
        }

        internal static bool RemoveDesktopShortcut(string target, string arg)
        {
            return RemoveShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), target, arg);
        }

        /// <summary>
        /// Deletes every matching .lnk, not just the first. The target is compared ignoring case,
        /// and arg only has to appear somewhere in the lower-cased arguments, e.g. "-p x" matches
        /// "-a -p x". An empty arg matches every link with that target. Errors on a single file are
        /// ignored.
        /// </summary>
        private static bool RemoveShortcut(string path, string target, string arg)
        {
            var foundShortcuts = Directory.GetFiles(path, "*.lnk");

            foreach (var filePath in foundShortcuts)
            {
                var fPath = new StringBuilder(1024);
                var linkArguments = new StringBuilder(1024);

                try
                {
                    var sl = new ShellLink() as IShellLink;
                    var pf = sl as IPersistFile;
                    pf.Load(filePath, 0);

                    var findData = new WIN32_FIND_DATAW();
                    sl.GetPath(fPath, fPath.Capacity, out findData, 0);
                    sl.GetArguments(linkArguments, linkArguments.Capacity);

                    if (string.Compare(target, fPath.ToString(), true) == 0 && linkArguments.ToString().ToLower().Contains(arg.ToLower()))
                    {
                        File.Delete(filePath);
                    }
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// Interfejs COM służący do manipulowania skrótami
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLink
        {
            /// <summary>
            /// The methods must stay in this order, since COM calls go by vtable slot and not by
            /// name.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, out WIN32_FIND_DATAW pfd, int fFlags);

            void GetIDList(out IntPtr ppidl);

            void SetIDList(IntPtr pidl);

            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);

            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);

            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);

            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);

            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);

            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);

            void GetHotkey(out short pwHotkey);

            void SetHotkey(short wHotkey);

            void GetShowCmd(out int piShowCmd);

            void SetShowCmd(int iShowCmd);

            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);

            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);

            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);

            void Resolve(IntPtr hwnd, int fFlags);

            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// Receives GetPath's find data as its out parameter. CharSet.Auto makes the string fields
        /// Unicode on Windows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WIN32_FIND_DATAW
        {
            public uint dwFileAttributes;
            public long ftCreationTime;
            public long ftLastAccessTime;
            public long ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;

            /// <summary>
            /// ByValTStr embeds the string as a fixed buffer of SizeConst characters inside the
            /// struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }
    }
}
