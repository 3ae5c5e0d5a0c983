/*
 * Wraps one database's package state for a selectable list. The constructor derives IsEnabled, the
 * starting check state and Description from the package flags and the mode. IsChecked raises
 * PropertyChanged so that a bound view can follow the user's choice.
 */
using System.ComponentModel;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
	public class DatabaseInfoWrapper : INotifyPropertyChanged
	{
		public DatabaseInfoWrapper(string name, bool hasPackage, bool hasPackageInDifferentVersion, string packageVersion, bool hasRequiredPackages, System.Version version, bool uninstallMode)
		{
			Name = name;
			this.HasPackage = hasPackage;
			this.HasPackageInDifferentVersion = hasPackageInDifferentVersion;
			this.PackageVersion = packageVersion;
			this.HasRequiredPackage = hasRequiredPackages;
			this.Version = version;

			if (uninstallMode)
			{	
				// In uninstall mode only databases that hold this package can be chosen, and they
				// start checked with an empty Description. Other databases say which other version
				// they hold, or that the package is absent.
				this._isChecked = this.IsEnabled = this.HasPackage;
				this.Description = this.HasPackage ? string.Empty : this.HasPackageInDifferentVersion ? string.Format(Resources.TekstZawieraRozwiazanieWWersji, this.PackageVersion) : Resources.TekstNieZawieraRozwiazania;
			}
			else
			{
				// In install mode the choice depends only on the required packages, not on whether
				// the package is already there. A database with both the package and its
				// prerequisites is still enabled and checked, and its Description says the package
				// is present.
				this._isChecked = this.IsEnabled = this.HasRequiredPackage;
				this.Description = this.HasPackage ? Resources.TekstZawieraRozwiazanie : this.HasPackageInDifferentVersion ? string.Format(Resources.TekstZawieraRozwiazanieWWersji, this.PackageVersion) : this.HasRequiredPackage ? string.Empty : Resources.TekstNieZawieraWymaganychPakietow;
			}
		}


		#region Fields

		private bool _isChecked;

		#endregion

		#region Properties

		public string Description { get; private set; }


		public bool HasPackage { get; private set; }


		public bool HasPackageInDifferentVersion { get; private set; }


		public string PackageVersion { get; private set; }


		public bool HasRequiredPackage { get; private set; }


		public bool IsChecked
		{
			get { return this._isChecked; }
			set
			{
				this._isChecked = value;
				this.OnPropertyChanged("IsChecked");
			}
		}


		public bool IsEnabled { get; private set; }


		public string Name { get; private set; }


		public System.Version Version { get; private set; }

		#endregion

		#region OnPropertyChanged members

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		#endregion

	}

}
