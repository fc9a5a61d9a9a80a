using System.Collections.Generic;
using UnityEngine;

namespace Squall.Net
{
    /// <summary>
    /// Keeps a retiring link alive a short while before it is disposed, so that what it already has
    /// in flight can still be delivered. Once the game is quitting, retired links are held for
    /// <see cref="Quit"/> to free. The Unity runner below owns the delay.
    /// </summary>
    public static class PeerLinkRetirement
    {
        public const float Seconds = 0.5f;

        // How long Quit waits before freeing the links, so the goodbyes it asked for can go out.
        private const int QuitWaitMilliseconds = 150;

        // Links retired on the quit path: there is no Update left to age them.
        private static readonly List<PeerLink> Quitting = new();

        public static void Retire(PeerLink link)
        {
            // Outside play mode there is no runner to age links, so it is disposed straight away.
            if (!Application.isPlaying)
            {
                link.Dispose();
                return;
            }
            // Once quitting, the runner no longer ages links: hold it for Quit.
            if (Runner.Closing) { Quitting.Add(link); return; }
            // Aged by real time, so a paused game or zero time scale still frees it.
            Runner.Get().Add(link, Time.realtimeSinceStartup + Seconds);
        }

        /// <summary>
        /// Stops aging links, says the pending goodbyes, and frees the links after a short wait,
        /// so the native connection can deliver what is already in its buffers before it closes.
        /// </summary>
        public static void Quit(System.Action sayGoodbye)
        {
            Runner.Closing = true;
            // Goodbyes are sent after Closing is set, so links retired during them are held here,
            // not aged.
            sayGoodbye?.Invoke();
            // No held links and none aging: nothing in flight to drain, so return at once.
            if (Quitting.Count == 0 && !Runner.HasLinks) return;
            // Blocks the main thread on quit to let the native connection flush.
            System.Threading.Thread.Sleep(QuitWaitMilliseconds);
            foreach (var link in Quitting) link.Dispose();
            Quitting.Clear();
            Runner.DisposeAll();
        }

        /// <summary>Owns the clock the aging links count by.</summary>
        private sealed class Runner : MonoBehaviour
        {
            private static Runner _instance;

            // Set once Quit has begun: links retired from then on are held for Quit.
            public static bool Closing;

            private readonly List<(PeerLink Link, float At)> _links = new();

            /// <summary>
            /// Resets the statics at each play-mode start, which matters when domain reload is
            /// turned off.
            /// </summary>
            [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
            private static void ResetSession()
            {
                Closing = false;
                Quitting.Clear();
            }

            public static bool HasLinks => _instance != null && _instance._links.Count > 0;

            public static void DisposeAll() { if (_instance != null) _instance.OnDestroy(); }

            public static Runner Get()
            {
                if (_instance == null)
                {
                    // Hidden and kept across scene loads, so a scene change does not drop links
                    // still aging.
                    var runner = new GameObject("PeerLinkRetirement") { hideFlags = HideFlags.HideInHierarchy };
                    Object.DontDestroyOnLoad(runner);
                    _instance = runner.AddComponent<Runner>();
                }
                return _instance;
            }

            // Freed by Update once its time has come.
            public void Add(PeerLink link, float at) => _links.Add((link, at));

            private void Update()
            {
                // Backwards so RemoveAt does not skip the next entry.
                for (int i = _links.Count - 1; i >= 0; i--)
                {
                    if (Time.realtimeSinceStartup < _links[i].At) continue;
                    _links[i].Link.Dispose();
                    _links.RemoveAt(i);
                }
            }

            /// <summary>
            /// Also called directly by DisposeAll; disposing every held link at once.
            /// </summary>
            private void OnDestroy()
            {
                foreach ((var link, _) in _links) link.Dispose();
                _links.Clear();
            }
        }
    }
}
