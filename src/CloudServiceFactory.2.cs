/*
 * Creates service instances by requested type; only TransportConfigurationServiceClient is
 * recognized, and each call returns a new instance.
 */
using System;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.WebKDS.Services;

namespace Brarovo.Front.Api.WebKDS
{
    /// <summary>
    /// Factory for creating typed services.
    /// </summary>
    public class CloudServiceFactory : ICloudServiceFactory
    {
        /// <inheritdoc />
        public T CreateService<T>()
        {
            if (typeof(T) == typeof(TransportConfigurationServiceClient))
                return (T)(object)new TransportConfigurationServiceClient();
            
            // Any other type argument fails at runtime rather than at compile time.
            throw new InvalidOperationException($"Unknown cloud service type: {typeof(T)}");
        }
    }
}
