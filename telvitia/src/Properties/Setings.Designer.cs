namespace telvitia.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class Setings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Setings defaultInstance = ((Setings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Setings())));
        
        public static Setings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseFullScreen {
            get {
                return ((bool)(this["UseFullScreen"]));
            }
            set {
                this["UseFullScreen"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Light")]
        public string ThemeMode {
            get {
                return ((string)(this["ThemeMode"]));
            }
            set {
                this["ThemeMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("IBM Plex Sans Arabic")]
        public string UiFontFamily {
            get {
                return ((string)(this["UiFontFamily"]));
            }
            set {
                this["UiFontFamily"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("YE")]
        public string TaxCountryCode {
            get {
                return ((string)(this["TaxCountryCode"]));
            }
            set {
                this["TaxCountryCode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("WorkCenter")]
        public string HomeLayoutMode {
            get {
                return ((string)(this["HomeLayoutMode"]));
            }
            set {
                this["HomeLayoutMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Arabic")]
        public string UiLanguage {
            get {
                return ((string)(this["UiLanguage"]));
            }
            set {
                this["UiLanguage"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool OpenScreensMaximized {
            get {
                return ((bool)(this["OpenScreensMaximized"]));
            }
            set {
                this["OpenScreensMaximized"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreferredPrinterName {
            get {
                return ((string)(this["PreferredPrinterName"]));
            }
            set {
                this["PreferredPrinterName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("80mm")]
        public string ReceiptPaperFormat {
            get {
                return ((string)(this["ReceiptPaperFormat"]));
            }
            set {
                this["ReceiptPaperFormat"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("A4")]
        public string InvoicePrintFormat {
            get {
                return ((string)(this["InvoicePrintFormat"]));
            }
            set {
                this["InvoicePrintFormat"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.ConnectionString)]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=.;Initial Catalog=PharmacyManagementDb;Integrated Security=True;Conn" +
            "ect Timeout=15;TrustServerCertificate=True")]
        public string PharmacyMangementdbConnectionString {
            get {
                return ((string)(this["PharmacyMangementdbConnectionString"]));
            }
        }
    }
}
