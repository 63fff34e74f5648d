/*
 * Prepares and runs connection tests. InitializeContext takes optional connection and test ids
 * plus a run message and returns a bool, while TestAsync requires both ids.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.ServiceRun;

namespace Galmeza.Connector.SDK;

public interface IConnectionTestRunner
{
    Task<bool> InitializeContext(Guid? connectionId, Guid? testId, ServiceRunMessage serviceRunMessage,
        CancellationToken cancellationToken);

    Task TestAsync(Guid connectionId, Guid testId, CancellationToken cancellationToken);
}
