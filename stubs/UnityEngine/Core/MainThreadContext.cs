// Stand-in for Unity's UnitySynchronizationContext, written here from the game's callers; not the maker's code.
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    /// <summary>The player loop's synchronization context: an `await` in game code comes back on the main
    /// thread, in the frame loop (after Update), as in Unity, never on a pool thread beside it.</summary>
    sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback call, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        /// <summary>
        /// Inherited Send runs on any calling thread; Unity's waits for the main thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        /// <summary>Tests: what a finished run left posted is dropped with it.</summary>
        public void Clear()
        {
            while (queue.TryDequeue(out _)) { }
        }

        /// <summary>Runs what was posted so far; what those post runs next frame.</summary>
        public void Drain()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
            {
                try { item.call(item.state); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }
    }
}
