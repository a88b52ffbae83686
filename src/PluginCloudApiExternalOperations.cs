/*
 * Connects the cloud API client's external operations to the plugin host. Outgoing calls go
 * through PluginContext.Operations on the host group's main terminal, and registrations pass each
 * incoming request to a plain callback.
 */
using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.WebKDS
{
    public class PluginCloudApiExternalOperations : ICloudApiExternalOperations
    {
        public TResponse CallExternalOperation<TRequest, TResponse>(
            int pluginModuleId,
            string serviceName,
            string operationName,
            TRequest request,
            SerializationBinder binder)
        {
            // The main terminal is looked up on every call, before the try, so a failure in this
            // lookup is not translated.
            var terminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;

            try
            {
                return PluginContext.Operations.CallExternalOperation<TRequest, TResponse>(
                    pluginModuleId,
                    serviceName,
                    operationName,
                    request,
                    terminal,
                    binder);
            }
            catch (Front.Api.Exceptions.ExternalOperationCallingException e)
            {
                // Rethrows the host's exception as the cloud client's type of the same name,
                // keeping its Reason and message and nesting the original as the inner exception.
                throw new Front.Api.CloudApi.Client.ExternalOperationCallingException(e.Reason, e.Message, e);
            }
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(
            string serviceName,
            string operationName,
            Func<TRequest, TResponse> callback)
        {
            // The host passes a tuple, and only Item1 reaches the callback. The returned handle
            // comes straight from the host.
            return PluginContext.Operations.RegisterExternalOperation<TRequest, TResponse>(
                serviceName,
                operationName,
                args => callback(args.Item1));
        }
    }
}
