using System;
using PELNERIX.Hosting.ServiceRun;
using Galmeza.Connector.SDK.Abstraction.Hosting;

namespace Galmeza.Connector.SDK.Abstraction.Hosting;

/// <summary>
/// Defines the definition of a context factory that build be provided by connector packages.
/// </summary>
/// <remarks>
/// The context builder interface below requires a generic building pattern of a context, sub containers etc.
/// This provides the ability for connectors that has different mechanism for building a context e.g new REST endpoints etc.
/// It also allows connectors to have multiple context builders for different scenario e.g. an Action processor context with JSS data only versus including an Legacy API Client.
/// </remarks>
public interface IContextFactory
{
    /// <summary>
    /// Provides the built context builder.
    /// </summary>
    /// <param name="serviceProvider"></param>
    /// <param name="serviceRunMessage"></param>
    /// <returns></returns>
    IContextBuilder GenerateContextBuilder(IServiceProvider serviceProvider, ServiceRunMessage serviceRunMessage);
}
