/*
 * Holds the web host's application settings, which are bound from the AppSettings configuration
 * section. The constructor supplies a default for every property. When the section is bound with
 * the configuration binder, these defaults stay in place for any key the file or environment
 * leaves out.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.DigitalSignage.Settings
{
    public class AppSettings
    {
        public AppSettings()
        {
            // Both listener addresses use a wildcard host, and only their ports are used when
            // Kestrel is set up. HTTPS is on by default.
            ServiceAddress = "http://*:9214";
            HttpsServiceAddress = "https://*:9215";
            HttpsEnabled = true;
            CertificateIncludeIpAddressesInSan = false;
            CustomPfxPath = "";
            CustomPfxPassword = "";
            CertificateDnsNames = new List<string>();
            // The default interval is fifty minutes, even though the property name says seconds.
            UpdateFrequencyInSeconds = TimeSpan.FromMinutes(50);
            LogPerformance = false;
            ShowKitchenOrdersFromAllTerminalGroups = true;
            UseOnlyLocalSettings = true;
        }

        public string ServiceAddress { get; set; }
        public string HttpsServiceAddress { get; set; }
        public bool HttpsEnabled { get; set; }
        public bool CertificateIncludeIpAddressesInSan { get; set; }
        public string CustomPfxPath { get; set; }
        public string CustomPfxPassword { get; set; }
        public System.Collections.Generic.List<string> CertificateDnsNames { get; set; }
        public TimeSpan UpdateFrequencyInSeconds { get; set; }
        public bool LogPerformance { get; set; }
        public bool ShowKitchenOrdersFromAllTerminalGroups { get; set; }
        public bool UseOnlyLocalSettings { get; set; }
    }
}
