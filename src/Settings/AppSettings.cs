/*
 * Holds the plugin's settings as plain properties. AppConfigReader.Read assigns every property in
 * its object initializer, so the constructor defaults apply only to instances created elsewhere.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Settings
{
    /// <summary>
    /// Настройки приложения WebKDS.
    /// Читаются из Brarovo.Front.Api.WebKDS.dll.config.
    /// </summary>
    public class AppSettings
    {
        public AppSettings()
        {
            // With HttpsEnabled true by default, both the HTTP and the HTTPS addresses carry
            // values.
            ServiceAddress = "http://*:9214";
            HttpsServiceAddress = "https://*:9215";
            HttpsEnabled = true;
            CertificateIncludeIpAddressesInSan = false;
            CustomPfxPath = "";
            CustomPfxPassword = "";
            // Starts as an empty list, so callers can enumerate it without a null check.
            CertificateDnsNames = new List<string>();
            ExtendedLogging = false;
            ShowKitchenOrdersFromAllTerminalGroups = true;
            // SelfSignedCertificateBase64 is not set here and stays null.
            UseOnlyLocalSettings = true;
        }

        public string ServiceAddress { get; set; }
        public string HttpsServiceAddress { get; set; }
        public bool HttpsEnabled { get; set; }
        public bool CertificateIncludeIpAddressesInSan { get; set; }
        public string CustomPfxPath { get; set; }
        public string CustomPfxPassword { get; set; }
        public List<string> CertificateDnsNames { get; set; }
        public bool ExtendedLogging { get; set; }
        public bool ShowKitchenOrdersFromAllTerminalGroups { get; set; }
        public bool UseOnlyLocalSettings { get; set; }
        public string SelfSignedCertificateBase64 { get; set; }
    }
}
