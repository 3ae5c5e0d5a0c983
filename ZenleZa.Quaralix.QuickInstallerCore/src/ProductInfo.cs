namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Wpis w spisie dostępnych produktów.
    /// </summary>
    internal record ProductInfo
    {
        #region Properties

        /// <summary>
        /// Pobiera unikalną nazwę produktu.
        /// </summary>
        internal string Name { get; set; }

        /// <summary>
        /// Pobiera kod komponentu programu InsLauncher.exe.
        /// </summary>
        internal string ComponentCode { get; set; }

        /// <summary>
        /// Pobiera nazwę produktu dla nazwy skrótu.
        /// </summary>
        internal string ShortcutProductName { get; set; }

        #endregion Properties
    }
}
