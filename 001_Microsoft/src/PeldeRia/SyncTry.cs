using System;

namespace PeldeRia.BEVCPP.SCG.HJC
{
    internal static class SyncTry
    {
        internal static void TryCatch(Action action, Action<Exception> onError)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                onError?.Invoke(exception);
            }
        }
    }
}
