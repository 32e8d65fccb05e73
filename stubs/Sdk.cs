// Stand-in for the host program's plug-in SDK: the entity types, states and SDK errors that the
// plugins read.
namespace Genetec.Sdk
{
    using System;

    public enum EntityType
    {
        Area,
        Role,
        Device
    }

    public enum State
    {
        Running,
        Unknown
    }

    public enum SdkError
    {
        EntityNotFound
    }

    public class SdkException : Exception
    {
        public SdkException(SdkError errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public SdkError ErrorCode { get; }
    }
}
