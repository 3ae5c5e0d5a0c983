using System;
using System.Windows;
using System.Windows.Threading;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Zapewnia logowanie nieobsłużonych wyjątków występujących w aplikacji.
    /// </summary>
    internal static class UnhandledExceptions
    {
        #region Metody

        /// <summary>
        /// Dodaje logowanie wyjątków dla globalnej domeny <see cref="AppDomain" />.
        /// </summary>
        internal static void HandleInCurrentDomain()
        {
            // This handler only logs; the process still terminates after a domain-level unhandled
            // exception.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Dodaje logowanie wyjątków dla aplikacji WPF.
        /// </summary>
        /// <param name="app">Instancja <see cref="Application"/></param>
        internal static void HandleInWpfApp(Application app)
        {
            app.Dispatcher.UnhandledException += Dispatcher_UnhandledException;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so a thrown value that is not an Exception is
            // skipped and not logged.
            if (e.ExceptionObject is Exception ex)
            {
                Logger.LogException(ex);
            }
        }
        
        private static void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.LogException(e.Exception);
            // Setting Handled keeps the WPF application running after the exception is logged
            // instead of letting it end the process.
            e.Handled = true;
        }

        #endregion
    }
}
