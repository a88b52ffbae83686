using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Brarovo.Front.Api.WebKDS.Settings;
using Asn1OctetString = Org.BouncyCastle.Asn1.Asn1OctetString;
using GeneralName = Org.BouncyCastle.Asn1.X509.GeneralName;
using GeneralNames = Org.BouncyCastle.Asn1.X509.GeneralNames;
using ExtendedKeyUsage = Org.BouncyCastle.Asn1.X509.ExtendedKeyUsage;
using KeyPurposeID = Org.BouncyCastle.Asn1.X509.KeyPurposeID;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Certificate
{
    /// <summary>
    /// Manages the self-signed TLS certificate for the plugin's HTTPS/WSS server.
    ///
    /// Certificate lifecycle:
    ///   - On first launch, generates a self-signed certificate with SAN covering
    ///     localhost, the machine's host names and, optionally, its IP addresses.
    ///   - Certificate is stored as a PFX file next to plugin data:
    ///     {ConfigsDirectory}/ssl/localhost.pfx
    ///   - On every plugin restart, the existing certificate is reused if valid.
    ///   - When the certificate is within 30 days of expiration, it is
    ///     automatically regenerated.
    ///
    /// Certificate parameters:
    ///   - Key algorithm: RSA 2048-bit
    ///   - Validity period: 730 days (2 years)
    ///   - Subject: CN=WebKDS Self-Signed, O=Example Vendor
    ///   - Issuer: CN=WebKDS Self-Signed, O=Example Vendor (self-signed)
    ///   - Subject Alternative Names: DNS:localhost, DNS:&lt;hostname&gt;, IP:&lt;lan-ip&gt;, ...
    ///   - Key Usage: digitalSignature, keyEncipherment, keyCertSign
    ///   - Extended Key Usage: serverAuth
    ///   - Certificate Authority: true (basicConstraints: CA:TRUE)
    /// </summary>
    public class CertificateManager
    {
        /// <summary>
        /// RSA modulus size passed to the key generator; a larger value makes first-launch
        /// generation noticeably slower.
        /// </summary>
        private const int KeyStrengthBits = 2048;
        /// <summary>
        /// Counted from the backdated NotBefore, so the certificate ends 729 days after generation,
        /// not 730.
        /// </summary>
        private const int ValidityDays = 730;
        /// <summary>
        /// IsCertificateValid reports false once 30 days or fewer remain, which makes
        /// EnsureCertificate regenerate on the next start.
        /// </summary>
        private const int RenewalThresholdDays = 30;
        /// <summary>
        /// A 120-bit probable prime keeps the serial positive and well under the 20-octet limit for
        /// X.509 serial numbers.
        /// </summary>
        private const int SerialNumberBitLength = 120;
        private const string CertificateRelativePath = "ssl";
        private const string CertificateFileName = "localhost.pfx";
        private const string DefaultSanEntry = "localhost";
        /// <summary>
        /// The same alias links the certificate entry and the key entry in the PKCS#12 store; the
        /// two must match.
        /// </summary>
        private const string CertificateAlias = "WebKDS";
        private const string IssuerDnString = "CN=WebKDS Self-Signed, O=Example Vendor";
        private const string SignatureAlgorithm = "SHA256WithRSA";

        private readonly string _pfxPath;
        private readonly string _configsDirectory;
        private X509Certificate2 _currentCertificate;

        /// <summary>Port of the HTTP listener, for the addresses handed to screens.</summary>
        public int HttpPort { get; set; }

        /// <summary>Port of the HTTPS listener, for the addresses handed to screens.</summary>
        public int HttpsPort { get; set; }

        /// <summary>
        /// The generated PFX as Base64, kept in the plug-in settings file. When the PFX file is
        /// missing it is restored from this copy; each newly generated certificate is saved here.
        /// </summary>
        public string SelfSignedCertificateBase64 { get; set; }

        /// <summary>
        /// Default: true. Set to false when HTTPS is disabled.
        /// </summary>
        public bool HttpsEnabled { get; set; } = true;

        /// <summary>
        /// Default: false. When true, IP addresses of this machine are included
        /// in the SAN of the auto-generated certificate.
        /// </summary>
        public bool CertificateIncludeIpAddressesInSan { get; set; } = false;

        /// <summary>
        /// Optional path to a user-provided PFX certificate file for HTTPS.
        /// When set, this certificate will be used instead of auto-generating a self-signed one.
        /// If the file is not found at startup, HTTPS will remain disabled and an error is logged.
        /// </summary>
        public string CustomPfxPath { get; set; } = null;

        /// <summary>
        /// Optional password for the custom PFX certificate file.
        /// Set to null or empty string if the PFX file has no password protection.
        /// </summary>
        public string CustomPfxPassword { get; set; } = null;

        /// <summary>
        /// Returns true if a custom PFX path is configured (the user has provided their own certificate).
        /// When true, the plugin will use the provided PFX without auto-generating a self-signed certificate.
        /// </summary>
        public bool IsUsingCustomPfx => !string.IsNullOrWhiteSpace(CustomPfxPath);

        /// <summary>
        /// List of DNS names (FQDNs) to include in the SAN of the auto-generated self-signed certificate,
        /// in addition to localhost and the machine's hostname/FQDN which are always added.
        /// Empty strings are ignored.
        /// </summary>
        public List<string> CertificateDnsNames { get; set; } = null;

        /// <summary>
        /// Creates a CertificateManager for the given plugin data directory.
        /// The PFX file is stored at: {configsDirectory}/ssl/localhost.pfx
        /// </summary>
        public CertificateManager(string configsDirectory)
        {
            // Only null is rejected; an empty string gives a relative "ssl" path that resolves
            // against the process working directory.
            if (configsDirectory == null)
                throw new ArgumentNullException(nameof(configsDirectory));

            _configsDirectory = configsDirectory;
            var pfxDirectory = Path.Combine(configsDirectory, CertificateRelativePath);
            _pfxPath = Path.Combine(pfxDirectory, CertificateFileName);
        }

        /// <summary>
        /// Ensures a valid certificate exists. If none exists or it is near expiration,
        /// generates a new one and saves it to the PFX file. Returns the certificate
        /// for immediate use by Kestrel.
        /// </summary>
        public X509Certificate2 EnsureCertificate()
        {
            // If a custom PFX path is configured, use it instead of auto-generating.
            if (!string.IsNullOrWhiteSpace(CustomPfxPath))
            {
                // A custom PFX path skips every step below: no validity window, SAN or renewal
                // checks. LoadCustomPfxCertificate throws rather than fall back to a generated
                // certificate.
                return LoadCustomPfxCertificate();
            }

            PluginContext.Log.Info("CertificateManager: checking certificate at " + _pfxPath);
            RestorePfxFromSettings();

            // Check if PFX file exists
            if (File.Exists(_pfxPath))
            {
                // Any failure while loading or checking the file falls through to Regenerate, so
                // an unreadable PFX is replaced, not reported.
                try
                {
                    var existingCert = LoadCertificate(_pfxPath);

                    if (IsCertificateValid(existingCert))
                    {
                        // Check if SAN matches our requirements
                        var requiredSan = CollectSanEntries();
                        var certSan = ExtractSanFromCertificate(existingCert);
                        // Regeneration is triggered only when an entry is missing. Extra entries
                        // left in the certificate, such as an old IP address, never cause it.
                        var missingSan = requiredSan.Where(e => !certSan.Contains(e, StringComparer.OrdinalIgnoreCase)).ToList();

                        if (missingSan.Any())
                        {
                            PluginContext.Log.Info($"CertificateManager: SAN mismatch. Missing in certificate: {string.Join(", ", missingSan)}. Regenerating...");
                            // A new hostname, a new custom DNS name, or turning on IP SAN entries
                            // replaces a certificate that is otherwise still valid.
                            return Regenerate();
                        }

                        PluginContext.Log.Info($"CertificateManager: existing certificate is valid, expires {existingCert.NotAfter:yyyy-MM-dd}");
                        _currentCertificate = existingCert;
                        return existingCert;
                    }

                    PluginContext.Log.Info("CertificateManager: existing certificate is expired or near expiration, regenerating...");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("CertificateManager: failed to load existing certificate, will regenerate. Error: " + ex.Message);
                }
            }
            else
            {
                PluginContext.Log.Info("CertificateManager: certificate file not found, generating new...");
            }

            return Regenerate();
        }

        /// <summary>
        /// Forces regeneration of the self-signed certificate.
        /// Deletes the old PFX, generates a new key pair and cert, saves as PFX,
        /// and loads it into a new X509Certificate2. The caller is responsible for
        /// rebinding Kestrel after a successful return.
        /// Only available for auto-generated certificates; not used for custom PFX files.
        /// </summary>
        public X509Certificate2 Regenerate()
        {
            // Guard: not available when using a custom PFX path.
            if (!string.IsNullOrWhiteSpace(CustomPfxPath))
            {
                PluginContext.Log.Warn("CertificateManager: Regenerate() is not available when CustomPfxPath is configured. Replace the PFX file manually and restart the plugin.");
                // Returns the certificate already loaded from the custom PFX, so a caller can stay
                // bound to it instead of failing.
                if (_currentCertificate != null)
                    return _currentCertificate;
                throw new InvalidOperationException("Cannot regenerate certificate: custom PFX path is configured. Replace the file manually.");
            }

            PluginContext.Log.Info("CertificateManager: generating new self-signed certificate...");

            var directory = Path.GetDirectoryName(_pfxPath);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // Delete old PFX if it exists
            if (File.Exists(_pfxPath))
            {
                try
                {
                    // A failed delete is only logged. WriteAllBytes below then overwrites the
                    // file, and if the file is locked it throws anyway.
                    File.Delete(_pfxPath);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("CertificateManager: failed to delete old certificate: " + ex.Message);
                }
            }

            // Generate new key pair and certificate
            var sanEntries = CollectSanEntries();
            // Generation runs on the calling thread and can take a noticeable time because of the
            // RSA key generation.
            var pfxBytes = GenerateSelfSignedCertificate(sanEntries);

            // Save PFX to disk
            File.WriteAllBytes(_pfxPath, pfxBytes);
            SelfSignedCertificateBase64 = Convert.ToBase64String(pfxBytes);
            AppConfigReader.SaveSetting(_configsDirectory, "SelfSignedCertificateBase64", SelfSignedCertificateBase64);

            // Load certificate from PFX for Kestrel
            _currentCertificate = LoadCertificate(_pfxPath);

            PluginContext.Log.Info($"CertificateManager: new certificate generated, expires {_currentCertificate.NotAfter:yyyy-MM-dd}, SAN: {string.Join(", ", sanEntries)}");
            return _currentCertificate;
        }

        /// <summary>
        /// Returns the current certificate status for the certificate info endpoint.
        /// </summary>
        public CertificateStatusInfo GetStatus()
        {
            if (!HttpsEnabled)
            {
                return new CertificateStatusInfo
                {
                    Exists = false,
                    IsValid = false,
                    HttpsEnabled = false,
                    Message = "HTTPS is disabled in settings"
                };
            }

            // For a generated certificate, a PFX deleted after loading is reported as not found
            // even though Kestrel may still hold the one in memory.
            if (_currentCertificate == null || (!IsUsingCustomPfx && !File.Exists(_pfxPath)))
            {
                return new CertificateStatusInfo
                {
                    Exists = false,
                    IsValid = false,
                    HttpsEnabled = true,
                    Message = "Certificate not found"
                };
            }

            // Casting to int truncates toward zero, so 0.9 days reports 0 and an expired
            // certificate reports a negative value.
            var daysUntilExpiry = (_currentCertificate.NotAfter - DateTime.Now).TotalDays;
            var certSan = ExtractSanFromCertificate(_currentCertificate);

            // IsValid is false inside the 30-day renewal window, so a custom PFX close to expiry
            // shows "needs renewal" even though it cannot be regenerated.
            return new CertificateStatusInfo
            {
                Exists = true,
                IsValid = IsCertificateValid(_currentCertificate),
                HttpsEnabled = HttpsEnabled,
                Subject = _currentCertificate.Subject,
                Thumbprint = _currentCertificate.Thumbprint,
                NotBefore = _currentCertificate.NotBefore,
                NotAfter = _currentCertificate.NotAfter,
                DaysUntilExpiry = (int)daysUntilExpiry,
                SanEntries = new List<string>(certSan),
                IsCustomPfx = IsUsingCustomPfx,
                Message = IsCertificateValid(_currentCertificate) ? "Certificate is valid" : "Certificate needs renewal"
            };
        }

        /// <summary>
        /// Exports the current certificate (public part only) as DER-encoded bytes.
        /// </summary>
        public byte[] ExportPublicCertificate()
        {
            // Returns null until EnsureCertificate or Regenerate has set a certificate.
            return _currentCertificate?.Export(X509ContentType.Cert);
        }

        // --- Private methods ---

        /// <summary>
        /// Writes the PFX file from the Base64 copy in the settings when the file is missing; a
        /// copy that is not Base64 is logged and ignored.
        /// </summary>
        private void RestorePfxFromSettings()
        {
            if (File.Exists(_pfxPath) || string.IsNullOrWhiteSpace(SelfSignedCertificateBase64))
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_pfxPath));
                File.WriteAllBytes(_pfxPath, Convert.FromBase64String(SelfSignedCertificateBase64.Trim()));
                PluginContext.Log.Info("CertificateManager: certificate restored from SelfSignedCertificateBase64.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("CertificateManager: SelfSignedCertificateBase64 could not be restored: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads a custom PFX file configured by the user. Validates the file exists,
        /// can be loaded (with optional password), and contains a private key.
        /// If any step fails, HTTPS is disabled and an error is logged.
        /// </summary>
        /// <exception cref="FileNotFoundException">If the PFX file does not exist.</exception>
        /// <exception cref="InvalidOperationException">If the PFX file is invalid or cannot be loaded.</exception>
        private X509Certificate2 LoadCustomPfxCertificate()
        {
            // Trimmed because IsUsingCustomPfx uses IsNullOrWhiteSpace, so padding around the
            // configured path would otherwise break File.Exists.
            var resolvedPath = CustomPfxPath.Trim();

            // Log the configured path for troubleshooting
            PluginContext.Log.Info($"CertificateManager: custom PFX path configured: '{resolvedPath}'");

            // Step 1: Check file existence
            if (!File.Exists(resolvedPath))
            {
                // HttpsEnabled is switched off before every throw, so GetStatus reports HTTPS as
                // disabled even if the caller catches the exception.
                HttpsEnabled = false;
                var error = $"CertificateManager: custom PFX file not found at '{resolvedPath}'. HTTPS has been disabled. " +
                            "Please check the 'CustomPfxPath' setting in Brarovo.Front.Api.WebKDS.dll.config.";
                PluginContext.Log.Error(error);
                throw new FileNotFoundException(error, resolvedPath);
            }

            // Step 2: Load PFX with optional password
            try
            {
                // An empty password is turned into null, which the X509Certificate2 constructor
                // treats as no password.
                var password = string.IsNullOrEmpty(CustomPfxPassword) ? null : CustomPfxPassword;
                var certWithKeys = LoadCertificate(resolvedPath, password);

                // Step 3: Validate that the PFX contains a private key
                if (!certWithKeys.HasPrivateKey)
                {
                    HttpsEnabled = false;
                    var error = $"CertificateManager: custom PFX at '{resolvedPath}' does not contain a private key. " +
                                "HTTPS has been disabled. Ensure the PFX file includes the private key.";
                    PluginContext.Log.Error(error);
                    throw new InvalidOperationException(error);
                }

                // Step 4: Expiry check (an expired certificate disables HTTPS)
                if (certWithKeys.NotAfter < DateTime.Now)
                {
                    HttpsEnabled = false;
                    var error = $"CertificateManager: custom PFX at '{resolvedPath}' has expired (NotAfter={certWithKeys.NotAfter:yyyy-MM-dd}). " +
                                "HTTPS has been disabled. " +
                                "Please provide a valid certificate.";
                    PluginContext.Log.Error(error);
                    throw new InvalidOperationException(error);
                }

                _currentCertificate = certWithKeys;
                PluginContext.Log.Info($"CertificateManager: custom PFX loaded successfully. Subject={certWithKeys.Subject}, " +
                                       $"Thumbprint={certWithKeys.Thumbprint}, Expires={certWithKeys.NotAfter:yyyy-MM-dd}");
                return certWithKeys;
            }
            catch (Exception ex) when (
                !(ex is FileNotFoundException) &&
                !(ex is InvalidOperationException))
            {
                // The filter lets the exceptions already thrown above pass through unchanged. Any
                // other exception, such as a bad password or a corrupt file, is wrapped as
                // InvalidOperationException.
                HttpsEnabled = false;
                var error = $"CertificateManager: failed to load custom PFX at '{resolvedPath}'. " +
                            "The file may be corrupted or the password may be incorrect. " +
                            "HTTPS has been disabled. " +
                            $"Error: {ex.Message}";
                PluginContext.Log.Error(error, ex);
                throw new InvalidOperationException(error, ex);
            }
        }

        /// <summary>
        /// MachineKeySet needs write access to the machine key store; without it the constructor
        /// throws.
        /// </summary>
        private static X509Certificate2 LoadCertificate(string pfxPath, string password = null)
        {
            // .NET Framework 4.7.2: use X509Certificate2 constructor with storage flags.
            // MachineKeySet: keeps the private key in the local machine key store.
            // Exportable: the private key can be exported.
            return new X509Certificate2(
                pfxPath,
                password,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
        }

        private static bool IsCertificateValid(X509Certificate2 cert)
        {
            if (cert == null) return false;
            var now = DateTime.Now;
            // Uses local time. NotBefore and NotAfter on X509Certificate2 are also returned in
            // local time, so the two compare correctly.
            if (now < cert.NotBefore || now > cert.NotAfter)
                return false;

            var daysUntilExpiry = (cert.NotAfter - now).TotalDays;
            // Example: with 30.5 days left this returns true, and with exactly 30 days left it
            // returns false.
            return daysUntilExpiry > RenewalThresholdDays;
        }

        private static HashSet<string> ExtractSanFromCertificate(X509Certificate2 cert)
        {
            var sanSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Parsed with BouncyCastle because X509Certificate2 on .NET Framework gives no
                // typed access to SAN entries.
                var bcCert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData);
                var extValue = bcCert.GetExtensionValue(Org.BouncyCastle.Asn1.X509.X509Extensions.SubjectAlternativeName);
                if (extValue != null)
                {
                    var sanGeneralNames = Org.BouncyCastle.Asn1.X509.GeneralNames.GetInstance(
                        X509ExtensionUtilities.FromExtensionValue(extValue));
                    var sanNames = sanGeneralNames.GetNames();
                    foreach (var name in sanNames)
                    {
                        string val;
                        // Tag 7 is the iPAddress choice of GeneralName. Its raw octets are
                        // formatted here so they compare against the strings from
                        // CollectSanEntries.
                        if (name.TagNo == 7) // IpAddress
                        {
                            var octets = ((Asn1OctetString)name.Name).GetOctets();
                            val = new IPAddress(octets).ToString();
                        }
                        else
                        {
                            // Other name types, such as dNSName, are read as their string form.
                            val = name.Name.ToString();
                        }
                        if (!string.IsNullOrEmpty(val))
                        {
                            sanSet.Add(val);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If parsing fails the set comes back empty, so EnsureCertificate sees every entry
                // as missing and regenerates.
                PluginContext.Log.Warn("CertificateManager: failed to parse SAN from certificate: " + ex.Message);
            }
            return sanSet;
        }

        /// <summary>
        /// Collects all hostname and IP address entries for the SAN extension:
        ///   - "localhost"
        ///   - Machine's own hostname and FQDN
        ///   - Custom DNS names from settings
        ///   - When enabled in settings: IPv4 addresses and non-link-local IPv6 addresses
        /// </summary>
        private List<string> CollectSanEntries()
        {
            // The list keeps insertion order with localhost first. Duplicates are dropped without
            // regard to case through AddIfNotExists.
            var entries = new List<string> { DefaultSanEntry };

            // Add this machine's own name
            string hostName = null;
            try
            {
                hostName = Dns.GetHostName();
                if (!string.IsNullOrEmpty(hostName))
                    AddIfNotExists(entries, hostName);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("CertificateManager: failed to get hostname: " + ex.Message);
            }

            // Try to resolve the FQDN via DNS (Dns.GetHostEntry).
            // This handles machines where the OS hostname differs from the
            // DNS name the server is reached by.
            if (!string.IsNullOrEmpty(hostName))
            {
                try
                {
                    // This lookup can block on network DNS when the machine starts without a
                    // reachable resolver.
                    var hostEntry = Dns.GetHostEntry(hostName);
                    var fqdn = hostEntry.HostName;
                    // Skips the result when DNS returns an address literal or just echoes the
                    // short hostname.
                    if (!string.IsNullOrEmpty(fqdn)
                        && !IPAddress.TryParse(fqdn, out _)
                        && !fqdn.Equals(hostName, StringComparison.OrdinalIgnoreCase))
                    {
                        AddIfNotExists(entries, fqdn);
                        PluginContext.Log.Info("CertificateManager: FQDN detected via DNS: " + fqdn);
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("CertificateManager: failed to resolve FQDN via Dns.GetHostEntry: " + ex.Message);
                }
            }

            // Custom DNS names from settings (CertificateDnsNames).
            if (CertificateDnsNames != null && CertificateDnsNames.Count > 0)
            {
                foreach (var customDns in CertificateDnsNames)
                {
                    var trimmed = customDns?.Trim();
                    if (!string.IsNullOrEmpty(trimmed))
                        AddIfNotExists(entries, trimmed);
                }
                // Logs the raw setting, including any blank or padded values that were skipped
                // above.
                PluginContext.Log.Info("CertificateManager: custom DNS names from settings: " + string.Join(", ", CertificateDnsNames));
            }

            // Skip IP address SAN entries unless the user explicitly enabled it.
            if (!CertificateIncludeIpAddressesInSan)
            {
                PluginContext.Log.Info("CertificateManager: CertificateIncludeIpAddressesInSan is disabled, skipping IP addresses in SAN.");
                // Returning here means a certificate that already has IP entries is kept, because
                // only missing entries trigger regeneration.
                return entries;
            }

            // Collect ALL network interface addresses (both IPv4 and IPv6).
            // GetHostAddresses() returns ALL addresses regardless of family.
            // We filter only link-local IPv6 (fe80::/10) - those are never routable.
            try
            {
                // Address lists change with DHCP. A new address adds a missing SAN entry, and the
                // certificate is regenerated at the next start.
                var allAddresses = Dns.GetHostAddresses(Dns.GetHostName());
                foreach (var addr in allAddresses)
                {
                    if (addr.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // IPv4: always add
                        AddIfNotExists(entries, addr.ToString());
                    }
                    else if (addr.AddressFamily == AddressFamily.InterNetworkV6
                             && !addr.IsIPv6LinkLocal)
                    {
                        // IPv6: add non-link-local; strip %interface_number if present
                        var ipv6 = addr.ToString();
                        // Strips the "%n" scope ID so IPAddress.TryParse and the SAN comparison
                        // see a plain address.
                        var percentIndex = ipv6.IndexOf('%');
                        if (percentIndex >= 0)
                            ipv6 = ipv6.Substring(0, percentIndex);
                        AddIfNotExists(entries, ipv6);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("CertificateManager: failed to get IP addresses: " + ex.Message);
            }

            return entries;
        }

        private static void AddIfNotExists(List<string> list, string value)
        {
            if (!list.Contains(value, StringComparer.OrdinalIgnoreCase))
                list.Add(value);
        }

        /// <summary>
        /// Generates a self-signed X.509 certificate using BouncyCastle.
        /// Returns the certificate + private key in PFX (PKCS#12) format as bytes.
        /// </summary>
        private static byte[] GenerateSelfSignedCertificate(List<string> sanEntries)
        {
            // Step 1: Generate RSA 2048-bit key pair
            var keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), KeyStrengthBits));
            AsymmetricCipherKeyPair keyPair = keyPairGenerator.GenerateKeyPair();

            // Step 2: Certificate generator
            var certGenerator = new X509V3CertificateGenerator();
            var serialNumber = Org.BouncyCastle.Math.BigInteger.ProbablePrime(SerialNumberBitLength, new Org.BouncyCastle.Security.SecureRandom());
            certGenerator.SetSerialNumber(serialNumber);

            var issuerDn = new Org.BouncyCastle.Asn1.X509.X509Name(IssuerDnString);
            certGenerator.SetIssuerDN(issuerDn);
            certGenerator.SetSubjectDN(issuerDn);
            // Backdate notBefore by 1 day to tolerate clock skew between this machine
            // and the client (the client requires server cert NotBefore <= client clock).
            var notBefore = DateTime.UtcNow.AddDays(-1);
            certGenerator.SetNotBefore(notBefore);
            certGenerator.SetNotAfter(notBefore.AddDays(ValidityDays));
            certGenerator.SetPublicKey(keyPair.Public);

            // Step 3: Subject Alternative Names
            var sanNames = new GeneralNames(sanEntries.Select(entry =>
            {
                // The entry type depends only on whether the string parses as an IP address, so a
                // custom DNS name that parses as an IP becomes an IP entry.
                if (IPAddress.TryParse(entry, out _))
                    return new GeneralName(GeneralName.IPAddress, entry);
                return new GeneralName(GeneralName.DnsName, entry);
            }).ToArray());
            // The SAN extension is non-critical. An empty entry list would still produce a
            // GeneralNames extension with no names.
            certGenerator.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.SubjectAlternativeName, false, sanNames);

            // Step 4: Basic Constraints - Certificate Authority
            // Step 5: Key Usage - digitalSignature(0x80) + keyEncipherment(0x20) + keyCertSign(0x04) = 0xA4
            // Step 6: Extended Key Usage - serverAuth
            certGenerator.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.BasicConstraints, true, new Org.BouncyCastle.Asn1.X509.BasicConstraints(true));
            // 0xA4 is the first byte of the KeyUsage bit string: bits 0, 2 and 5, which are
            // digitalSignature, keyEncipherment and keyCertSign.
            certGenerator.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.KeyUsage, true, new Org.BouncyCastle.Asn1.X509.KeyUsage(0xA4));
            certGenerator.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));

            // Step 7: Sign the certificate
            ISignatureFactory signatureFactory = new Asn1SignatureFactory(SignatureAlgorithm, keyPair.Private);
            var x509Cert = certGenerator.Generate(signatureFactory);

            // Step 8: Build PKCS#12 and return bytes
            var pkcsStore = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
            var certEntry = new Org.BouncyCastle.Pkcs.X509CertificateEntry(x509Cert);
            pkcsStore.SetCertificateEntry(CertificateAlias, certEntry);
            pkcsStore.SetKeyEntry(
                CertificateAlias,
                new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(keyPair.Private),
                new[] { certEntry });

            using (var ms = new MemoryStream())
            {
                // Saved with an empty password, so LoadCertificate opens it with a null password.
                pkcsStore.Save(ms, new char[0], new Org.BouncyCastle.Security.SecureRandom());
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Certificate status info returned from the certificate status endpoint.
    /// </summary>
    public class CertificateStatusInfo
    {
        public bool HttpsEnabled { get; set; }
        public bool Exists { get; set; }
        public bool IsValid { get; set; }
        public string Subject { get; set; }
        public string Thumbprint { get; set; }
        /// <summary>
        /// Nullable so the "not found" and "disabled" responses can leave the dates out.
        /// </summary>
        public DateTime? NotBefore { get; set; }
        public DateTime? NotAfter { get; set; }
        /// <summary>
        /// Stays 0 when no certificate is loaded, which cannot be told apart from "expires today".
        /// </summary>
        public int DaysUntilExpiry { get; set; }
        public List<string> SanEntries { get; set; }
        /// <summary>
        /// True when the certificate is loaded from a user-provided PFX file (CustomPfxPath is set).
        /// False when using an auto-generated self-signed certificate.
        /// </summary>
        public bool IsCustomPfx { get; set; }
        public string Message { get; set; }
    }
}
