/*
 * Lets only one process at a time hold a named mutex. The first process to create it owns it until
 * Dispose releases it. Any other caller gets false and no gate.
 */
using System.Threading;

namespace NorroTia.App;

sealed class SingleInstanceGate : IDisposable
{
    private bool _ownsMutex = true;
    private readonly Mutex _mutex;

    private SingleInstanceGate(Mutex mutex) => _mutex = mutex;

    public static bool TryAcquire(string name, out SingleInstanceGate? gate)
    {
        try
        {
            // Requests initial ownership. When createdNew is false, another process already holds
            // the name, so the handle is closed without owning the mutex.
            var mutex = new Mutex(true, name, out var createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                gate = null;
                return false;
            }
            gate = new SingleInstanceGate(mutex);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            gate = null;
            return false;
        }
    }

    public void Dispose()
    {
        // The flag stops a second Dispose from releasing the mutex again.
        if (_ownsMutex)
        {
            _ownsMutex = false;
            _mutex.ReleaseMutex();
        }
        _mutex.Dispose();
    }
}
