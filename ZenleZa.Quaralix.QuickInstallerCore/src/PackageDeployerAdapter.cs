/*
 * Drives a deployer assembly that is stored as a byte array in the embedded resources and loaded
 * at run time, reaching it only through reflection. The assembly, its PackageDeployer.Deployer
 * type and a single instance of that type are each created lazily on first use and then cached.
 * Loading the assembly hooks AssemblyResolve, so its dependencies are looked up in the two product
 * install folders read at construction. Instance calls attach a PropertyChanged handler around the
 * call, so Status changes come out as DeployerStatusChanged. TryGetDatabaseInfos turns the strings
 * it gets back into DatabaseInfoWrapper objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Windows;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Interfejs do komunikacji CoreApp z PackageDeployerem.
    /// </summary>
    internal class PackageDeployerAdapter
    {
        #region Constant fields

        /// <summary>
        /// A string with more or fewer semicolon-separated fields than this is dropped by
        /// ParseDatabase.
        /// </summary>
        private const int DatabaseInfoPartsCount = 6;

        #endregion Constant fields

        #region Fields

        /// <summary>
        /// Read once in the constructor; LoadAssembly skips a null or empty path.
        /// </summary>
        private readonly string _nexoInstallationPath;
        private readonly string _nexoAlfaInstallationPath;
        private readonly Product _product;
        private readonly Window _window;

        /// <summary>
        /// Built on first access and reused afterwards, so the connection parameters set by
        /// SetServerConnectionParameters go to the same object that Deploy, Undeploy and
        /// TryGetDatabaseInfos use.
        /// </summary>
        private object _deployer;
        private Assembly _packageDeployer;

        private Type _typeDeployer;

        /// <summary>
        /// Sent to the deployer's TryGetDatabaseInfos and into each DatabaseInfoWrapper. It can be
        /// changed after construction through ToggleUninstallMode.
        /// </summary>
        private bool _uninstallMode;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Both install paths are filled here, before any assembly load, so they are ready when
        /// LoadAssembly needs them.
        /// </summary>
        internal PackageDeployerAdapter(Window window, Product product, bool uninstallMode)
        {
            _window = window;
            _product = product;
            _uninstallMode = uninstallMode;
            _nexoAlfaInstallationPath = new LauncherSupport(Product.NexoAlfa).GetInstallPath();
            _nexoInstallationPath = new LauncherSupport(Product.Nexo).GetInstallPath();
        }

        #endregion Constructors

        #region Events

        public event EventHandler<MessageEventArgs> DeployerStatusChanged;

        #endregion Events

        #region Properties

        private object Deployer
        {
            get
            {
                if (_deployer == null)
                {
                    // Single throws unless the type has exactly one public constructor. That
                    // constructor receives the window and the product's ToString text.
                    var constructor = TypeDeployer.GetConstructors().Single();
                    _deployer = constructor.Invoke(new object[] { _window, _product.ToString() });
                }

                return _deployer;
            }
        }

        private Assembly PackageDeployer
        {
            get
            {
                if (_packageDeployer == default)
                {
                    // The handler is added before Load, so dependencies requested later while the
                    // deployer's types are used go through LoadAssembly.
                    AppDomain.CurrentDomain.AssemblyResolve += LoadAssembly;

                    _packageDeployer = Assembly.Load(Resources.PackageDeployer);
                }

                return _packageDeployer;
            }
        }

        private Type TypeDeployer
        {
            get
            {
                if (_typeDeployer == default)
                {
                    // Looked up by full name. GetType returns null when the name is absent, and
                    // then the field stays default and the lookup repeats on the next access.
                    _typeDeployer = PackageDeployer.GetType("PackageDeployer.Deployer");
                }

                return _typeDeployer;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The handler is attached only for the length of the call, so status changes reach
        /// DeployerStatusChanged. It is detached also when the call throws.
        /// </summary>
        internal bool Deploy(string packageFilePath, IEnumerable<string> selectedDatabases)
        {
            // The cast throws InvalidCastException if the deployer does not implement
            // INotifyPropertyChanged.
            var notifyPropertyChanged = (INotifyPropertyChanged)Deployer;
            notifyPropertyChanged.PropertyChanged += Deployer_PropertyChanged;

            try
            {
                // An exception thrown inside Deploy arrives wrapped in TargetInvocationException.
                // The object result is unboxed, so a non-bool return throws InvalidCastException.
                return (bool)TypeDeployer.InvokeMember("Deploy", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, Deployer, new object[] { packageFilePath, selectedDatabases });
            }
            finally
            {
                notifyPropertyChanged.PropertyChanged -= Deployer_PropertyChanged;
            }
        }

        /// <summary>
        /// A static call, so no Deployer instance is created and no status events are raised. The
        /// package is first copied out of the payload into the temporary folder, and that file path
        /// is passed on. The reply tuple is reshaped into a named value tuple.
        /// </summary>
        internal (string Wersja, string[] Skroty) GetPackageInfo(string packageFilePath)
        {
            var packagePath = TemporaryPayload.GetItem(packageFilePath);
            var result = (Tuple<string, string[]>)TypeDeployer.InvokeMember("GetPackageInfo", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { packagePath });
            return (result.Item1, result.Item2);
        }

        internal void SetServerConnectionParameters(DeployParameters deployParameters)
        {
            ArgumentNullException.ThrowIfNull(deployParameters, nameof(deployParameters));

            var notifyPropertyChanged = (INotifyPropertyChanged)Deployer;
            notifyPropertyChanged.PropertyChanged += Deployer_PropertyChanged;

            // The four values are passed by position in this order.
            TypeDeployer.InvokeMember("SetServerConnectionParameters", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, Deployer, new object[] { deployParameters.SqlServer, deployParameters.WindowsAuthentication, deployParameters.User, deployParameters.Password });

            notifyPropertyChanged.PropertyChanged -= Deployer_PropertyChanged;
        }

        /// <summary>
        /// Only later TryGetDatabaseInfos and ParseDatabase calls see the new value; wrappers
        /// already built keep the value they got.
        /// </summary>
        internal void ToggleUninstallMode(bool newValue)
        {
            _uninstallMode = newValue;
        }

        internal IEnumerable<DatabaseInfoWrapper> TryGetDatabaseInfos(string packageFilePath)
        {
            var notifyPropertyChanged = (INotifyPropertyChanged)Deployer;
            notifyPropertyChanged.PropertyChanged += Deployer_PropertyChanged;
            // The current uninstall flag is passed along with the path.
            var values = (IEnumerable<string>)TypeDeployer.InvokeMember("TryGetDatabaseInfos", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, Deployer, new object[] { packageFilePath, _uninstallMode });
            notifyPropertyChanged.PropertyChanged -= Deployer_PropertyChanged;

            var databaseInfos = new List<DatabaseInfoWrapper>();

            // Both null and empty give an empty list, never null.
            if (values == null || !values.Any())
            {
                return databaseInfos;
            }

            foreach (var value in values)
            {
                // Malformed entries come back as null and are skipped, so the result can be
                // shorter than the input.
                var databaseInfo = ParseDatabase(value);
                if (databaseInfo != null)
                {
                    databaseInfos.Add(databaseInfo);
                }
            }

            return databaseInfos;
        }

        internal bool Undeploy(string packageFilePath, IEnumerable<string> selectedDatabases, bool removeFromDistributionDatabase)
        {
            var notifyPropertyChanged = (INotifyPropertyChanged)Deployer;
            notifyPropertyChanged.PropertyChanged += Deployer_PropertyChanged;

            try
            {
                // Same attach, call and detach pattern as Deploy, with
                // removeFromDistributionDatabase forwarded as the third argument.
                return (bool)TypeDeployer.InvokeMember("Undeploy", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, Deployer, new object[] { packageFilePath, selectedDatabases, removeFromDistributionDatabase });
            }
            finally
            {
                notifyPropertyChanged.PropertyChanged -= Deployer_PropertyChanged;
            }
        }

        private void Deployer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // PropertyChangedEventArgs carries only the name, so the new Status value is read back
            // from the sender by reflection.
            if (e.PropertyName == "Status")
            {
                OnDeployerStatusChanged((string)sender.GetType().GetProperty("Status").GetValue(sender, null));
            }
        }

        private Assembly LoadAssembly(object sender, ResolveEventArgs args)
        {
            // Poniższe kody służą zignorowaniu wyjątków, gdy CoreApp będzie poszukiwać plików [blablabla].resources.dll, ponieważ takie pliki nie istnieją
            // w katalogu bazowym dodatku.
            if (args.Name.Contains(".resources, "))
            {
                return null;
            }

            var installPaths = new string[]
            {
                _nexoAlfaInstallationPath,
                _nexoInstallationPath
            };

            foreach (var installPath in installPaths)
            {
                if (string.IsNullOrEmpty(installPath))
                {
                    continue;
                }

                var assemblyName = new AssemblyName(args.Name);
                var assemblyFileName = assemblyName.Name + ".dll";
                var fullPath = Path.Combine(installPath, assemblyFileName);
                if (!File.Exists(fullPath))
                {
                    continue;
                }

                // Loaded into the default context, so the dependency is shared with the rest of
                // the process.
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(fullPath);
            }

            return null;
        }

        private void OnDeployerStatusChanged(string message)
        {
            // Raised synchronously on whichever thread the deployer raised PropertyChanged.
            DeployerStatusChanged?.Invoke(this, new MessageEventArgs { Message = message });
        }

        /// <summary>
        /// Expected form "name;hasPackage;hasPackageInDifferentVersion;packageVersion;hasRequiredPackages;version",
        /// e.g. "DB1;True;False;;False;1.2". Split never yields null, so an empty package version passes.
        /// bool.TryParse ignores case. Version needs at least two parts, so "1" is rejected.
        /// </summary>
        private DatabaseInfoWrapper ParseDatabase(string databaseInfo)
        {
            if (string.IsNullOrEmpty(databaseInfo))
            {
                return null;
            }

            var parts = databaseInfo.Split(';');
            // "a;b" has 2 parts and is rejected. A trailing ";" after six fields adds an empty
            // seventh part, which is also rejected.
            if (parts.Length != DatabaseInfoPartsCount)
            {
                return null;
            }

            if (string.IsNullOrEmpty(parts[0]) ||
                !bool.TryParse(parts[1], out var hasPackage) ||
                !bool.TryParse(parts[2], out var hasPackageInDifferentVersion) ||
                parts[3] == null || // parts[3] to wersja pakietu zawartego w bazie
                !bool.TryParse(parts[4], out var hasRequiredPackages) ||
                !Version.TryParse(parts[5], out var distributionDatabaseVersion))
            {
                return null;
            }

            return new DatabaseInfoWrapper(parts[0], hasPackage, hasPackageInDifferentVersion, parts[3],
                    hasRequiredPackages, distributionDatabaseVersion, _uninstallMode);
        }

        #endregion Methods
    }
}
