using System.Collections.Generic;
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.AI
{
    /// <summary>
    /// What one bot knows about the people round him: who he sees, and the
    /// shots he has heard or been hit by.
    /// </summary>
    public sealed class BotSenses
    {
        /// <summary>
        /// Height of the chest above the feet when standing; a crouched target is checked at 0.8 m
        /// instead.
        /// </summary>
        const float ChestHeight = 1.2f;

        readonly List<Contact> _contacts = new List<Contact>();
        public IReadOnlyList<Contact> Contacts => _contacts;

        public Contact Find(int entityId)
        {
            for (int i = 0; i < _contacts.Count; i++)
                if (_contacts[i].Character.EntityId == entityId)
                    return _contacts[i];
            return null;
        }

        Contact Get(SimCharacter character)
        {
            Contact contact = Find(character.EntityId);
            if (contact != null)
                return contact;
            // Contacts are keyed by entity id, so one character never has two entries.
            contact = new Contact { Character = character };
            _contacts.Add(contact);
            return contact;
        }

        /// <summary>How far the bot sees, scaled by the match's conditions but never below his awareness radius.</summary>
        public static float SightRange(BotProfile profile, MatchSimulation match) =>
            Mathf.Max(profile.AwarenessRadius, profile.SightRange * (match != null ? match.Conditions.SightFactor : 1f));

        /// <summary>
        /// Looks round: brings the contacts in sight up to date, drops the dead
        /// and marks the rest as not visible.
        /// </summary>
        public void Look(SimCharacter self, BotProfile profile, MatchSimulation match, float lookYaw, double now)
        {
            Vector3 eye = self.EyePosition;
            Vector3 facing = MathUtil.Direction(lookYaw, 0f);
            float halfArc = profile.FieldOfView * 0.5f;
            float sightRange = SightRange(profile, match);
            float sightRange2 = sightRange * sightRange;

            // Team mates and the bot himself are never added as contacts.
            IReadOnlyList<IHittable> hittables = match.Hittables;
            for (int c = 0; c < hittables.Count; c++)
            {
                if (!(hittables[c] is SimCharacter other) || other == self || self.IsTeamMateOf(other))
                    continue;

                Contact existing = Find(other.EntityId);
                if (!other.IsAlive)
                {
                    // A dead character is dropped at once rather than waiting for Forget.
                    if (existing != null)
                        _contacts.Remove(existing);
                    continue;
                }

                Vector3 position = other.Current.Position;
                Vector3 offset = position - self.Current.Position;

                bool seen = false;
                // Range uses the full 3D offset, while the cone angle uses only the flat direction
                // so height does not shrink the view.
                if (offset.sqrMagnitude <= sightRange2)
                {
                    float offAxisAngle = Vector3.Angle(facing, offset.Flat());
                    // Within AwarenessRadius direction is ignored, but the line of sight must
                    // still be clear.
                    seen = (offset.magnitude <= profile.AwarenessRadius || offAxisAngle <= halfArc) && InSight(eye, other);
                }

                if (seen)
                {
                    Contact contact = existing ?? Get(other);
                    // SightingStart only resets when the contact was not visible, so a continuous
                    // sighting keeps its start.
                    if (!contact.Visible)
                        contact.SightingStart = now;
                    contact.Visible = true;
                    contact.LastSeen = now;
                    contact.LastSensed = now;
                    contact.LastKnownPosition = position;
                }
                else if (existing != null)
                {
                    existing.Visible = false;
                }
            }
        }

        /// <summary>
        /// A shot heard: unless already in sight, the shooter is known to be
        /// where the sound came from.
        /// </summary>
        public void Hear(SimCharacter shooter, Vector3 position, double now)
        {
            Contact contact = Get(shooter);
            // A visible contact already has an exact position, which the sound position would
            // spoil.
            if (contact.Visible)
                return;
            contact.LastSensed = now;
            contact.LastKnownPosition = position;
        }

        /// <summary>
        /// Hit by someone: he is known to be where he stands, and the threat he
        /// poses grows by the damage.
        /// </summary>
        public void HitBy(SimCharacter attacker, int damage, double now)
        {
            Contact contact = Get(attacker);
            contact.LastSensed = now;
            if (!contact.Visible)
                contact.LastKnownPosition = attacker.Current.Position;
            contact.Threat += damage;
        }

        /// <summary>
        /// Lets the threat of contacts drift down, and forgets the dead
        /// and the long-unsensed.
        /// </summary>
        public void Forget(double now, float memory, float deltaTime)
        {
            for (int i = _contacts.Count - 1; i >= 0; i--)
            {
                Contact contact = _contacts[i];
                // The threat decays by a factor of e every 6 seconds; at 6 seconds 100 threat
                // falls to about 37.
                contact.Threat *= Mathf.Exp(-deltaTime / 6f);
                if (!contact.Character.IsAlive || now - contact.LastSensed > memory)
                    _contacts.RemoveAt(i);
            }
        }

        public void Clear() => _contacts.Clear();

        /// <summary>Whether nothing in the world stands between an eye and another character's chest or head.</summary>
        public static bool InSight(Vector3 eye, SimCharacter other)
        {
            CharacterSnapshot snapshot = other.Current;
            Vector3 chest = snapshot.Position + Vector3.up * (snapshot.Crouched ? 0.8f : ChestHeight);
            // The chest is tried first; the head is only checked when the chest is blocked, so
            // peeking over cover still counts.
            if (!Physics.Linecast(eye, chest, GameLayers.EnvironmentMask, QueryTriggerInteraction.Ignore))
                return true;
            Vector3 head = CharacterHitboxes.HeadCenter(in snapshot);
            return !Physics.Linecast(eye, head, GameLayers.EnvironmentMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>What this bot knows about one other person.</summary>
        public sealed class Contact
        {
            public SimCharacter Character;

            /// <summary>Where he was last seen, heard or shot from.</summary>
            public Vector3 LastKnownPosition;

            /// <summary>When he was last seen, heard or hit by.</summary>
            public double LastSensed;

            /// <summary>When the current sighting of him began.</summary>
            public double SightingStart;
            public bool Visible;

            /// <summary>The threat he poses, from the damage he has done, fading over time.</summary>
            public float Threat;

            /// <summary>When he was last seen.</summary>
            public double LastSeen = double.NegativeInfinity;
        }
    }
}
