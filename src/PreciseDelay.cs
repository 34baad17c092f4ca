/*
 * Delays more precisely than Task.Delay alone by sleeping coarsely first and then spinning on a
 * Stopwatch until the full time has passed.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators
{
    internal static class PreciseDelay
    {
        public static async Task DelayAsync(int millisecondsDelay)
        {
            if (millisecondsDelay <= 0)
            {
                await Task.Yield();
                return;
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            // For 120 ms, Task.Delay(70) sleeps and then the loop spins until 120 ms have elapsed.
            // Delays of up to 50 ms spin the whole time and block the thread.
            if (millisecondsDelay > 50)
            {
                await Task.Delay(millisecondsDelay - 50).ConfigureAwait(false);
            }
            while (stopwatch.ElapsedMilliseconds < millisecondsDelay)
            {
                // 让出时间片
                Thread.Sleep(0);
            }
        }

    }

}
