/*
 * Defines an identified probe that lists the run scopes it belongs to and asynchronously returns a
 * list of check results.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ObmeLor.Models;

namespace ObmeLor.Services.Preflight
{
    public interface IPreflightProbe
    {
        string Id { get; }
        IReadOnlyCollection<PreflightRunScope> Scopes { get; }
        /// <summary>
        /// The token defaults to an uncancellable one, so callers may omit it.
        /// </summary>
        Task<IReadOnlyList<PreflightCheckResult>> RunAsync(CancellationToken cancellationToken = default);
    }

    public enum PreflightRunScope
    {
        Installer,
        FirstRun,
        EveryStart,
        OnDemand
    }
}
