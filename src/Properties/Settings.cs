/*
 * Exposes application-scoped values read through ApplicationSettingsBase: service addresses,
 * whether HTTPS is on, certificate sources and names, logging detail, and how kitchen orders and
 * settings are sourced. Each value comes from the application's configuration file and falls back
 * to the value in its DefaultSettingValue attribute when none is configured. All access goes
 * through the single shared Default instance.
 */
namespace Brarovo.Front.Api.WebKDS.Properties {
    using System.Runtime.CompilerServices;
    using System.CodeDom.Compiler;
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so its indexer can be used from several threads at once.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// Callers share this one instance, and values cannot be written because no property has a
        /// setter.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Each getter reads the indexer by the property's own name and casts the object it
        /// returns, so the key string must match the property name exactly.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://*:9214")]
        public string ServiceAddress {
            get {
                return ((string)(this["ServiceAddress"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://*:9215")]
        public string HttpsServiceAddress {
            get {
                return ((string)(this["HttpsServiceAddress"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool HttpsEnabled {
            get {
                return ((bool)(this["HttpsEnabled"]));
            }
        }
        
        /// <summary>
        /// Defaults to false unless the configuration sets it.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CertificateIncludeIpAddressesInSan {
            get {
                return ((bool)(this["CertificateIncludeIpAddressesInSan"]));
            }
        }
        
        /// <summary>
        /// These two values give a certificate file path and its password, and they default to
        /// empty.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CustomPfxPath {
            get {
                return ((string)(this["CustomPfxPath"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CustomPfxPassword {
            get {
                return ((string)(this["CustomPfxPassword"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CertificateDnsNames {
            get {
                return ((string)(this["CertificateDnsNames"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ExtendedLogging {
            get {
                return ((bool)(this["ExtendedLogging"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowKitchenOrdersFromAllTerminalGroups {
            get {
                return ((bool)(this["ShowKitchenOrdersFromAllTerminalGroups"]));
            }
        }
        
        /// <summary>
        /// Defaults to true when the configuration file does not set it.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseOnlyLocalSettings {
            get {
                return ((bool)(this["UseOnlyLocalSettings"]));
            }
        }
        
        /// <summary>
        /// A string setting that defaults to empty; its name suggests Base64 text, and its getter
        /// returns it as stored, without decoding.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SelfSignedCertificateBase64 {
            get {
                return ((string)(this["SelfSignedCertificateBase64"]));
            }
        }
    }
}
