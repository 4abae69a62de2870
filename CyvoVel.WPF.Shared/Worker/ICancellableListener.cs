/*
 * Cancellable listener that also supplies a CancellationTokenSource through NewCancellationToken.
 */
using QuadeVan.Common;
using System.Threading;

namespace CyvoVel.WPF.Worker {
    public interface ICancellableListener : ICancellable {
        CancellationTokenSource NewCancellationToken { get; } 
    }
}
