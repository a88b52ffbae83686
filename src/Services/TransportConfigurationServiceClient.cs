using System;
using System.Collections.Generic;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>What the plug-in asks the cloud configuration service for.</summary>
    public class TransportConfigurationRequest
    {
        /// <summary>The revision the plug-in holds; the cloud answers a configuration only when it has a newer one.</summary>
        public long Revision { get; set; }
    }

    /// <summary>Screen and queue activity changes the plug-in reports to the cloud.</summary>
    public class TransportActivityRequest
    {
        public List<ScreenActivityRecord> Screens { get; set; } = new List<ScreenActivityRecord>();
        public List<QueueActivityRecord> Queues { get; set; } = new List<QueueActivityRecord>();
    }

    /// <summary>
    /// The plug-in's client of the cloud configuration service. Its calls go through the host's
    /// external-operation bridge; the cloud calls <see cref="ConfigurationChanged"/> to push a new
    /// configuration.
    /// </summary>
    public class TransportConfigurationServiceClient
    {
        public const string ServiceName = "TransportConfiguration";

        /// <summary>Raised when the cloud pushes a configuration.</summary>
        public static event Action<TransportApiResponse> ConfigurationPushed;

        private readonly PluginCloudApiExternalOperations _operations = new PluginCloudApiExternalOperations();

        /// <summary>The terminal configuration; throws when the cloud cannot be reached.</summary>
        public TransportApiResponse GetConfiguration(long revision)
        {
            return _operations.CallExternalOperation<TransportConfigurationRequest, TransportApiResponse>(
                LicenseModuleIds.WebKdsPlugin, ServiceName, "GetConfiguration", new TransportConfigurationRequest { Revision = revision }, null);
        }

        /// <summary>Reports activity changes; true when the cloud took them.</summary>
        public bool SaveActivity(TransportActivityRequest request)
        {
            return _operations.CallExternalOperation<TransportActivityRequest, bool>(
                LicenseModuleIds.WebKdsPlugin, ServiceName, "SaveActivity", request, null);
        }

        /// <summary>Called by the cloud with a new configuration.</summary>
        public bool ConfigurationChanged(TransportApiResponse configuration)
        {
            ConfigurationPushed?.Invoke(configuration);
            return true;
        }
    }
}
