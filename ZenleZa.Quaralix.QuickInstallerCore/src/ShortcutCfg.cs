/*
 * Holds one scenario's shortcut settings: whether to create it on the desktop and in the Start
 * Menu, plus the icon shown for it. The setters raise PropertyChanged with the property's name, so
 * a WPF binding can follow changes. The constructor's assignments raise it too, before any handler
 * could be attached. Icon is resolved lazily and cached. It uses the shortcut's own icon file when
 * one is named and loads, and otherwise the embedded product icon.
 */
using System.ComponentModel;
using System;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using ZenleZa.Quaralix.QuickInstallerCore.Xml;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Klasa zawierająca konfigurację tworzenia skrótu dla pojedynczego aplikacji (z poziomu konfiguracji scenariuszów z pliku instalacyjnego).
    /// </summary>
    public class ShortcutCfg : INotifyPropertyChanged
    {
        private bool _createInStartMenu;
        private bool _createOnDesktop;
        private ImageSource _icon;
        private ImageSource _nexoIcon;
        private string _scenarioName;

        /// <summary>
        /// The values go through the property setters, so they are stored the same way a later
        /// change would be.
        /// </summary>
        public ShortcutCfg(string scenarioName, Skrot shortcut, bool createOnDesktop, bool createInStartMenu)
        {
            ScenarioName = scenarioName;
            Shortcut = shortcut;
            CreateOnDesktop = createOnDesktop;
            CreateInStartMenu = createInStartMenu;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool CreateInStartMenu
        {
            get
            {
                return _createInStartMenu;
            }
            set
            {
                _createInStartMenu = value;
                OnPropertyChanged(nameof(CreateInStartMenu));
            }
        }

        public bool CreateOnDesktop
        {
            get
            {
                return _createOnDesktop;
            }
            set
            {
                _createOnDesktop = value;
                OnPropertyChanged(nameof(CreateOnDesktop));
            }
        }

        /// <summary>
        /// Computed once and cached. Shortcut is get-only, so the cached value cannot go stale, and
        /// no PropertyChanged is raised for Icon.
        /// </summary>
        public ImageSource Icon
        {
            get
            {
                if (_icon is null)
                {
                    if (!string.IsNullOrWhiteSpace(Shortcut?.PlikIkony))
                    {
                        _icon = InstallationConfig.LoadBitmapImage(Shortcut.PlikIkony);
                    }
                    // This also covers a named icon file that LoadBitmapImage did not turn into an
                    // image, if it returned null.
                    if (_icon is null)
                    {
                        _icon = NexoIcon;
                    }
                }
                return _icon;
            }
        }

        public string ScenarioName
        {
            get
            {
                return _scenarioName;
            }
            set
            {
                _scenarioName = value;
                OnPropertyChanged(nameof(ScenarioName));
            }
        }

        /// <summary>
        /// Set only in the constructor and may be null; Icon reads it with ?. for that reason.
        /// </summary>
        public Skrot Shortcut { get; }

        private ImageSource NexoIcon
        {
            get
            {
                if (_nexoIcon is null)
                {
                    // Converts the embedded icon through a GDI bitmap handle into a WPF
                    // ImageSource. The result is cached, so the conversion runs once per instance;
                    // the handle and the bitmap are released right after it.
                    using (var bitmap = Resources.NexoIcon.ToBitmap())
                    {
                        // GetHbitmap creates a GDI bitmap that the garbage collector does not
                        // free, hence the DeleteObject call after the copy.
                        var ptr = bitmap.GetHbitmap();
                        _nexoIcon = Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        NativeMethods.DeleteObject(ptr);
                    }
                }
                return _nexoIcon;
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
