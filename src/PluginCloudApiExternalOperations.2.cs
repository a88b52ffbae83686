using System;
using Brarovo.Front.Api.CloudApi.Client;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.WebKDS
{
    /// <summary>
    /// Implements the mechanism for calling external operations through the plugin,
    /// forwarding requests via PluginContext.Operations.CallExternalOperation.
    /// </summary>
    public class PluginCloudApiExternalOperations : ICloudApiExternalOperations
    {
        /// <inheritdoc />
        public TResponse CallExternalOperation<TRequest, TResponse>(int pluginModuleId,
            string serviceName, string operationName, TRequest request, SerializationBinder binder)
        {
            // The call is always routed to the main terminal of the host group, so it is resolved
            // once before the try block; a failure here is not converted below.
            var mainTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;
            try
            {
                // Call external operation through regular SDK mechanism
                return PluginContext.Operations.CallExternalOperation<TRequest, TResponse>(
                    pluginModuleId, serviceName, operationName, request, mainTerminal, binder, null);
            }
            catch (Exceptions.ExternalOperationCallingException e)
            {
                // Convert exception from Api exception to CloudApi.Client exception
                throw new ExternalOperationCallingException(e.Reason, e.Message, e);
            }
        }

        /// <inheritdoc />
        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName,
            string operationName, Func<TRequest, TResponse> callback) =>
            PluginContext.Operations.RegisterExternalOperation<TRequest, TResponse>(
                serviceName, operationName,
                args => callback(args.Item1),    // Pass only the request to the callback
                null, null);
    }
}
