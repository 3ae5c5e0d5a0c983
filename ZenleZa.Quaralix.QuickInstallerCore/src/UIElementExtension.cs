using System.Windows;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Klasa zawiera metody rozszerzające dla <see cref="UIElement"/>.
    /// </summary>
    internal static class UIElementExtension
    {
        #region Methods

        /// <summary>
        /// Ustawia widoczność elementu na <see cref="Visibility.Hidden"/> i wyłącza kontrolkę - <see cref="UIElement.IsEnabled"/> ustawiane na <see langword="false"/>.
        /// </summary>
        /// <param name="element">Kontrolka dla której ustawiane widoczność i dostępność.</param>
        public static void HideAndDisable(this UIElement element)
        {
            // Hidden keeps the element's layout space, unlike Collapsed. Disabling also stops it
            // taking focus and input.
            element.Visibility = Visibility.Hidden;
            element.IsEnabled = false;
        }

        /// <summary>
        /// Ustawia widoczność elementu na <see cref="Visibility.Visible"/> i włącza kontrolkę - <see cref="UIElement.IsEnabled"/> ustawiane na <see langword="true"/>.
        /// </summary>
        /// <param name="element">Kontrolka dla której ustawiane widoczność i dostępność.</param>
        public static void ShowAndEnable(this UIElement element)
        {
            // Reverses HideAndDisable. A Collapsed element also becomes Visible.
            element.Visibility = Visibility.Visible;
            element.IsEnabled = true;
        }

        #endregion Methods
    }
}
