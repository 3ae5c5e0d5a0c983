/*
 * Drives an Installer from a WPF window whose DataContext holds the installation config. Loading
 * builds the installer, reads the package version and shortcuts, then loads the databases. The
 * uninstall checkbox switches the installer's mode and reloads them. Run passes the checked and
 * enabled databases with the shortcut list to the installer, and installer messages are appended
 * to a list as they arrive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
	/// <summary>
	/// Kreator instalacji i odinstalowania pakietu: konfiguracja, wybór baz i skrótów, komunikaty instalatora.
	/// </summary>
	public partial class MainWindow : Window
	{
		#region Zmienne lokalne

		/// <summary>
		/// The mode given at construction, kept only to set the checkbox on load; _uninstallMode
		/// then follows the checkbox.
		/// </summary>
		private readonly bool _startUninstallMode;
		private bool _uninstallMode;
		private Installer _installer;
		private List<DatabaseInfoWrapper> _databases = new List<DatabaseInfoWrapper>();
		private List<ShortcutCfg> _shortcuts = new List<ShortcutCfg>();

		#endregion

		#region Konstruktor

		public MainWindow(bool uninstallMode)
		{
			InitializeComponent();
			_startUninstallMode = _uninstallMode = uninstallMode;
		}

		#endregion

		#region Właściwości

		/// <summary>
		/// The config must be assigned before the window loads; Window_Loaded reads it at once, and
		/// a null DataContext would throw there.
		/// </summary>
		public InstallationConfig Konfiguracja
		{
			get { return (InstallationConfig)DataContext; }
			set { DataContext = value; }
		}

		#endregion

		#region Metody prywatne

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			assemblyInfoPanel.Visibility = Konfiguracja.HasAssemblyInfo ? Visibility.Visible : Visibility.Collapsed;
			licenceText.Visibility = string.IsNullOrWhiteSpace(Konfiguracja.LicenceText) ? Visibility.Collapsed : Visibility.Visible;
			uninstallModeCheckBox.IsChecked = _startUninstallMode;

			// The deployer receives this window as the owner of its own dialogs.
			_installer = new Installer(Konfiguracja, _uninstallMode, this);
			_installer.Info += Installer_Info;

			using (new WaitCursorInScope(this))
			{
				var (wersja, skroty) = _installer.GetPackageInfo();
				// On the error marker the shortcut list stays empty but is still bound.
				if (wersja != Installer.GetPackageInfoErrorString)
				{
					_shortcuts = WindowlessInstallation.GetShortcutCfgs(skroty, Konfiguracja).ToList();
				}
				shortcutsList.ItemsSource = _shortcuts;

				LoadDatabases();
			}
		}

		private void LoadDatabases()
		{
			runButton.Content = _uninstallMode ? "Odinstaluj" : "Zainstaluj";
			databasesHeader.Text = _uninstallMode ? QuickInstallerCore.Resources.TekstWyboruBazPrzyOdinstalowywaniu : QuickInstallerCore.Resources.TekstWyboruBazPrzyInstalowaniu;
			// The list is rebuilt from the installer on each mode change, so checks made before
			// the switch are lost.
			_databases = _installer.WczytajBazy().ToList();
			databasesList.ItemsSource = _databases;
		}

		private void UninstallModeCheckBox_Click(object sender, RoutedEventArgs e)
		{
			_uninstallMode = uninstallModeCheckBox.IsChecked == true;
			_installer.ToggleUninstallMode(_uninstallMode);
			using (new WaitCursorInScope(this))
			{
				LoadDatabases();
			}
		}

		private void RunButton_Click(object sender, RoutedEventArgs e)
		{
			// A database counts only if checked and enabled, so a disabled row left checked is
			// skipped.
			var selected = _databases.Where(d => d.IsChecked && d.IsEnabled).Select(d => d.Name).ToList();
			if (selected.Count == 0)
			{
				MessageBox.Show(this, _uninstallMode ? QuickInstallerCore.Resources.TekstBleduNieWybranoZadnejBazyDoOdinstalowaniaPakietu : QuickInstallerCore.Resources.TekstBleduNieWybranoZadnejBazyDoInstalacjiPakietu,
					Konfiguracja.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			bool ok;
			using (new WaitCursorInScope(this))
			{
				bool removeFromDistributionDatabase = WindowlessInstallation.ShouldRemovePackageFromDistributionDatabase(selected, _installer);
				ok = _installer.DeployOrUndeploy(selected, removeFromDistributionDatabase, _shortcuts);
			}

			if (ok)
			{
				// After success both controls are hidden so the same run cannot start again; after
				// failure Run stays available for another try.
				runButton.HideAndDisable();
				uninstallModeCheckBox.HideAndDisable();
				if (Konfiguracja.RequireRestart)
				{
					MessageBox.Show(this, "Aby zakończyć, uruchom ponownie komputer.", Konfiguracja.Title, MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			else
			{
				runButton.ShowAndEnable();
			}
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Installer_Info(object sender, MessageEventArgs e)
		{
			// Empty shortcut summaries carry no information for the user.
			if (!string.IsNullOrWhiteSpace(e.Message))
			{
				// Trailing whitespace is dropped and the list scrolls to the newest line.
				infoList.Items.Add(e.Message.TrimEnd());
				infoList.ScrollIntoView(infoList.Items[infoList.Items.Count - 1]);
			}
		}

		#endregion
	}
}
