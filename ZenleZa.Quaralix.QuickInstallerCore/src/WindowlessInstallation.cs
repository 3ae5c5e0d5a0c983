/*
 * Performs an install or uninstall without a window. It reads a parameters file named by the
 * `/parametryInstalacji:` argument, then parses and validates it. It asks the Installer for
 * package info, builds shortcut configs and decides whether the package should leave the
 * distribution database. Finally it calls DeployOrUndeploy. Installer messages are echoed to the
 * console only while Execute runs. Any parameter error is printed and logged, and the method
 * returns without touching the installer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenleZa.Quaralix.QuickInstallerCore.Xml;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
	internal static class WindowlessInstallation
	{
		internal static void Execute(string[] args, InstallationConfig cfg, bool uninstallMode)
		{
			DeployParameters deployParams = GetDeployParameters(args);
			// A null result means the error was already printed and logged by GetDeployParameters.
			if (deployParams == null)
			{
				return;
			}

			var installer = new Installer(cfg, uninstallMode, null);
			installer.Info += OnInstallerInfo_ConsoleOnly;


            var (wersjaPakietu, skrotyPakietu) = installer.GetPackageInfo();

            // Comparing against the sentinel string detects a failed package read; in that case
            // nothing is deployed and no extra message is printed here.
            if (wersjaPakietu != Installer.GetPackageInfoErrorString)
			{
                // Pozyskiwanie danych konfiguracyjnych skrótu
				IEnumerable<ShortcutCfg> skroty = GetShortcutCfgs(skrotyPakietu, cfg);

				installer.SetDeployParameters(deployParams);
			
				bool removePackageFromDistDb = ShouldRemovePackageFromDistributionDatabase(deployParams.Databases, installer);

				installer.DeployOrUndeploy(deployParams.Databases, removePackageFromDistDb, skroty);
			}

			installer.Info -= OnInstallerInfo_ConsoleOnly;
		}

		/// <summary>
		/// One entry per package scenario, with the config's shortcut of the same scenario name and
		/// the config's default targets.
		/// </summary>
		internal static IEnumerable<ShortcutCfg> GetShortcutCfgs(string[] skrotyPakietu, InstallationConfig cfg)
		{
			// A scenario with no matching config shortcut, or a config with null Shortcuts, gets
			// null as its config shortcut. The match uses exact ordinal string equality.
			return skrotyPakietu.Length == 0
				? Enumerable.Empty<ShortcutCfg>()
				: skrotyPakietu.Select(sc => new ShortcutCfg(sc, cfg.Shortcuts?.FirstOrDefault(s => string.Equals(sc, s.NazwaScenariusza)), cfg.CreateDesktopShortcut, cfg.CreateMenuStartShortcut));
		}

		private static string ExtractArgValue(string[] args, string name)
		{
			string output = null;
			string argFullTag = $"/{name}:";
			// The first argument with the prefix wins, matched case-insensitively. For example,
			// /parametryInstalacji:"C:\p.txt" yields C:\p.txt. A missing argument yields null, and
			// an empty value yields "", which the caller rejects.
			string tmp = Array.Find(args, a => a.StartsWith(argFullTag, StringComparison.CurrentCultureIgnoreCase));
			if (tmp != null)
			{
				output = tmp.Substring(argFullTag.Length).Trim('"');
			}

			return output;
		}

		private static DeployParameters GetDeployParameters(string[] args)
		{
			string deployParametersFilePath = ExtractArgValue(args, "parametryInstalacji");
			if (string.IsNullOrWhiteSpace(deployParametersFilePath))
			{
				ShowErrorMessage("Nie podano ścieżki do pliku zawierającego parametry instalacji.");
				return null;
			}

			if (!File.Exists(deployParametersFilePath))
			{
				ShowErrorMessage($"Plik o podanej ścieżce nie istnieje: \"{deployParametersFilePath}\".");
				return null;
			}
			
			// The validator supplies the error text that is shown when the parsed parameters are
			// rejected.
			var deployParams = DeployParametersParser.Parse(File.ReadAllLines(deployParametersFilePath));
			if (!DeployParametersValidator.Validate(deployParams, out string errorText))
			{
				ShowErrorMessage(errorText);
				return null;
			}

			return deployParams;
		}

		private static void OnInstallerInfo_ConsoleOnly(object sender, MessageEventArgs e)
		{
			Console.WriteLine(e.Message);
		}

		/// <summary>
		/// Returns true only when no database outside the selection still has the package. For
		/// example, with A and B both holding it and only A selected, B blocks removal and the
		/// result is false. With no databases at all, it returns true.
		/// </summary>
		internal static bool ShouldRemovePackageFromDistributionDatabase(List<string> selectedDatabases, Installer installer) => !installer.WczytajBazy().Any(x => x.HasPackage && !selectedDatabases.Contains(x.Name));

		/// <summary>
		/// Unlike App.ShowErrorMessage, this always writes to the console and never shows a message
		/// box.
		/// </summary>
		private static void ShowErrorMessage(string message)
		{
			Console.WriteLine(message);
			Logger.LogInformation(message);
		}
	}
}
