using System;
using System.Threading;

namespace ObdeNix.ALPR.WebServer.Playback.Util
{
    /// <summary>Raised when a job could not get a slot in time.</summary>
    public sealed class BusyException : InvalidOperationException
    {
        public BusyException() : base("busy")
        {
        }
    }

    /// <summary>Bounds concurrent work.</summary>
    public sealed class WorkGate
    {
        private readonly SemaphoreSlim _slots;

        public int Capacity { get; private set; }

        public WorkGate(int capacity)
        {
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException("capacity");
            }
            Capacity = capacity;
            _slots = new SemaphoreSlim(capacity, capacity);
        }

        /// <summary>Runs work with a slot.</summary>
        public T Run<T>(Func<T> work)
        {
            _slots.Wait();
            try
            {
                return work();
            }
            finally
            {
                // Released in finally, so a job that throws still frees its slot.
                _slots.Release();
            }
        }

        /// <summary>Runs work with a slot, but gives up at the timeout.</summary>
        public T Run<T>(TimeSpan timeout, Func<T> work)
        {
            // On timeout no slot was taken, so none is released. The work never runs, and the
            // caller gets BusyException.
            if (!_slots.Wait(timeout))
            {
                throw new BusyException();
            }
            try
            {
                return work();
            }
            finally
            {
                _slots.Release();
            }
        }

        /// <summary>Reads the slot count from a variable, or takes the default, clamped to 1..8.</summary>
        public static int CapacityFromEnvironment(string variable, int defaultCapacity)
        {
            int requested;
            if (!int.TryParse(Environment.GetEnvironmentVariable(variable), out requested))
            {
                requested = defaultCapacity;
            }
            // For example, "20" gives 8, and "0" or "-3" gives 1. Unset or "abc" falls back to the
            // default, which is clamped too.
            return Math.Max(1, Math.Min(8, requested));
        }
    }
}
