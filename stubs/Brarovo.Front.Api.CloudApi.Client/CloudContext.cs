// Stand-in for the cloud client library (Brarovo.Front.Api.CloudApi.Client): the plug-in hands it
// a log and the host's external-operation bridge, then registers a factory of its cloud services.
// Registered, the context lets the cloud call a method of a plug-in service: the cloud sends the
// service's class name, the method name and the JSON of its argument through the bridge.
using System;
using System.Linq;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Exceptions;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.CloudApi.Client
{
    public interface ICloudApiClientLog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface ICloudApiExternalOperations
    {
        TResponse CallExternalOperation<TRequest, TResponse>(int pluginModuleId, string serviceName, string operationName, TRequest request, SerializationBinder binder);

        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<TRequest, TResponse> callback);
    }

    public interface ICloudServiceFactory
    {
        T CreateService<T>();
    }

    /// <summary>A cloud call that failed, with the host's reason.</summary>
    public class ExternalOperationCallingException : Exception
    {
        public ExternalOperationCallingException(ExternalOperationCallingReason reason, string message, Exception innerException)
            : base(message, innerException)
        {
            Reason = reason;
        }

        public ExternalOperationCallingReason Reason { get; }
    }

    /// <summary>A call of the cloud into a plug-in service.</summary>
    public class CloudServiceInvocation
    {
        public string Service { get; set; }
        public string Method { get; set; }
        public string Payload { get; set; }
    }

    public class CloudContext : IDisposable
    {
        public const string ServiceName = "CloudApi";
        public const string InvokeOperation = "Invoke";

        private readonly ICloudApiClientLog _log;
        private readonly ICloudApiExternalOperations _operations;
        private ICloudServiceFactory _factory;
        private IDisposable _registration;

        public CloudContext(ICloudApiClientLog log, ICloudApiExternalOperations operations)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _operations = operations ?? throw new ArgumentNullException(nameof(operations));
        }

        /// <summary>Lets the cloud call the services the factory creates.</summary>
        public void Register(ICloudServiceFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _registration = _operations.RegisterExternalOperation<CloudServiceInvocation, string>(ServiceName, InvokeOperation, Invoke);
            _log.Info("CloudContext registered.");
        }

        private string Invoke(CloudServiceInvocation invocation)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
                .FirstOrDefault(t => t.Name == invocation.Service || t.FullName == invocation.Service)
                ?? throw new InvalidOperationException($"Unknown cloud service {invocation.Service}.");
            var service = typeof(ICloudServiceFactory).GetMethod(nameof(ICloudServiceFactory.CreateService)).MakeGenericMethod(type).Invoke(_factory, null);
            var method = type.GetMethods().FirstOrDefault(m => m.Name == invocation.Method && m.GetParameters().Length == 1)
                ?? throw new InvalidOperationException($"Unknown cloud method {invocation.Service}.{invocation.Method}.");
            var argument = JsonConvert.DeserializeObject(invocation.Payload ?? "null", method.GetParameters()[0].ParameterType);
            _log.Info($"Cloud calls {type.Name}.{method.Name}.");
            return JsonConvert.SerializeObject(method.Invoke(service, new[] { argument }));
        }

        public void Dispose()
        {
            _registration?.Dispose();
            _registration = null;
        }
    }
}
