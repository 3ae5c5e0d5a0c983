/*
 * Runs a deploy or undeploy through PackageDeployerAdapter. It gets the package file from
 * TemporaryPayload, calls the adapter for the chosen databases, then creates or removes shortcuts
 * through LauncherSupport. Adapter status messages are forwarded to the Info event only while an
 * operation runs: the handler is attached before each adapter call and detached after it. The
 * product is fixed from the config when the adapter is created, while the uninstall mode can be
 * switched later and is passed on to the adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
	internal sealed class Installer
	{
		private readonly InstallationConfig _konfiguracja;
		private readonly PackageDeployerAdapter _adapter;
		private bool _uninstallMode;

		internal const string GetPackageInfoErrorString = "ERROR";

		internal Installer(InstallationConfig cfg, bool uninstall, Window window)
		{
			this._konfiguracja = cfg ?? throw new ArgumentNullException(nameof(cfg));
			this._uninstallMode = uninstall;

			this._adapter = new PackageDeployerAdapter(window, _konfiguracja.DetermineProduct(), this._uninstallMode);
		}

		public void ToggleUninstallMode(bool newValue)
		{
			this._uninstallMode = newValue;

			this._adapter.ToggleUninstallMode(newValue);
		}

		public event EventHandler<MessageEventArgs> Info;

		/// <summary>
		/// Throws when no database is selected, before any handler is attached or package is
		/// fetched. Shortcuts are handled only after the adapter call succeeds, and only for
		/// entries with at least one target. The closing summary is sent after the handler is
		/// detached.
		/// </summary>
		internal bool DeployOrUndeploy(IEnumerable<string> selectedDatabases, bool removeFromDistributionDatabase, IEnumerable<ShortcutCfg> shortcutsToCreateOrRemove)
		{
			if (selectedDatabases == null || !selectedDatabases.Any())
				throw new InvalidOperationException("Nie wybrano żadnej bazy");

			this._adapter.DeployerStatusChanged += Adapter_DeployerStatusChanged;

			var pakiet = TemporaryPayload.GetItem(this._konfiguracja.PackagePath);

			bool ok;
			var launcherSupport = new LauncherSupport(this._konfiguracja.DetermineProduct());

			try
			{
				if (_uninstallMode)
				{
					ok = this._adapter.Undeploy(pakiet, selectedDatabases, removeFromDistributionDatabase);
					if (ok && shortcutsToCreateOrRemove != null)
					{
						if (shortcutsToCreateOrRemove.Any(skrot => skrot.CreateOnDesktop || skrot.CreateInStartMenu))
						{
							// The package file name without its extension names the icon folder;
							// for example, a PackagePath of pkg\Ext.zip gives Ext.
							string wynikSkrotow = launcherSupport.RemoveShortcuts(shortcutsToCreateOrRemove.Where(skrot => skrot.CreateOnDesktop || skrot.CreateInStartMenu), System.IO.Path.GetFileNameWithoutExtension(this._konfiguracja.PackagePath));
							OnInfo(wynikSkrotow);
						}
					}
				}
				else
				{
					ok = this._adapter.Deploy(pakiet, selectedDatabases);
					if (ok && shortcutsToCreateOrRemove != null)
					{
						if (shortcutsToCreateOrRemove.Any(skrot => skrot.CreateOnDesktop || skrot.CreateInStartMenu))
						{
							string wynikSkrotow = launcherSupport.CreateShortcuts(shortcutsToCreateOrRemove.Where(skrot => skrot.CreateOnDesktop || skrot.CreateInStartMenu), System.IO.Path.GetFileNameWithoutExtension(this._konfiguracja.PackagePath));
							OnInfo(wynikSkrotow);
						}
					}
				}
			}
			finally
			{
				// finally detaches the handler even when the adapter or shortcut code throws, so a
				// later call does not forward each message twice.
				this._adapter.DeployerStatusChanged -= Adapter_DeployerStatusChanged;
			}

			if (ok)
			{
				OnInfo(_uninstallMode ? "Odinstalowywanie zakończone." : "Instalacja zakończona.");
			}
			else
			{
				OnInfo(_uninstallMode ? "Odinstalowywanie nie zostało ukończone." : "Instalacja nie została ukończona.");
			}

			return ok;
		}

		/// <summary>
		/// Gets the package through TemporaryPayload and asks the adapter for its version and
		/// shortcut names.
		/// </summary>
		internal (string Wersja, string[] Skroty) GetPackageInfo()
		{
			var pakiet = TemporaryPayload.GetItem(this._konfiguracja.PackagePath);

			return this._adapter.GetPackageInfo(pakiet);
		}

		internal void SetDeployParameters(DeployParameters deployParameters)
		{
			// The handler is attached only for the duration of the connection call, as in
			// DeployOrUndeploy.
			this._adapter.DeployerStatusChanged += Adapter_DeployerStatusChanged;

			this._adapter.SetServerConnectionParameters(deployParameters);

			this._adapter.DeployerStatusChanged -= Adapter_DeployerStatusChanged;
		}

		internal IEnumerable<DatabaseInfoWrapper> WczytajBazy()
		{
			var pakiet = TemporaryPayload.GetItem(this._konfiguracja.PackagePath);

			this._adapter.DeployerStatusChanged += Adapter_DeployerStatusChanged;

			// The adapter builds the DatabaseInfoWrapper list here, and its status messages reach
			// Info only between these two subscription lines.
			var databases = this._adapter.TryGetDatabaseInfos(pakiet);

			this._adapter.DeployerStatusChanged -= Adapter_DeployerStatusChanged;

			return databases;
		}

		private void Adapter_DeployerStatusChanged(object sender, MessageEventArgs e)
		{
			OnInfo(e.Message);
		}

		private void OnInfo(string message)
		{
			this.Info?.Invoke(this, new MessageEventArgs { Message = message });
		}
	}
}
