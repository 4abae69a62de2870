/*
 * A cancellation contract made of a check with an optional wait (default 0 ms) and a forced
 * cancel.
 */
namespace QuadeVan.Common
{
    public interface ICancellable
    {
        void CheckCancel(int maxWaitMillis = 0);
        void ForceCancel();
    }
}
