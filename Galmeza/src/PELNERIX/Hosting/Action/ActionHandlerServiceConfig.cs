/*
 * Service configuration for the action handler service that adds nothing beyond ServiceConfig.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace PELNERIX.Hosting.Action
{
    public class ActionHandlerServiceConfig: ServiceConfig
    {

        public ActionHandlerServiceConfig()
        {

        }
    }
}
