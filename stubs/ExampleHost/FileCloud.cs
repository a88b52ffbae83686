// Stand-in for the cloud behind the host's external operations: it keeps the terminal
// configuration (the cloud's configuration answer, as JSON) in a file in its folder, answers the
// plug-in's configuration request with it when it is newer than the plug-in's revision, takes the
// plug-in's screen activity reports, and can push a new configuration to the plug-in.
using System;
using System.IO;
using Brarovo.Front.Api;
using Brarovo.Front.Api.CloudApi.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.ExampleHost
{
    public class FileCloud
    {
        private readonly HostOperations _host;
        private readonly string _folder;

        public FileCloud(string folder, HostOperations host)
        {
            _folder = folder;
            _host = host;
            Directory.CreateDirectory(folder);
        }

        public string ConfigurationPath => Path.Combine(_folder, "configuration.json");
        public string ActivityPath => Path.Combine(_folder, "activity.log");

        /// <summary>False while the host has no connection to the cloud.</summary>
        public bool Online { get; set; } = true;

        public long Revision => File.Exists(ConfigurationPath) ? (long?)JObject.Parse(File.ReadAllText(ConfigurationPath))["revision"] ?? 0 : 0;

        public void SetConfiguration(string json)
        {
            JObject.Parse(json);
            File.WriteAllText(ConfigurationPath, json);
        }

        /// <summary>Keeps the new configuration and pushes it to the plug-in.</summary>
        public void Push(string json)
        {
            SetConfiguration(json);
            if (!Online)
                return;
            var invocation = new CloudServiceInvocation { Service = "TransportConfigurationServiceClient", Method = "ConfigurationChanged", Payload = json };
            _host.InvokeRegisteredOperation(CloudContext.ServiceName, CloudContext.InvokeOperation, JsonConvert.SerializeObject(invocation));
        }

        /// <summary>Answers an external operation the plug-in calls through the host.</summary>
        public string Handle(int moduleId, string serviceName, string operationName, string requestJson)
        {
            if (!Online)
                throw new Brarovo.Front.Api.Exceptions.ExternalOperationCallingException(Brarovo.Front.Api.Exceptions.ExternalOperationCallingReason.ServiceUnavailable, "The cloud is not reachable.");

            switch (serviceName + "/" + operationName)
            {
                case "TransportConfiguration/GetConfiguration":
                    var known = (long?)JObject.Parse(requestJson)["Revision"] ?? -1;
                    return Revision > known ? File.ReadAllText(ConfigurationPath) : new JObject { ["revision"] = known }.ToString();
                case "TransportConfiguration/SaveActivity":
                    File.AppendAllText(ActivityPath, DateTime.UtcNow.ToString("O") + " " + requestJson + Environment.NewLine);
                    return "true";
                default:
                    throw new Brarovo.Front.Api.Exceptions.ExternalOperationCallingException(Brarovo.Front.Api.Exceptions.ExternalOperationCallingReason.OperationNotFound, $"No cloud operation {serviceName}/{operationName}.");
            }
        }
    }
}
