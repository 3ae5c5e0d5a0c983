/*
 * Holds the settings the installer shows and uses: texts, shortcut flags, product switches,
 * package, logo and licence paths, and assembly metadata. LoadOrCreate builds a config with
 * resource defaults and overlays values from an XML payload item when one exists. It then loads
 * the licence text and logo named there, and adjusts the welcome text for uninstall or a missing
 * package. Setters raise PropertyChanged for data binding. The five Assembly* properties read and
 * write the shared AssemblyInfo object and also signal HasAssemblyInfo.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
	public class InstallationConfig : INotifyPropertyChanged
	{
		private bool _alfa;
		private Xml.AssemblyInfo _assemblyInfo;
		/// <summary>
		/// Both shortcut flags default to true, so a config without those elements creates both
		/// kinds of shortcut.
		/// </summary>
		private bool _createDesktopShortcut = true;
		private bool _createStartMenuShortcut = true;
		private bool _kip2;
		private string _licencePath = string.Empty;
		private string _logoPath;
		private string _outputFilePath;
		private string _packagePath;
		private string _providerInfo;
		private bool _requireRestart;
		private string _title;
		private string _welcomeText;

		/// <summary>
		/// Nobody can be subscribed yet, so setting values here raises events to no one.
		/// AssemblyInfo must be non-null, because the Assembly* getters and setters dereference it.
		/// </summary>
		internal InstallationConfig()
		{
			this.PackagePath = null;
			this.Title = Resources.Tytul;
			this.WelcomeText = Resources.TekstPowitalny;
			this.ProviderInfo = Resources.DostawcaInfo;
			this.Logo = null;
			this.AssemblyInfo = new Xml.AssemblyInfo();
		}


		public bool Alfa
		{
			get { return this._alfa; }
			set
			{
				this._alfa = value;
				this.OnPropertyChanged("Alfa");
			}
		}


		public string AssemblyCompany
		{
			get { return this._assemblyInfo.Company; }
			set
			{
				this._assemblyInfo.Company = value;
				this.OnPropertyChanged("AssemblyCompany");
				this.OnPropertyChanged("HasAssemblyInfo");
			}
		}


		public string AssemblyCopyright
		{
			get { return this._assemblyInfo.Copyright; }
			set
			{
				this._assemblyInfo.Copyright = value;
				this.OnPropertyChanged("AssemblyCopyright");
				this.OnPropertyChanged("HasAssemblyInfo");
			}
		}


		public string AssemblyFileVersion
		{
			get { return this._assemblyInfo.FileVersion; }
			set
			{
				this._assemblyInfo.FileVersion = value;
				this.OnPropertyChanged("AssemblyFileVersion");
				this.OnPropertyChanged("HasAssemblyInfo");
			}
		}


		/// <summary>
		/// Only an "AssemblyInfo" notification is raised when the object is replaced. The Assembly*
		/// and HasAssemblyInfo names are signalled only by the individual setters.
		/// </summary>
		internal Xml.AssemblyInfo AssemblyInfo
		{
			get { return this._assemblyInfo; }
			set
			{
				this._assemblyInfo = value;
				this.OnPropertyChanged("AssemblyInfo");
			}
		}


		public string AssemblyProduct
		{
			get { return this._assemblyInfo.Product; }
			set
			{
				this._assemblyInfo.Product = value;
				this.OnPropertyChanged("AssemblyProduct");
				this.OnPropertyChanged("HasAssemblyInfo");
			}
		}


		public string AssemblyVersion
		{
			get { return this._assemblyInfo.Version; }
			set
			{
				this._assemblyInfo.Version = value;
				this.OnPropertyChanged("AssemblyVersion");
				this.OnPropertyChanged("HasAssemblyInfo");
			}
		}


		public bool CreateDesktopShortcut
		{
			get { return this._createDesktopShortcut; }
			set
			{
				this._createDesktopShortcut = value;
				this.OnPropertyChanged("CreateDesktopShortcut");
			}
		}


		public bool CreateMenuStartShortcut
		{
			get { return this._createStartMenuShortcut; }
			set
			{
				this._createStartMenuShortcut = value;
				this.OnPropertyChanged("CreateMenuStartShortcut");
			}
		}


		/// <summary>
		/// True when any of the five assembly fields holds non-whitespace text. For example, with
		/// only AssemblyVersion set to "1.0" the result is true.
		/// </summary>
		public bool HasAssemblyInfo
		{
			get
			{
				return
					!string.IsNullOrWhiteSpace(this.AssemblyCompany) ||
					!string.IsNullOrWhiteSpace(this.AssemblyCopyright) ||
					!string.IsNullOrWhiteSpace(this.AssemblyFileVersion) ||
					!string.IsNullOrWhiteSpace(this.AssemblyProduct) ||
						!string.IsNullOrWhiteSpace(this.AssemblyVersion);
			}
		}


		public bool KiP2
		{
			get { return this._kip2; }
			set
			{
				this._kip2 = value;
				this.OnPropertyChanged("KiP2");
			}
		}


		public string LicencePath
		{
			get { return this._licencePath; }
			set
			{
				this._licencePath = value;
				this.OnPropertyChanged("LicencePath");
			}
		}


		/// <summary>
		/// LicenceText and Logo are set only by the load methods and raise no change event. They
		/// keep their earlier values when the named payload item is missing.
		/// </summary>
		public string LicenceText { get; private set; }


		public BitmapImage Logo { get; private set; }


		public string LogoPath
		{
			get { return this._logoPath; }
			set
			{
				this._logoPath = value;
				this.OnPropertyChanged("LogoPath");
			}
		}


		public string PackagePath
		{
			get { return this._packagePath; }
			set
			{
				this._packagePath = value;
				this.OnPropertyChanged("PackagePath");
			}
		}


		public string PlikWynikowy
		{
			get { return this._outputFilePath; }
			set
			{
				this._outputFilePath = value;
				this.OnPropertyChanged("PlikWynikowy");
			}
		}


		public string ProviderInfo
		{
			get { return this._providerInfo; }
			set
			{
				this._providerInfo = value;
				this.OnPropertyChanged("ProviderInfo");
			}
		}


		public bool RequireRestart
		{
			get { return this._requireRestart; }
			set
			{
				this._requireRestart = value;
				this.OnPropertyChanged("RequireRestart");
			}
		}


		/// <summary>
		/// Shortcuts raises no change notification, unlike the other settable properties.
		/// </summary>
		public Xml.Skrot[] Shortcuts { get; set; }


		public string Title
		{
			get { return this._title; }
			set
			{
				this._title = value;
				this.OnPropertyChanged("Title");
			}
		}


		public string WelcomeText
		{
			get { return this._welcomeText; }
			set
			{
				this._welcomeText = value;
				this.OnPropertyChanged("WelcomeText");
			}
		}

		/// <summary>
		/// Returns the defaults when the payload has no item at path. The licence and logo are
		/// loaded after the XML because their paths come from it. The missing-package text is set
		/// last, so it overrides the uninstall text.
		/// </summary>
		public static InstallationConfig LoadOrCreate(string path, bool uninstall)
		{
			var config = new InstallationConfig();

			var stream = Payload.GetItemStream(path);

			if (stream != null)
			{
				InstallationCfgXmlSerialization.LoadXml(stream, config);

				config.LoadLicenceFile(config.LicencePath);

				config.LoadLogoFile(config.LogoPath);

				stream.Dispose();
			}

			if (uninstall)
			{
				config.WelcomeText = Resources.TekstPowitalnyUninstall;
			}

			if (!config.ContainsPackage())
			{
				config.WelcomeText = Resources.TekstPowitalnyBrakPakietu;
			}

			return config;
		}

		public bool ContainsPackage()
		{
			// Requires both a non-blank path and a matching payload item.
			return !string.IsNullOrWhiteSpace(this.PackagePath) && Payload.HasItem(this.PackagePath);
		}

		/// <summary>
		/// Reloads from the current LicencePath so that a changed path takes effect; LoadLogoFile
		/// does the same for LogoPath.
		/// </summary>
		public void LoadLicenceFile()
		{
			LoadLicenceFile(this.LicencePath);
		}

		public void LoadLogoFile()
		{
			LoadLogoFile(this.LogoPath);
		}

		#region Private Methods

		/// <summary>
		/// Returns null when the item is missing or its stream is null.
		/// </summary>
		internal static BitmapImage LoadBitmapImage(string plik)
		{
			if (Payload.HasItem(plik))
			{
				using var stream = Payload.GetItemStream(plik);

				if (stream != null)
				{
					var image = new BitmapImage();
					image.BeginInit();
					// OnLoad decodes the whole stream during EndInit, so the image stays usable
					// after the using declaration disposes the stream on return.
					image.CacheOption = BitmapCacheOption.OnLoad;
					image.StreamSource = stream;
					image.EndInit();
					return image;
				}
			}
			return null;
		}

		private static string LoadLicenceText(string plik)
		{
            return Payload.GetItemAsText(plik);
        }

		/// <summary>Sets new value to LicenceText. If file under the licenceFile exists, loads it.</summary>
		private void LoadLicenceFile(string newLicenceFile)
		{
			if (Payload.HasItem(newLicenceFile))
			{
				this.LicenceText = LoadLicenceText(newLicenceFile);
			}
		}

		/// <summary>Sets new value to Logo. If file under the logoFile exists, loads it.</summary>
		private void LoadLogoFile(string newLogoFile)
		{
			if (Payload.HasItem(newLogoFile))
			{
				this.Logo = LoadBitmapImage(newLogoFile);
			}
		}
		#endregion

		#region PropertyChanged members

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string name)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		#endregion
	}
}
