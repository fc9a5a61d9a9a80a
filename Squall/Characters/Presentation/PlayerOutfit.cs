using System;
using UnityEngine;

namespace Squall.Characters.Presentation
{
    /// <summary>
    /// Applies the player's chosen look to this model: swaps in the chosen
    /// body's model when it differs from the one this model was built with,
    /// then wears the look's accessories.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    [RequireComponent(typeof(CharacterAppearance))]
    public sealed class PlayerOutfit : MonoBehaviour
    {
        [Serializable]
        public struct Body
        {
            public string Name;
            [Tooltip("A combatant prefab of this body: its model is copied.")]
            public GameObject Prefab;
        }

        /// <summary>
        /// Ordered by time 1000 earlier so the model is swapped before the presenter's Awake caches
        /// bones and renderers.
        /// </summary>
        [SerializeField] private Body[] _bodies = Array.Empty<Body>();
        [SerializeField, Tooltip("The body this model was built with.")]
        private string _body;

        public void Configure(string body, Body[] bodies)
        {
            _body = body;
            _bodies = bodies;
        }

        private void Awake()
        {
            var look = PlayerLook.Load();
            // An empty or unchanged body keeps the built model.
            if (!string.IsNullOrEmpty(look.Body) && look.Body != _body) Swap(look.Body);
            GetComponent<CharacterAppearance>().Wear(look);
        }

        // Replaces the model with the chosen body's: the current children are
        // destroyed, the prefab's children moved in, and the animator and the
        // appearance re-pointed at them.
        private void Swap(string body)
        {
            GameObject prefab = null;
            foreach (var b in _bodies)
                if (b.Name == body) prefab = b.Prefab;
            var fresh = prefab != null ? prefab.GetComponentInChildren<CharacterAppearance>(true) : null;
            // An unknown name or a prefab without an appearance leaves the model as it is.
            if (fresh == null) return;
            var staging = new GameObject("OutfitSwap");
            // Inactive staging keeps the clone's components from waking while it is copied.
            staging.SetActive(false);
            try
            {
                var clone = Instantiate(fresh.gameObject, staging.transform);
                // Children are destroyed immediately, last first, so the index stays valid and no
                // old bones remain.
                for (int i = transform.childCount - 1; i >= 0; i--)
                    DestroyImmediate(transform.GetChild(i).gameObject);
                // Taking child 0 each time, because moving it shifts the rest down.
                while (clone.transform.childCount > 0)
                    clone.transform.GetChild(0).SetParent(transform, false);
                var animator = GetComponent<Animator>();
                animator.avatar = clone.GetComponent<Animator>().avatar;
                // Rebind binds the animator to the new avatar's bones.
                animator.Rebind();
                GetComponent<CharacterAppearance>().Adopt(clone.GetComponent<CharacterAppearance>());
                _body = body;
            }
            finally { Destroy(staging); }
        }
    }
}
