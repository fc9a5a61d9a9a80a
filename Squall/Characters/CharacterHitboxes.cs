using Squall.Simulation;
using UnityEngine;

namespace Squall.Characters
{
    /// <summary>
    /// Builds a character's hitzone capsules from their snapshot: a head sphere derived from the
    /// body's state so it matches what the player sees (stance, crouch, crawl, swim, seat), plus a
    /// body capsule and a legs capsule, the lower-damage zone.
    /// </summary>
    public static class CharacterHitboxes
    {
        /// <summary>Radius of the head hitzone.</summary>
        public const float HeadRadius = 0.17f;

        /// <summary>Radius of the body hitzone.</summary>
        public const float BodyRadius = 0.32f;

        /// <summary>Radius of the legs hitzone.</summary>
        public const float LegsRadius = 0.22f;

        // The seated head height.
        private const float SeatedHead = 1.25f;

        /// <summary>
        /// The hips' share of the head height — the split between the body zone and the legs zone.
        /// </summary>
        private const float HipsShare = 0.55f;

        /// <summary>The crawl's dorsal line: the height of the crawl body capsule.</summary>
        public const float CrawlBodyHeight = 0.35f;

        /// <summary>The crawl body capsule's radius.</summary>
        private const float CrawlBodyRadius = 0.2f;

        /// <summary>
        /// The head hitzone's pose: its height above the character's position and how far it sits
        /// forward along the facing. Exposed statically so other code can place the head with the
        /// very pose every hitzone uses.
        /// </summary>
        public static void HeadPose(in CharacterSnapshot s, out float height, out float forward)
        {
            // Only horizontal speed drives the leans, so falling or jumping does not change the
            // head pose.
            float speed = new Vector2(s.Velocity.x, s.Velocity.z).magnitude;
            // Checks run in priority order: seated, swimming, crawl, crouch, upper-body state,
            // standing. A crouched swimmer takes the swim pose.
            if (s.Mode == MoveMode.Seated)
            {
                // Seated: the head sits level over the seat, not leaned forward.
                height = SeatedHead;
                forward = 0f;
                return;
            }

            // Swimming: the head leans forward and drops lower as the stroke speeds up.
            if (s.Mode == MoveMode.Swimming)
            {
                float strokeLift = Mathf.Clamp01(speed / 2f);
                height = Mathf.Lerp(1.51f, 1.19f, strokeLift);
                // The swim lean starts at LegsRadius as its forward offset and reaches 0.5 at
                // stroke speed 2 or faster.
                forward = Mathf.Lerp(LegsRadius, 0.5f, strokeLift);
                return;
            }

            if (Crawling(in s))
            {
                // Belly-low: the head rides just above the body, well ahead of the position.
                height = 0.6f;
                forward = 0.42f;
                return;
            }
            if (s.Crouched)
            {
                // Crouched: the head rises as the character moves faster.
                float lift = Mathf.Clamp01(speed / 1.5f);
                height = Mathf.Lerp(1.0f, 1.29f, lift);
                // The crouched stance leans into the motion: the head moves forward as the
                // character steps.
                forward = Mathf.Lerp(0.12f, 0.28f, lift);
                return;
            }
            // Any upper-body state other than standing: the head sits a little higher and forward,
            // easing down as the character moves.
            if (s.UpperBody != UpperBodyAction.None)
            {
                float recover = Mathf.Clamp01(speed / 2f);
                height = Mathf.Lerp(1.55f, 1.51f, recover);
                forward = Mathf.Lerp(0.08f, 0.12f, recover);
                return;
            }

            // Walking leans the head forward and slightly down.
            float walk = Mathf.Clamp01(speed / 3f);
            // Past walking speed the run leans further, blended over the ground speed.
            float fast = Mathf.Clamp01((speed - 3f) / 3f);
            // Standing walk-to-run blend: at speed 4.5 the inner lerp gives 1.46 (walk clamps at
            // 1), then a 0.5 blend toward 1.4 gives 1.43. Below speed 3 the run term is zero.
            height = Mathf.Lerp(Mathf.Lerp(1.56f, 1.46f, walk), 1.4f, fast);
            forward = Mathf.Lerp(Mathf.Lerp(0f, LegsRadius, walk), 0.29f, fast);
        }

        /// <summary>
        /// Whether this state presents as the crawl: a knocked character crawling or sliding.
        /// </summary>
        public static bool Crawling(in CharacterSnapshot s)
        {
            return Crawling(s.Knocked, s.Mode);
        }

        /// <summary>
        /// The raw-predicate form, for callers without a snapshot.
        /// </summary>
        public static bool Crawling(bool knocked, MoveMode mode)
        {
            // Crawl is only a knocked state; an upright character in Grounded or Sliding mode
            // keeps the normal zones.
            return knocked && (mode == MoveMode.Grounded || mode == MoveMode.Sliding);
        }

        /// <summary>
        /// The head sphere's center height above the character's position.
        /// </summary>
        public static float HeadHeight(in CharacterSnapshot s)
        {
            HeadPose(in s, out float height, out _);
            return height;
        }

        /// <summary>
        /// The head sphere's world position — the height term plus the facing-direction term the
        /// leans add.
        /// </summary>
        public static Vector3 HeadCenter(in CharacterSnapshot s)
        {
            HeadPose(in s, out float height, out float forward);
            return s.Position + (Vector3.up * height) + (Facing(in s) * forward);
        }

        /// <summary>
        /// The horizontal facing the head sphere is leaned along — the aim yaw everywhere EXCEPT
        /// the crawl, where the body lies along the move and the head follows it.
        /// </summary>
        private static Vector3 Facing(in CharacterSnapshot s)
        {
            if (Crawling(in s))
            {
                Vector3 move = new Vector3(s.Velocity.x, 0f, s.Velocity.z);
                // Below 0.2 horizontal speed (0.04 squared) the move direction is too noisy to
                // trust, so a slow or still crawler falls back to the aim yaw.
                if (move.sqrMagnitude > 0.04f)
                {
                    return move.normalized;
                }
            }
            return Quaternion.Euler(0f, s.Yaw, 0f) * Vector3.forward;
        }

        /// <summary>
        /// The character's hitzones at its current state: a small head sphere at the head's actual
        /// place, a body capsule and — unless seated or swimming — a legs capsule.
        /// </summary>
        public static HitboxSet Build(in CharacterSnapshot s)
        {
            HeadPose(in s, out float headHeight, out float headForward);
            Vector3 facing = Facing(in s);
            // Built from the same pose and facing as HeadCenter, so the shown head and the hitbox
            // agree.
            Vector3 head = s.Position + (Vector3.up * headHeight) + (facing * headForward);

            if (Crawling(in s))
            {
                // The crawl body lies along the dorsal line, slightly ahead of the position.
                Vector3 bodyBack = s.Position + (Vector3.up * CrawlBodyHeight) - (facing * 0.05f);
                // The body capsule runs from 0.05 behind the position to 0.25 ahead along the
                // facing, at the fixed dorsal height.
                Vector3 bodyFront = s.Position + (Vector3.up * CrawlBodyHeight) + (facing * 0.25f);
                // Legs = a small capsule trailing low behind the body (shootable proned too).
                Vector3 lowEnd = s.Position + (Vector3.up * 0.15f) - (facing * 0.45f);
                Vector3 upEnd = s.Position + (Vector3.up * 0.18f) - (facing * 0.15f);
                return new HitboxSet
                {
                    Head = new Hitbox(HitZone.Head, head, head, HeadRadius),
                    Body = new Hitbox(HitZone.Body, bodyBack, bodyFront, CrawlBodyRadius),
                    Legs = new Hitbox(HitZone.Legs, lowEnd, upEnd, 0.15f),
                };
            }

            bool seatedOrSwimming = s.Mode == MoveMode.Swimming || s.Mode == MoveMode.Seated;

            // The hips' share of the head height (HipsShare) is the body/legs split. Swimming and
            // seated characters present a single body capsule — there are no legs to shoot.
            float hips = seatedOrSwimming ? 0f : headHeight * HipsShare;
            Vector3 bodyBottom = s.Position + (Vector3.up * (hips + 0.192f));
            // The body's top end sits one head radius plus one body radius below the head center,
            // so the two spheres just meet, raised 0.06 so they overlap, and leans 70% as far as
            // the head.
            Vector3 bodyTop = s.Position + (Vector3.up * (headHeight - (HeadRadius + BodyRadius) + 0.06f) + (facing * (headForward * 0.7f)));
            // A low head pose (crouched at 1.0 gives top 0.57 against bottom 0.742) would invert
            // the capsule, so the top is clamped to the bottom's height and the capsule shrinks to
            // a sphere.
            if (bodyTop.y < bodyBottom.y)
            {
                bodyTop = new Vector3(bodyTop.x, bodyBottom.y, bodyTop.z);
            }

            var set = new HitboxSet
            {
                Head = new Hitbox(HitZone.Head, head, head, HeadRadius),
                Body = new Hitbox(HitZone.Body, bodyBottom, bodyTop, BodyRadius),
            };
            if (!seatedOrSwimming)
            {
                Vector3 legsBottom = s.Position + (Vector3.up * LegsRadius);
                // Keeps the legs capsule from going negative: with hips 0.55 the top is 0.44, and
                // it never drops below LegsRadius, where it collapses onto the bottom point.
                Vector3 legsTop = s.Position + (Vector3.up * Mathf.Max(LegsRadius, hips - 0.11f));
                set.Legs = new Hitbox(HitZone.Legs, legsBottom, legsTop, LegsRadius);
            }
            return set;
        }
    }
}
