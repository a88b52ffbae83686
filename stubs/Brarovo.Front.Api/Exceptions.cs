// Stand-in for the Front host's exception types (Brarovo.Front.Api.Exceptions) that the plug-in
// catches or rethrows.
using System;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>The host refused an operation to the given credentials.</summary>
    public class PermissionDeniedException : Exception
    {
        public PermissionDeniedException(string message) : base(message)
        {
        }
    }

    /// <summary>The host found no user for the given PIN.</summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message)
        {
        }
    }

    /// <summary>Why an external (cloud) operation could not be called.</summary>
    public enum ExternalOperationCallingReason
    {
        Unknown,
        ServiceUnavailable,
        OperationNotFound,
        Timeout
    }

    /// <summary>An external (cloud) operation failed in the host.</summary>
    public class ExternalOperationCallingException : Exception
    {
        public ExternalOperationCallingException(ExternalOperationCallingReason reason, string message, Exception innerException = null)
            : base(message, innerException)
        {
            Reason = reason;
        }

        public ExternalOperationCallingReason Reason { get; }
    }
}
