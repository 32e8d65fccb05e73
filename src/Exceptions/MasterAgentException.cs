/*
 * Defines the exception type for master and agent failures, with the standard constructors: empty,
 * message, message plus inner exception, and the protected serialization constructor.
 */
namespace Genetec.Plugins.Kiwi.MasterAgent.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    public class MasterAgentException : Exception
    {
        public MasterAgentException()
        {

        }

        public MasterAgentException(string message)
            : base(message)
        {

        }

        public MasterAgentException(string message, Exception innerException)
            : base(message, innerException)
        {

        }

        protected MasterAgentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }
}
