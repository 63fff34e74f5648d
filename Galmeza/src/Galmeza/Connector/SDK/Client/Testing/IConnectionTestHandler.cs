/*
 * Runs a connection test and returns its result asynchronously.
 */
using System.Threading.Tasks;

namespace Galmeza.Connector.SDK.Client.Testing;

public interface IConnectionTestHandler
{
    Task<TestConnectionResult> TestConnection();
}
