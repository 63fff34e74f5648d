/*
 * Holds the entities loaded for one service run (subscriber, system and service definitions, their
 * configurations and the run request) and returns them through plain getters. It also keeps the
 * service collection it was given and builds a provider from it only on the first
 * GetDependencyContainer call.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace PELNERIX.Hosting;

public class HostContext : IHostContext
{
    private readonly Subscriber _subscriber;
    private readonly IServiceCollection _serviceCollection;
    private readonly ServiceConfig _serviceConfig;
    private readonly SystemConfig _systemConfig;
    private readonly System _system;
    private readonly Service _service;
    private readonly ServiceRunRequest _serviceRunRequest;
    private IServiceProvider _serviceProvider;

    public HostContext(Subscriber subscriber, ServiceConfig serviceConfig, SystemConfig systemConfig, System system,
        Service service,
        ServiceRunRequest serviceRunRequest, IServiceCollection serviceCollection)
    {
        _subscriber = subscriber;
        _serviceConfig = serviceConfig;
        _systemConfig = systemConfig;
        _system = system;
        _service = service;
        _serviceRunRequest = serviceRunRequest;
        _serviceCollection = serviceCollection;
    }

    public Subscriber GetSubscriber()
    {
        return _subscriber;
    }

    public ServiceConfig GetServiceConfig()
    {
        return _serviceConfig;
    }

    public SystemConfig GetSystemConfig()
    {
        return _systemConfig;
    }

    public System GetSystem()
    {
        return _system;
    }

    public Service GetService()
    {
        return _service;
    }

    public ServiceRunRequest GetServiceRunRequest()
    {
        return _serviceRunRequest;
    }

    public IServiceProvider GetDependencyContainer()
    {
        // Built once and cached, so registrations added to the collection before the first call
        // are included and later ones are not.
        return _serviceProvider ??= _serviceCollection.BuildServiceProvider();
    }
}
