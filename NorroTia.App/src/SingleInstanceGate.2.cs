/*
 * Keeps a named mutex with whichever caller first creates it: TryAcquire creates it owned and
 * returns a gate only if this call created it, otherwise disposing the handle and returning false.
 * Dispose releases ownership once, then closes the handle.
 */
using System;
using System.Threading;

namespace NorroTia.App;

internal sealed class SingleInstanceGate : IDisposable
{
    private readonly Mutex _mutex;
    private bool _ownsMutex = true;

    private SingleInstanceGate(Mutex mutex)
    {
        _mutex = mutex;
    }

    public static bool TryAcquire(string name, out SingleInstanceGate? gate)
    {
        var mutex = new Mutex(initiallyOwned: true, name, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            gate = null;
            return false;
        }

        gate = new SingleInstanceGate(mutex);
        return true;
    }

    public void Dispose()
    {
        if (_ownsMutex)
        {
            _ownsMutex = false;
            // This must run on the acquiring thread, since mutex ownership is per thread.
            _mutex.ReleaseMutex();
        }

        _mutex.Dispose();
    }
}
