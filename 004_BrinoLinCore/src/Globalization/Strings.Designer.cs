namespace BrinoLin.Core.Globalization {
    using System;
    
    
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die ".ResX"-Datei und führen Sie dann ResGen
    // mit der Option /str erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public partial class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BrinoLin.Core.Globalization.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Verbunden mit: ähnelt.
        /// </summary>
        public static string BrinoLinApplication_ConnectedToDatabase {
            get {
                return ResourceManager.GetString("BrinoLinApplication.ConnectedToDatabase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Verbinde zu: ähnelt.
        /// </summary>
        public static string BrinoLinApplication_ConnectingToDatabase {
            get {
                return ResourceManager.GetString("BrinoLinApplication.ConnectingToDatabase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Datenbank nicht gefunden: ähnelt.
        /// </summary>
        public static string BrinoLinApplication_DatabaseNotFound {
            get {
                return ResourceManager.GetString("BrinoLinApplication.DatabaseNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Neue Trainingssitzung ähnelt.
        /// </summary>
        public static string HomeViewModel_NewFreeTrainingSession {
            get {
                return ResourceManager.GetString("HomeViewModel.NewFreeTrainingSession", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Einstellungen ähnelt.
        /// </summary>
        public static string HomeViewModel_Preferences {
            get {
                return ResourceManager.GetString("HomeViewModel.Preferences", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Neu verbinden ähnelt.
        /// </summary>
        public static string HomeViewModel_Reconnect {
            get {
                return ResourceManager.GetString("HomeViewModel.Reconnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die letzte Trainingssitzung ähnelt.
        /// </summary>
        public static string HomeViewModel_ViewTrainingSessions {
            get {
                return ResourceManager.GetString("HomeViewModel.ViewTrainingSessions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Fehler beim kopieren der Tabelle:\n ähnelt.
        /// </summary>
        public static string MigrateFromMinVersion_ErrorCopyingTable {
            get {
                return ResourceManager.GetString("MigrateFromMinVersion.ErrorCopyingTable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Ruhepulsmessung aktivieren ähnelt.
        /// </summary>
        public static string PreferencesViewModel_ActivateRecoveryPulseMeasurement {
            get {
                return ResourceManager.GetString("PreferencesViewModel.ActivateRecoveryPulseMeasurement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Ruhepuls ähnelt.
        /// </summary>
        public static string PreferencesViewModel_RecoveryPulse {
            get {
                return ResourceManager.GetString("PreferencesViewModel.RecoveryPulse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Unter diesem Menpunkt finden Sie die Einstellungen zur Ruhepulsmessung. ähnelt.
        /// </summary>
        public static string PreferencesViewModel_RecoveryPulseDescription {
            get {
                return ResourceManager.GetString("PreferencesViewModel.RecoveryPulseDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Systemeinstellungen ähnelt.
        /// </summary>
        public static string PreferencesViewModel_SystemPreferences {
            get {
                return ResourceManager.GetString("PreferencesViewModel.SystemPreferences", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Benutzereinstellungen ähnelt.
        /// </summary>
        public static string PreferencesViewModel_UserPreferences {
            get {
                return ResourceManager.GetString("PreferencesViewModel.UserPreferences", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Bitte wählen Sie die Datenbank aus ähnelt.
        /// </summary>
        public static string SplashScreenViewModel_ChooseDatabase {
            get {
                return ResourceManager.GetString("SplashScreenViewModel.ChooseDatabase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Verbunden ähnelt.
        /// </summary>
        public static string SplashScreenViewModel_Connected {
            get {
                return ResourceManager.GetString("SplashScreenViewModel.Connected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Datenbank ähnelt.
        /// </summary>
        public static string SplashScreenViewModel_Database {
            get {
                return ResourceManager.GetString("SplashScreenViewModel.Database", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Datenbank nicht gefunden ähnelt.
        /// </summary>
        public static string SplashScreenViewModel_DatabaseNotFound {
            get {
                return ResourceManager.GetString("SplashScreenViewModel.DatabaseNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Update wird ausgeführt ähnelt.
        /// </summary>
        public static string SplashScreenViewModel_ExecuteUpdate {
            get {
                return ResourceManager.GetString("SplashScreenViewModel.ExecuteUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Login... ähnelt.
        /// </summary>
        public static string SplashScreenViewModel_Login {
            get {
                return ResourceManager.GetString("SplashScreenViewModel.Login", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Es wird eine Migration der Datenbank benötigt. ähnelt.
        /// </summary>
        public static string SplashScreenViewModel_MigrationNeeded {
            get {
                return ResourceManager.GetString("SplashScreenViewModel.MigrationNeeded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Neu... ähnelt.
        /// </summary>
        public static string SplashScreenViewModel_NewDatabase {
            get {
                return ResourceManager.GetString("SplashScreenViewModel.NewDatabase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Benutzer ähnelt.
        /// </summary>
        public static string SplashScreenViewModel_User {
            get {
                return ResourceManager.GetString("SplashScreenViewModel.User", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Version ähnelt.
        /// </summary>
        public static string SplashScreenViewModel_Version {
            get {
                return ResourceManager.GetString("SplashScreenViewModel.Version", resourceCulture);
            }
        }
    }
}
