/*
 * Exception type the hosting code throws for setup and resolution failures. Its constructors only
 * pass a message, an inner exception or serialization data on to Exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Galmeza.Connector.SDK.Hosting;

[ExcludeFromCodeCoverage(Justification = "Implementation is a pass through to the base Exception. No logic to validate.")]
public class ServiceRunnerException : Exception
{
    public ServiceRunnerException() : base()
    {

    }

    public ServiceRunnerException(string message) : base(message)
    {

    }

    public ServiceRunnerException(string message, Exception innerException) : base(message, innerException)
    {

    }

    protected ServiceRunnerException(SerializationInfo info, StreamingContext context) : base(info, context)
    {

    }
}
