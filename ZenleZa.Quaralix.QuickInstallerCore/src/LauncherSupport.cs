/*
 * Creates and removes launcher shortcuts for a package's scenarios. The launcher's folder is found
 * through Windows Installer from the product's component code. Each shortcut runs the launcher exe
 * with an argument made of the shortcut product name and the scenario joined by '/'. Icons from
 * the payload are copied into a per-package folder under the common application data folder. Each
 * public shortcut method returns a multi-line text report of what succeeded, or a single reason
 * why nothing was done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    internal class LauncherSupport
    {
        private const string InsLauncherExe = "InsLauncher.exe";
        private readonly ProductInfo _productInfo;
        /// <summary>
        /// Caches the icon folder path, computed on first use from the first package name passed
        /// in. Later calls with another name still get that first folder.
        /// </summary>
        private string _icoFolderPath;

        public LauncherSupport(Product product)
        {
            _productInfo = KnownProducts.GetProductInfo(product);
        }

        public string CreateShortcuts(IEnumerable<ShortcutCfg> shortcutCfgs, string packageName)
		{
			// The product check comes first, so a missing product is reported even when
			// packageName is blank.
			if (!IsProductInstalled())
                return $"Musi być zainstalowany program {GetProductName()}. Skrót nie został utworzony.";
			if (string.IsNullOrWhiteSpace(packageName))
				return "Nie podano nazwy pakietu potrzebnej do utworzeniu folderu zawierającego ikony rozszerzenia.";

			var result = new StringBuilder();
			foreach (var config in shortcutCfgs)
			{
				var insLauncherFullPath = this.GetInsLauncherFullPath();
				// The quotes keep the argument whole when the scenario name has spaces; for
				// product P and scenario "Scenario one" this gives "P/Scenario one".
				var commandLineArgs = $"\"{this.GetShortcutProductName()}/{config.ScenarioName}\"";
				string iconPath;
				// The launcher exe itself serves as the icon when the shortcut names no icon file
				// or the payload lacks it.
				if (string.IsNullOrWhiteSpace(config.Shortcut?.PlikIkony) || !Payload.HasItem(config.Shortcut.PlikIkony))
				{
					iconPath = insLauncherFullPath;
				}
				else
				{
					var tempIcon = TemporaryPayload.GetItem(config.Shortcut.PlikIkony);
					iconPath = Path.Combine(this.GetIcoFolderPath(packageName), Path.GetFileName(tempIcon));
					// An existing icon with the same file name is kept rather than overwritten.
					if (!File.Exists(iconPath))
					{
						File.Copy(tempIcon, iconPath);
					}
				}

				if (config.CreateOnDesktop)
				{
					// Icon index 0 selects the first icon in the file. A failed creation adds no
					// line, so the report lists only successes.
					if (Shortcut.CreateDesktopShortcut(
						config.ScenarioName, 
						config.Shortcut?.Opis ?? config.ScenarioName,
						insLauncherFullPath, 
						iconPath, 
						0, 
						new string[]{ commandLineArgs }))
					{
						result.AppendLine($"Skrót dla \"{config.ScenarioName}\" został utworzony na pulpicie.");
					}
				}

				if (config.CreateInStartMenu)
				{
					if (Shortcut.CreateStartMenuShortcut(
						this.GetShortcutProductName(), 
						config.ScenarioName, 
						config.Shortcut?.Opis ?? config.ScenarioName, 
						insLauncherFullPath, 
						iconPath, 
						0, 
						new string[] { commandLineArgs }))
					{
						result.AppendLine($"Skrót dla \"{config.ScenarioName}\" został utworzony w menu Start.");
					}
				}
			}
			return result.ToString();
		}

		public string GetInsLauncherFullPath()
		{
			return Path.Combine(this.GetInstallPath(), InsLauncherExe);
		}

		public string GetInstallPath()
		{
            return GetInstallPath(GetComponentCodeInsLauncher());
		}

		public string GetProductName()
		{
            return _productInfo.Name;
		}

		public string GetShortcutProductName()
		{
            return _productInfo.ShortcutProductName;
		}

		public bool IsProductInstalled()
		{
            return IsProductInstalled(GetComponentCodeInsLauncher());
		}

		public string RemoveShortcuts(IEnumerable<ShortcutCfg> shortcutCfgs, string packageName)
        {
			// Installation is judged here only by a non-blank path, without the folder-exists
			// check that IsProductInstalled adds.
			var path = this.GetInstallPath();
			if (string.IsNullOrWhiteSpace(path))
				return "Musi być zainstalowany program " + GetProductName() + ". Skrót nie został usunięty.";
			if (string.IsNullOrWhiteSpace(packageName))
				return "Nie podano nazwy pakietu potrzebnej do usunięcia folderu zawierającego ikony rozszerzenia.";

			var result = new StringBuilder();
			foreach (var config in shortcutCfgs)
			{
				var name = config.ScenarioName;
				var launcherPath = Path.Combine(path, InsLauncherExe);
				// Shortcuts to remove are identified by the launcher path together with this
				// product/scenario text.
				var commandLineArgs = string.Join("/", GetShortcutProductName(), name);


				if (config.CreateOnDesktop)
				{
					if (Shortcut.RemoveDesktopShortcut(launcherPath, commandLineArgs))
					{
						result.AppendLine($"Skrót dla \"{name}\" został usunięty z pulpitu.");
					}
				}
				if (config.CreateInStartMenu)
				{
					if (Shortcut.RemoveStartMenuShortcut(
						GetShortcutProductName(), 
                        launcherPath,
						commandLineArgs)
						) 
					{
						result.AppendLine($"Skrót dla \"{name}\" został usunięty z menu Start.");
					}
				}
			}
			
			return result.ToString();
		}

        private static string GetInstallPath(string componentCode)
		{
			// 39 characters hold a braced GUID of 38 characters plus the terminating null.
			var productCode = new StringBuilder(39);
			// The return code is discarded; the result rests on the component state checked below.
			_ = Msi.MsiGetProductCode(componentCode, productCode);

			const long maxDirLen = 2048;
			long dirLen = maxDirLen;
			var path = new StringBuilder((int)dirLen);
			// dirLen passes in the buffer size by reference. Only a local install state yields a
			// path. That path is the component's key file, so GetDirectoryName turns it into the
			// install folder.
			var componentState = Msi.MsiGetComponentPath(productCode.ToString(), componentCode, path, ref dirLen);
			if ((long)Msi.MSI_INSTALLSTATE.INSTALLSTATE_LOCAL == componentState)
			{
				return Path.GetDirectoryName(path.ToString());
			}
			else
			{
				return null;
			}
		}

        /// <summary>
        /// Counts as installed only when a path was found and the folder exists on disk.
        /// </summary>
        private static bool IsProductInstalled(string componentCode)
        {
            var installPath = GetInstallPath(componentCode);

            if (!string.IsNullOrEmpty(installPath) && Directory.Exists(installPath))
                return true;

            return false;
        }

		private string GetComponentCodeInsLauncher()
		{
            return _productInfo.ComponentCode;
        }

		private string GetIcoFolderPath(string packageName)
		{
			if (string.IsNullOrEmpty(this._icoFolderPath))
			{
				// CreateDirectory also creates missing parent folders. For example, packageName
				// Ext ends in ...\Rozszerzenia\Ext\ico under the common application data folder.
				this._icoFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenleZa", "Rozszerzenia",  packageName, "ico");
				if (!Directory.Exists(this._icoFolderPath))
				{
					Directory.CreateDirectory(this._icoFolderPath);
				}
			}
			
			return this._icoFolderPath;
		}

	}
}
