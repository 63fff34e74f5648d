/*
 * Creates a new ContextBuilder on each call from the host provider, the run message and the
 * command line's local flag; it never returns null.
 */
using PELNERIX.Hosting;
using PELNERIX.Hosting.ServiceRun;
using System;
using Galmeza.Connector.SDK.Abstraction.Hosting;

namespace Galmeza.Connector.SDK.Hosting;

public class ContextFactory : IContextFactory
{
    private CommandLineOptions _commandLineOptions;

    public ContextFactory(CommandLineOptions commandLineOptions)
    {
        _commandLineOptions = commandLineOptions;
    }

    public IContextBuilder? GenerateContextBuilder(IServiceProvider serviceProvider, ServiceRunMessage serviceRunMessage)
    {
        return new ContextBuilder(serviceProvider, serviceRunMessage, _commandLineOptions.IsLocal);
    }
}
