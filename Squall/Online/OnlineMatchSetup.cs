using System;
using Squall.Characters.Presentation;
using Squall.Input;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Online
{
    /// <summary>The join-time resolver of an online match: maps ids to pack assets.</summary>
    /// <remarks>
    /// Entities are spawned from this scene's own prefabs: the payload carries ids and names,
    /// and this resolver turns them into the local asset.
    /// A named body is looked up among the scene's bodies; an empty or unknown name falls back
    /// to the player's number.
    /// </remarks>
    public sealed class OnlineMatchSetup : MonoBehaviour, IItemLookup
    {
        [SerializeField, Tooltip("Character prefabs for the other players, picked by player number.")]
        private GameObject[] _bodies = Array.Empty<GameObject>();

        [SerializeField, Tooltip("Every item a message may name by id (what can be held).")]
        private ItemDefinition[] _items = Array.Empty<ItemDefinition>();
        [SerializeField] private RarityDefinition[] _rarities = Array.Empty<RarityDefinition>();

        [SerializeField, Tooltip(
            "Switched off in an online match: what the network does not carry yet.")]
        private GameObject[] _offlineOnly = Array.Empty<GameObject>();

        [SerializeField, Tooltip(
            "Metres between the players' spawn points, in a row from the scene's player.")]
        private float _spawnSpacing = 3f;

        private System.Collections.Generic.Dictionary<int, ItemDefinition> _byId;

        /// <summary>Hand the lookup its prefabs.</summary>
        public void Configure(GameObject[] bodies, ItemDefinition[] items,
            RarityDefinition[] rarities, GameObject[] offlineOnly)
        {
            // A null array is stored as empty, so the lookups never have to check for null.
            _bodies = bodies ?? Array.Empty<GameObject>();
            _items = items ?? Array.Empty<ItemDefinition>();
            _rarities = rarities ?? Array.Empty<RarityDefinition>();
            _offlineOnly = offlineOnly ?? Array.Empty<GameObject>();
        }

        /// <summary>The match whose messages the join decodes and whose players it spawns.</summary>
        /// <remarks>A property, not a serialized field: the reference resolves on use.</remarks>
        public MatchSimulation Match => GetComponent<MatchSimulation>();

        /// <summary>The scene's one input source: where the downlink lands the other players' wishes.</summary>
        /// <remarks>The scene carries one player and one input; found on use, like the match.</remarks>
        public PlayerInputSource LocalInput => FindAnyObjectByType<PlayerInputSource>();

        /// <summary>The number of body prefabs the players are spread over.</summary>
        public int BodyCount => _bodies.Length;

        /// <summary>The body prefab for the index'th player of the match, or null.</summary>
        public GameObject Body(int index)
        {
            // Double modulo keeps the slot in range for negative indices too: with 3 bodies, index
            // -1 gives ((-1 % 3) + 3) % 3 = 2, and index 4 gives 1. An empty roster returns null
            // rather than dividing by zero.
            return _bodies.Length == 0 ? null : _bodies[((index % _bodies.Length) + _bodies.Length) % _bodies.Length];
        }

        /// <summary>A player's own body when a message (or the picker) names it, the roster otherwise.</summary>
        /// <remarks>A prefab matches its name exactly or by an "_" + name suffix, ignoring case.
        /// The index stays the fallback for an unknown name.</remarks>
        public GameObject Body(string name, int index)
        {
            if (!string.IsNullOrEmpty(name))
            {
                foreach (GameObject body in _bodies)
                {
                    // An exact match is case-sensitive, but the suffix match ignores case, so a
                    // name "Ana" matches a prefab "Crew_ana". The first match in roster order wins
                    // when several prefabs share a suffix.
                    if (body != null && (body.name == name || body.name.EndsWith("_" + name, StringComparison.OrdinalIgnoreCase)))
                    {
                        return body;
                    }
                }
            }
            return Body(index);
        }

        /// <summary>Wear a shared body like its owner: the look the message names.</summary>
        public static void Dress(GameObject character, in CharacterLook look)
        {
            // The search includes inactive children, so a body that is still switched off can be
            // dressed. A body with no appearance is left as it is.
            CharacterAppearance appearance = character.GetComponentInChildren<CharacterAppearance>(true);
            if (appearance == null)
            {
                return;
            }
            // Randomizing is switched off before wearing the look, so the body keeps the look from
            // the message instead of drawing its own.
            appearance.Randomize = false;
            appearance.Wear(look);
        }

        /// <summary>The asset a message's rarity travels as.</summary>
        public RarityDefinition Rarity(Rarity rarity)
        {
            foreach (RarityDefinition candidate in _rarities)
            {
                // The first non-null asset with this tier wins, and an unknown tier returns null.
                if (candidate != null && candidate.Rarity == rarity)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>The asset a message's item id travels as, or null for "nothing held".</summary>
        public ItemDefinition Item(int id)
        {
            if (_byId == null)
            {
                // The table is built on first lookup and never rebuilt, so a Configure call after
                // the first Item call leaves the old items in place.
                _byId = new System.Collections.Generic.Dictionary<int, ItemDefinition>();
                foreach (ItemDefinition item in _items)
                {
                    if (item != null)
                    {
                        // On duplicate ids the later item in the array overwrites the earlier one.
                        _byId[item.Id] = item;
                    }
                }
            }
            // Id 0 always means nothing held and returns null, even if an item was registered with
            // id 0.
            return id != 0 && _byId.TryGetValue(id, out ItemDefinition found) ? found : null;
        }

        /// <summary>The spawn position for the place'th body, a row from the scene's player.</summary>
        public Vector3 SpawnPoint(Vector3 origin, float yaw, int place)
        {
            // Places run along the yaw-rotated right axis at _spawnSpacing metres each: with
            // spacing 3 and yaw 0, place 2 lands 6 metres along +X from the origin. Place 0 is the
            // origin itself.
            return origin + Quaternion.Euler(0f, yaw, 0f) * Vector3.right * (_spawnSpacing * place);
        }

        /// <summary>Switch off what only the offline game uses.</summary>
        public void SwitchOffOfflineOnly()
        {
            foreach (GameObject part in _offlineOnly)
            {
                if (part != null)
                {
                    part.SetActive(false);
                }
            }
        }
    }
}
