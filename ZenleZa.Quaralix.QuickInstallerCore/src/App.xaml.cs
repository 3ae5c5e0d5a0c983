/*
 * The program entry point chooses between a console install and the WPF installer window. `/bezUI`
 * selects console mode, `/bezPauzy` skips the final Enter prompt and `/odinstaluj` switches to
 * uninstalling. Before either mode starts, it requires the embedded config file, a distribution
 * package in that config and an installed product. Once the try block is entered, the finally
 * block deletes the temporary payload on every exit path, including early returns and caught
 * exceptions. In console mode it also pauses and frees the console there.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using ZenleZa.Quaralix.QuickInstallerCore.Xml;


namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Główny obiekt QuickInstallera.
    /// </summary>
    public partial class App
    {
        #region Zmienne lokalne

        /// <summary>
        /// Read by ShowErrorMessage to choose between console output and a message box, so it is
        /// assigned before any message can be shown.
        /// </summary>
        private static bool _consoleMode;
        private static bool _noConsolePause;

        #endregion

        #region Publiczne wywołania

        [STAThread]
        private static void Main(string[] args)
        {
            // Runs before the try block so that every later ShowErrorMessage and exception log has
            // its log path configured.
            InitializeLogger();

            // Enumerable.Contains compares strings exactly and case-sensitively, so "/BEZUI" or
            // "/bezUI:1" does not enable console mode.
            _consoleMode = args.Contains("/bezUI");

            _noConsolePause = args.Contains("/bezPauzy");

            try
            {
                if (_consoleMode)
                {
                    // The console must exist before the first ShowErrorMessage, since console mode
                    // writes messages there instead of showing a box.
                    AttachOrAllocConsole();
                }

                var configFileName = "konfiguracja.cfg";
                // Returning here still runs the finally block, so the payload is deleted and the
                // console is paused and freed.
                if (!Payload.HasItem(configFileName))
                {
                    ShowErrorMessage("Nie znaleziono pliku z konfiguracją instalatora.");
                    return;
                }
                bool uninstallMode = args.Contains("/odinstaluj");

                var cfg = InstallationConfig.LoadOrCreate(configFileName, uninstallMode);

				// Both checks must pass for either mode to start; the message at the product check
				// uses cfg.KiP2 to name which product is missing.
				if (cfg.ContainsPackage())
				{
					var launcherSupport = new LauncherSupport(cfg.DetermineProduct());
					if (!launcherSupport.IsProductInstalled())
					{
						ShowErrorMessage(cfg.KiP2 ? "Program ZenleZa Kadry i Płace 2 musi być zainstalowany." : "ZenleZa nexo musi być zainstalowane.");
						return;
					}
				}
				else
				{
					ShowErrorMessage("Nie znaleziono pakietu dystrybucyjnego z rozwiązaniem własnym.");
					return;
				}

				if (_consoleMode)
                {
					ZainstalujBezUI(args, cfg, uninstallMode);
				}
                else
                {
                App app = new App();
                // These handlers are registered only in UI mode; in console mode, errors reach
                // only the catch block below.
                UnhandledExceptions.HandleInCurrentDomain();
                UnhandledExceptions.HandleInWpfApp(app);

					MainWindow mainWindow = new MainWindow(uninstallMode) { Konfiguracja = cfg };
                    UruchomInstalator(app, mainWindow);
                }
            }
            catch (Exception ex)
            {
                // The message text is shown and logged at information level through
                // ShowErrorMessage, and then the full exception is logged.
                ShowErrorMessage($"Wystąpił błąd: {ex.Message}");
                Logger.LogException(ex);
            }
            finally
            {
                TemporaryPayload.Delete();

                if (_consoleMode)
                {
                    if (!_noConsolePause)
                    {
                        // Waiting before FreeConsole keeps a newly allocated console open so the
                        // user can read the output.
                        PauseConsole();
                    }
                    FreeConsole();
                }
            }
        }

        #endregion

        #region Metody prywatne

        private static void AttachOrAllocConsole()
        {
            // Attaches to the parent process's console. When there is none, for example when
            // started from Explorer, a new console is allocated.
            if (!NativeMethods.AttachConsole(NativeMethods.ATTACH_PARENT_PROCESS))
            {
                NativeMethods.AllocConsole();
            }
        }

        private static void FreeConsole()
        {
            NativeMethods.FreeConsole();
        }

        private static void InitializeLogger()
        {
            // Writes the log under the user's local application data, e.g.
            // LocalApplicationData\ZenleZa\QuickInstaller\QuickInstaller.log.
            Logger.ConfigureLog(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenleZa", "QuickInstaller", "QuickInstaller.log"));
        }

        private static void PauseConsole()
        {
            Console.Write("Press Enter to continue . . . ");
            Console.ReadLine();
        }

        /// <summary>
        /// Every message is logged, whichever output the current mode uses.
        /// </summary>
        private static void ShowErrorMessage(string komunikat)
        {
            if (_consoleMode)
            {
                Console.WriteLine(komunikat);
            }
            else
            {
                MessageBox.Show(komunikat, "QuickInstaller", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            Logger.LogInformation(komunikat);
        }

        private static void UruchomInstalator(App app, MainWindow window)
        {
            app.MainWindow = window;
            app.MainWindow.Show();
            // Run blocks until the application shuts down, so Main's finally block runs only after
            // the window closes.
            app.Run();
        }

        private static void ZainstalujBezUI(string[] args, InstallationConfig cfg, bool uninstallMode)
        {
            WindowlessInstallation.Execute(args, cfg, uninstallMode);
        }

        #endregion
    }
}
