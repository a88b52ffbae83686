/*
 * Creates cloud service clients by their requested type; TransportConfigurationServiceClient is
 * the only type it knows, and each call returns a new instance.
 */
using System;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.WebKDS.Services;

namespace Brarovo.Front.Api.WebKDS
{
    public class CloudServiceFactory : ICloudServiceFactory
    {
        public T CreateService<T>()
        {
            if (typeof(T) == typeof(TransportConfigurationServiceClient))
            {
                return (T)(object)new TransportConfigurationServiceClient();
            }

            // Any other type argument throws here instead of returning a default value.
            throw new InvalidOperationException(string.Format("Unknown cloud service type: {0}", typeof(T)));
        }
    }
}
