/*
 * Gives every living character near the camera footstep sounds, plus a splash or puff of dust or
 * snow on landings and on entering water. Each LateUpdate walks the match's hittables and keeps
 * one Feet record per entity id. From the change in move mode and the ground distance covered
 * since the last frame, it decides when a splash, a landing or a stride step happens. SurfaceAt
 * picks the sound set: a water trigger first, then a downward ray that reads the layer, the
 * terrain's dominant texture or the collider's name. Puffs come from a ring of particle systems
 * built in Awake, and Configure swaps in the sounds, the player and the dust material.
 */
using System;
using System.Collections.Generic;
using Squall.Audio;
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.World.Presentation
{
    /// <summary>
    /// What the feet touch. Footsteps of every living character near the
    /// camera, by the surface underfoot and by the gait, and a puff of dust,
    /// snow or spray on landings and on entering the water.
    /// </summary>
    [DefaultExecutionOrder(40)]
    public sealed class SurfaceEffects : MonoBehaviour
    {
        /// <summary>
        /// Indexed by (int)Surface in Step; a surface whose value is past the end plays a null set.
        /// </summary>
        [SerializeField]
        private SoundSet[] _steps = new SoundSet[6];
        [Tooltip("Footsteps are heard this far (m).")]
        [SerializeField] private float _range = 45;
        [Tooltip("The player's own steps (and the team-mate's in duos), relative to others'.")]
        [SerializeField] private float _ownVolume = 0.6f;
        [SerializeField] private SimCharacter _player;
        [SerializeField] private Material _dustMaterial;

        private readonly Dictionary<int, Feet> _feet = new();
        /// <summary>
        /// A ring of eight systems; a ninth puff in quick succession restarts the first.
        /// </summary>
        private readonly List<ParticleSystem> _puffs = new();
        private int _nextPuff;
        private MatchSimulation _match;

        /// <summary>Every footstep heard near the camera, with its loudness.</summary>
        public static event System.Action<SimCharacter, float> Stepped;

        /// <summary>
        /// Shared by all callers; only whether the overlap finds anything matters, so two slots are
        /// enough.
        /// </summary>
        private static readonly Collider[] s_water = new Collider[2];

        public void Configure(
            SimCharacter player,
            SoundSet grass, SoundSet snow, SoundSet sand, SoundSet wood,
            SoundSet stone, SoundSet water, Material dust)
        {
            _player = player;
            // The order must follow the Surface values, because Step indexes this array by them.
            _steps = new[] { grass, snow, sand, wood, stone, water };
            _dustMaterial = dust;
            // Puffs built in Awake kept the earlier material, so the new one is pushed to each.
            foreach (ParticleSystem puff in _puffs)
                puff.GetComponent<ParticleSystemRenderer>().sharedMaterial = dust;
        }

        public void SetPlayer(SimCharacter player)
        {
            _player = player;
        }

        private void Awake()
        {
            for (int i = 0; i < 8; i++) _puffs.Add(CreatePuff());
        }

        private void OnEnable()
        {
            // Looked up once per enable; if no match is found, LateUpdate returns until the next
            // enable.
            _match = MatchSimulation.Current != null
                ? MatchSimulation.Current
                : FindAnyObjectByType<MatchSimulation>();
        }

        // ------------------------------------------------------------- footsteps

        private void LateUpdate()
        {
            if (_match == null || Camera.main == null) return;
            Vector3 listener = Camera.main.transform.position;
            IReadOnlyList<IHittable> all = _match.Hittables;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] is not SimCharacter c || !c.IsAlive) continue;
                Vector3 at = c.transform.position;
                // A first sighting seeds Last and Mode with the current values, so no splash,
                // landing or stride fires on that frame.
                if (!_feet.TryGetValue(c.EntityId, out Feet feet))
                    _feet[c.EntityId] = feet = new Feet { Last = at, Mode = c.Motor.Mode };

                CharacterMotor m = c.Motor;
                bool near = (at - listener).sqrMagnitude < _range * _range;

                // Into the water: a splash.
                if (near && m.Mode == MoveMode.Swimming && feet.Mode != MoveMode.Swimming)
                {
                    // The mode comparison makes this fire only on the frame the character turns
                    // Swimming.
                    Step(Surface.Water, at, 1.2f);
                    Puff(at, new Color(0.85f, 0.95f, 1f, 0.8f), 1.4f);
                }

                // The landing after a fall: a step, and dust or a snow-wreath.
                if (near && m.Mode == MoveMode.Grounded
                    && (feet.Mode is MoveMode.Airborne or MoveMode.Gliding)
                    && feet.FallSpeed > 7)
                {
                    // FallSpeed still holds last frame's value here. For example, falling at 8 m/s
                    // and then Grounded counts as a landing, while 6 m/s gives none.
                    Surface here = SurfaceAt(at);
                    Step(here, at, 1.1f);
                    if (here is Surface.Grass or Surface.Snow or Surface.Sand)
                        Puff(at, here == Surface.Snow
                            ? new Color(0.95f, 0.97f, 1f, 0.7f)
                            : new Color(0.75f, 0.65f, 0.5f, 0.6f), 1f);
                }
                // This must come after the landing test, which needs the previous frame's fall
                // speed.
                feet.FallSpeed = Mathf.Max(0f, -m.Velocity.y);
                feet.Mode = m.Mode;

                // Distance covered, by the gait: a step each stride.
                Vector3 step = at - feet.Last;
                feet.Last = at;
                bool onGround = m.Mode is MoveMode.Grounded or MoveMode.Swimming;
                // A value of 25 is 5 m squared, so a move of over 5 m in one frame is treated as a
                // jump in position. It resets the count instead of playing a burst of steps.
                if (!onGround || step.sqrMagnitude > 25f)
                {
                    // Airborne or teleported: nothing to count.
                    feet.Travelled = 0;
                    continue;
                }
                // Only horizontal distance counts, so slopes and bobbing in water add nothing.
                feet.Travelled += new Vector2(step.x, step.z).magnitude;
                float speed = new Vector2(m.Velocity.x, m.Velocity.z).magnitude;
                // For example, walking at 5 m/s gives a stride of 1.35 + 0.6 = 1.95 m, while
                // swimming always uses 2.4 m.
                float stride = m.Mode == MoveMode.Swimming ? 2.4f : 1.35f + 0.12f * speed;
                // Distance is counted even when the character is out of range, so strides stay in
                // step as it comes near.
                if (feet.Travelled < stride) continue;
                feet.Travelled = 0;

                // Heard steps are as loud as the gait.
                if (!near) continue;
                // Volume tiers: crouched 0.3, slower than 4 m/s 0.6, sprinting 1, otherwise 0.85.
                float volume = m.Crouched ? 0.30f
                    : speed < 4f ? 0.60f
                    : m.Sprinting ? 1f : 0.85f;

                // Listeners get the full volume, before the player's own steps are made quieter.
                Stepped?.Invoke(c, volume);

                // The player's own steps, and a team-mate's, are quieter.
                if (c == _player || (_player != null && _player.IsTeamMateOf(c)))
                    volume *= _ownVolume;

                Step(m.Mode == MoveMode.Swimming ? Surface.Water : SurfaceAt(at), at, volume);
            }
        }

        private void Step(Surface surface, Vector3 position, float loudness)
        {
            // Raised 0.1 m off the ground.
            AudioPlayer.Play(
                (int)surface < _steps.Length ? _steps[(int)surface] : null,
                position + Vector3.up * 0.1f, loudness);
        }

        /// <summary>What is under the feet: water first, then the collider's
        /// layer, the terrain's ground texture, or the collider's name.</summary>
        public static Surface SurfaceAt(Vector3 feet)
        {
            // Standing in water: the trigger volumes on the built-in Water layer.
            int n = Physics.OverlapSphereNonAlloc(
                feet + Vector3.up * 0.15f, 0.2f, s_water, GameLayers.WaterMask,
                QueryTriggerInteraction.Collide);
            if (n > 0) return Surface.Water;

            // The ray starts 0.5 m above the feet and reaches 1 m below them; hitting nothing
            // counts as Grass.
            if (!Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1.5f,
                    GameLayers.EnvironmentMask, QueryTriggerInteraction.Ignore))
                return Surface.Grass;
            if (hit.collider.gameObject.layer == GameLayers.Building) return Surface.Wood;
            if (hit.collider is TerrainCollider && hit.collider.TryGetComponent(out Terrain terrain))
                return TerrainSurface(terrain, hit.point);

            string name = hit.collider.name;
            // For a child named with the "_Collision" suffix, the parent's name is matched
            // instead.
            if (name.EndsWith("_Collision") && hit.collider.transform.parent != null)
                name = hit.collider.transform.parent.name;
            // These are case-insensitive substring tests checked in order, so a wood word wins
            // over Snow, Sand or Grass in the same name.
            if (Contains(name, "Boardwalk", "Pier", "Bridge", "Deck", "Cabin", "Barn", "Shed", "Hut",
                    "House", "Lodge", "Farmhouse", "Sawmill", "Stilt", "Watchtower", "Log", "Pallet",
                    "Crate", "Shop", "Hall", "Bar", "Keeper")) return Surface.Wood;
            if (Contains(name, "Snow")) return Surface.Snow;
            if (Contains(name, "Sand")) return Surface.Sand;
            if (Contains(name, "Grass")) return Surface.Grass;
            // Any name matching none of the words counts as stone.
            return Surface.Stone;
        }

        private static Surface TerrainSurface(Terrain terrain, Vector3 point)
        {
            TerrainData data = terrain.terrainData;
            Vector3 local = point - terrain.GetPosition();
            // Maps the point to an alphamap texel. For example, a 1000 m terrain with a 512-wide
            // map and local x of 500 gives 256; the clamp keeps points on the far edge inside.
            int x = Mathf.Clamp(Mathf.FloorToInt(local.x / data.size.x * data.alphamapWidth),
                0, data.alphamapWidth - 1);
            int z = Mathf.Clamp(Mathf.FloorToInt(local.z / data.size.z * data.alphamapHeight),
                0, data.alphamapHeight - 1);
            float[,,] alpha = data.GetAlphamaps(x, z, 1, 1);
            // The layer with the highest weight wins, and a tie keeps the lower index.
            int dominant = 0;
            for (int i = 1; i < alpha.GetLength(2); i++)
                if (alpha[0, 0, i] > alpha[0, 0, dominant]) dominant = i;
            TerrainLayer[] layers = data.terrainLayers;
            // A missing layer gives an empty name, which matches nothing and falls through to
            // Grass.
            string name = dominant < layers.Length && layers[dominant] != null
                ? layers[dominant].name : "";
            if (Contains(name, "Snow")) return Surface.Snow;
            if (Contains(name, "Sand", "Dirt")) return Surface.Sand;
            if (Contains(name, "Rock")) return Surface.Stone;
            // Mud plays the water sound set.
            if (Contains(name, "Mud")) return Surface.Water;
            return Surface.Grass;
        }

        private static bool Contains(string name, params string[] words)
        {
            foreach (string w in words)
                if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // ------------------------------------------------------------------ dust

        private void Puff(Vector3 position, Color color, float size)
        {
            ParticleSystem ps = _puffs[_nextPuff];
            // Advances the ring cursor modulo the pool size.
            _nextPuff = (_nextPuff + 1) % _puffs.Count;
            ps.transform.position = position + Vector3.up * 0.1f;
            ParticleSystem.MainModule main = ps.main;
            main.startColor = color;
            main.startSizeMultiplier = size;
            ps.Play();
        }

        private ParticleSystem CreatePuff()
        {
            var go = new GameObject("Puff");
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared so it stays idle until Puff plays it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            // Together with the single burst of 14 at time zero, each Play emits once.
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            // A slight negative gravity makes the dust drift upward.
            main.gravityModifier = -0.05f;
            // Simulating in world space keeps earlier particles in place when the system is moved
            // for the next puff.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 32;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)14) });
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.4f;
            // Turns the emitting circle to lie in the ground plane.
            shape.rotation = new Vector3(-90, 0, 0);
            ParticleSystem.ColorOverLifetimeModule life = ps.colorOverLifetime;
            life.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0.8f, 0), new GradientAlphaKey(0f, 1) });
            life.color = fade;
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each particle grows from 0.6 to 1.6 times its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.6f, 1, 1.6f));
            // The material is read when the puff is created in Awake, and a material given later
            // through Configure is applied to the existing puffs there.
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = _dustMaterial;
            return ps;
        }

        /// <summary>
        /// Per-character state from the previous frame: the position, the distance since the last
        /// step, the move mode and the downward speed.
        /// </summary>
        private sealed class Feet
        {
            public Vector3 Last;
            public float Travelled;
            public MoveMode Mode;
            /// <summary>
            /// The downward speed, zero while rising.
            /// </summary>
            public float FallSpeed;
        }
    }
}
