namespace ZenleZa.Quaralix.QuickInstallerCore {
    using System;
    
    
    /// <summary>
    ///   Klasa zasobu wymagająca przypisania nazw itp.
    /// </summary>
    // Ta klasa została automatycznie wygenerowana przez narzędzie StronglyTypedResourceBuilder
    // klasa za pośrednictwem narzędzia takiego jak ResGen lub Visual Studio.
    // Aby dodać lub usunąć członka, edytuj plik .ResX, a następnie ponownie uruchom narzędzia ResGen
    // z opcją /str lub ponownie utwórz projekt VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Zwraca buforowane wystąpienie ResourceManager używane przez tę klasę.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZenleZa.Quaralix.QuickInstallerCore.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Przesłania właściwość CurrentUICulture bieżącego wątku dla wszystkich
        ///   przypadków przeszukiwania zasobów za pomocą tej klasy zasobu z wymaganiami dotyczącymi przypisania nazw.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string DostawcaInfo {
            get {
                return ResourceManager.GetString("DostawcaInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób podobny do System.Drawing.Icon.
        /// </summary>
        internal static System.Drawing.Icon NexoIcon {
            get {
                object obj = ResourceManager.GetObject("NexoIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.Byte[].
        /// </summary>
        internal static byte[] PackageDeployer {
            get {
                object obj = ResourceManager.GetObject("PackageDeployer", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string TekstBleduNieWybranoZadnejBazyDoInstalacjiPakietu {
            get {
                return ResourceManager.GetString("TekstBleduNieWybranoZadnejBazyDoInstalacjiPakietu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string TekstBleduNieWybranoZadnejBazyDoOdinstalowaniaPakietu {
            get {
                return ResourceManager.GetString("TekstBleduNieWybranoZadnejBazyDoOdinstalowaniaPakietu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string TekstNieZawieraRozwiazania {
            get {
                return ResourceManager.GetString("TekstNieZawieraRozwiazania", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string TekstNieZawieraWymaganychPakietow {
            get {
                return ResourceManager.GetString("TekstNieZawieraWymaganychPakietow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string TekstPowitalny {
            get {
                return ResourceManager.GetString("TekstPowitalny", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string TekstPowitalnyBrakPakietu {
            get {
                return ResourceManager.GetString("TekstPowitalnyBrakPakietu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string TekstPowitalnyUninstall {
            get {
                return ResourceManager.GetString("TekstPowitalnyUninstall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string TekstWyboruBazPrzyInstalowaniu {
            get {
                return ResourceManager.GetString("TekstWyboruBazPrzyInstalowaniu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string TekstWyboruBazPrzyOdinstalowywaniu {
            get {
                return ResourceManager.GetString("TekstWyboruBazPrzyOdinstalowywaniu", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string TekstZawieraRozwiazanie {
            get {
                return ResourceManager.GetString("TekstZawieraRozwiazanie", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string TekstZawieraRozwiazanieWWersji {
            get {
                return ResourceManager.GetString("TekstZawieraRozwiazanieWWersji", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Wyszukuje zlokalizowany zasób typu System.String.
        /// </summary>
        internal static string Tytul {
            get {
                return ResourceManager.GetString("Tytul", resourceCulture);
            }
        }
    }
}
