using System;
using System.Windows;
using System.Windows.Input;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Zapewnia zmianę kursora na oczekiwania na czas życia obiektu.
    /// </summary>
    internal sealed class WaitCursorInScope : IDisposable
    {
        #region Zmienne lokalne

        private readonly bool _force;

        private FrameworkElement _elem;
        private Cursor _originalCursor;

        #endregion

        #region Konstruktor

        /// <summary>
        /// Ustawia wymuszony kursor oczekiwania na przekazaną kontrolkę.
        /// </summary>
        /// <param name="elem">Instancja kontrolki</param>
        public WaitCursorInScope(FrameworkElement elem)
        {
            // The previous ForceCursor value is saved before it is overwritten so Dispose can
            // restore it. Forcing stops child elements' own cursors from hiding the wait cursor.
            _force = elem.ForceCursor;

            (_elem = elem).ForceCursor = true;

            _originalCursor = elem.Cursor;
            elem.Cursor = Cursors.Wait;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Czyści instancję obiektu.
        /// </summary>
        public void Dispose()
        {
            _elem.Cursor = _originalCursor;
            _elem.ForceCursor = _force;

            // Fields are cleared after restoring, so Dispose must be called only once.
            _elem = null;
            _originalCursor = null;
        }

        #endregion
    }
}
