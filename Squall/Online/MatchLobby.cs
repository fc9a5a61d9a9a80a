using System;
using System.Collections.Generic;
using Squall.Characters.Presentation;
using Squall.Net;

namespace Squall.Online
{
    /// <summary>The pre-drop roster both sides mirror. The host's copy is the truth and is sent
    /// whole (OnlineMessages.WriteLobbyState) every time it changes; a joiner's copy is whatever
    /// the last one said. Ids are connection ids (the host is always 0, the others what the
    /// host's server hands out), so a member keeps its id while everyone else's come and go.
    /// Changes are versioned for the waiting room's event log, not its redraw.
    /// </summary>
    public sealed class MatchLobby
    {
        /// <summary>
        /// One roster seat. The fields are public and written in place; every change made through
        /// the lobby's own methods bumps Version.
        /// </summary>
        public sealed class Member
        {
            public int Id;
            public string Name = "";
            public CharacterLook Look;
            public bool HasLook;
            public bool Ready;
            /// <summary>Who this member wants as a partner, by id — -1 for nobody. Asks, not
            /// mutual demands: <see cref="PartnerOf"/> finds the pairs when both have asked.</summary>
            public int Wants = NoOne;
            /// <summary>0 when teams don't apply; 1 or 2 when the match is a team arena.</summary>
            public int Team;
            public bool IsHost => Id == NetProtocol.HostPeer;
        }

        /// <summary>
        /// Shared with Member.Wants: -1 is never a connection id, because the host is 0 and the
        /// others are handed out by the server.
        /// </summary>
        public const int NoOne = -1;

        readonly List<Member> _members = new List<Member>();
        public MatchRules Rules { get; private set; } = MatchRules.Default;
        /// <summary>
        /// Scratch list for Take. The message is read into this first, so a short read leaves
        /// _members untouched.
        /// </summary>
        readonly List<Member> _read = new List<Member>();

        public IReadOnlyList<Member> Members => _members;
        public int TeamSize => Rules.TeamSize;
        public bool Duos => Rules.Duos;
        public int Version { get; private set; }

        public Member Find(int id)
        {
            foreach (var m in _members)
                if (m.Id == id)
                    return m;
            return null;
        }

        public bool TryGetLook(int id, out CharacterLook look)
        {
            var m = Find(id);
            // The look is default when the member is missing; HasLook still decides the return, so
            // a member who hasn't sent a look yet reports false.
            look = m == null ? default : m.Look;
            return m != null && m.HasLook;
        }

        /// <summary>The id this one wants to land with, or <see cref="NoOne"/>. Mutual only — a
        /// want nobody reciprocates is nothing. Only a duos match has partners.</summary>
        public int PartnerOf(int id)
        {
            if (!Duos)
                return NoOne;
            var m = Find(id);
            // A want pointing at oneself never pairs, even if it was stored directly.
            if (m == null || m.Wants == NoOne || m.Wants == id)
                return NoOne;
            var other = Find(m.Wants);
            return other != null && other.Wants == id ? other.Id : NoOne;
        }

        /// <summary>Each matched pair, once — the member listed first goes first, the shape the
        /// drop needs (<see cref="LandingPartner"/>). Unmatched members are left out.</summary>
        public IEnumerable<(int, int)> Pairs()
        {
            foreach (var m in _members)
            {
                var partner = PartnerOf(m.Id);
                // Both ends of a pair pass the PartnerOf test, and the index comparison keeps only
                // the one listed first. Two mutual members at indexes 3 and 1 yield (member at 1,
                // member at 3), once.
                if (partner != NoOne && _members.IndexOf(m) < _members.IndexOf(Find(partner)))
                    yield return (m.Id, partner);
            }
        }

        /// <summary>How many non-host members are ready, out of how many everyone could hope for
        /// — the count the waiting room shows and the start waits on.</summary>
        public (int ready, int of) Readiness()
        {
            int ready = 0, of = 0;
            foreach (var m in _members)
            {
                // The host is counted in neither number: with a host and two joiners of which one
                // is ready, the result is (1, 2).
                if (m.IsHost)
                    continue;
                of++;
                if (m.Ready)
                    ready++;
            }
            return (ready, of);
        }

        public void Clear()
        {
            // A dedicated room with no members is still not cleared, so the early return requires
            // both: no members and not dedicated.
            if (_members.Count == 0 && !Dedicated)
                return; // already empty — don't wake the lobby screen for nothing
            _members.Clear();
            Rules = MatchRules.Default;
            Dedicated = false;
            StartsIn = 0;
            Version++;
        }

        public void Open(string hostName, CharacterLook hostLook, int teamSize = 1)
            => Open(hostName, hostLook, MatchRules.BattleRoyale(teamSize));

        /// <summary>The host opened a match: it is the only member, ready and in again for a new
        /// one. <paramref name="rules"/> is what this match's host computed (duos count, …).</summary>
        public void Open(string hostName, CharacterLook hostLook, MatchRules rules)
        {
            // Members and Rules are replaced together, so rules from the previous match can't leak
            // into this one.
            _members.Clear();
            Rules = rules;
            Dedicated = false;
            StartsIn = 0;
            _members.Add(new Member { Id = NetProtocol.HostPeer, Name = hostName ?? "", Look = hostLook, HasLook = true, Ready = true });
            Version++;
        }

        /// <summary>Open a match with nobody in it. It waits for the first to land, starts when they
        /// all go ready, and refuses players once it has run once.</summary>
        public void OpenDedicated(MatchRules rules)
        {
            _members.Clear();
            Rules = rules;
            Dedicated = true;
            StartsIn = 0;
            Version++;
        }

        /// <summary>Nobody is hosting this one — the machine is.</summary>
        public bool Dedicated { get; private set; }

        /// <summary>When the host said go: seconds until the drop, once everyone was ready. Zero
        /// before that. The join client has no clock of its own — it reads this.</summary>
        public float StartsIn { get; set; }

        /// <summary>Everyone answers ready again: a player changed the loadout after declaring, so
        /// whoever said go has to say it once more on what they're actually bringing. The
        /// host is ready to the end of its own match — a host has nobody to wait for anyway.</summary>
        public void ClearReady()
        {
            foreach (var m in _members)
                m.Ready = m.IsHost;
            Version++;
        }

        /// <summary>The host changed its own look in the room — done here, not in the right pane,
        /// which doesn't show when it's hosting.</summary>
        public bool HostLook(CharacterLook look)
        {
            var m = Find(NetProtocol.HostPeer);
            if (m == null)
                return false;
            m.Look = look;
            Version++;
            return true;
        }

        /// <summary>A member joined: add them, look and ready still to come. A connection that is
        /// already here (a reconnect the host hasn't noticed is still up) is not a second member —
        /// by id, so it's the same transport session, never a name.</summary>
        public void Add(int id, string name)
        {
            // The same id arriving twice is a no-op and doesn't bump Version.
            if (Find(id) != null)
                return;
            _members.Add(new Member { Id = id, Name = name ?? "" });
            Version++;
        }

        public bool Remove(int id)
        {
            var m = Find(id);
            // The host's seat can't be removed; this returns false instead.
            if (m == null || m.IsHost)
                return false;
            _members.Remove(m);
            // A want pointed at them points at nobody now — not at whoever the id is reused for.
            foreach (var other in _members)
                if (other.Wants == id)
                    other.Wants = NoOne;
            Version++;
            return true;
        }

        /// <summary>Who wanted <paramref name="id"/> — every member whose want points at them,
        /// never themselves.</summary>
        public List<int> WantersOf(int id)
        {
            var list = new List<int>();
            foreach (var m in _members)
                if (m.Wants == id && m.Id != id)
                    list.Add(m.Id);
            return list;
        }

        /// <summary>Put <paramref name="id"/> back after somebody else took the only chair they
        /// asked for — and only while they still haven't asked for someone else in the meantime.
        /// False when nothing is left, or when what's left isn't allowed: that's the same
        /// refusal <see cref="Choose"/> enforces, not a miss.</summary>
        public bool WantAgain(int id, int wanted)
        {
            var m = Find(id);
            // Only fills an empty want. A member who has since asked for someone else keeps that
            // choice, and Wanted's duos and existence check still applies.
            if (m == null || m.Wants != NoOne || Wanted(id, wanted) == NoOne)
                return false;
            m.Wants = wanted;
            Version++;
            return true;
        }

        /// <summary>Everything one ready screen change says, from one player — look, ready, who
        /// they want, and their team. Versioned once, however much of it changed;
        /// applied here (the host's copy) and there (a joiner's mirror) by the same method, so
        /// "what the room showed" and "what the host is about to send" can't disagree.
        /// False when nothing changed. The host's own seat is <see cref="Find"/> + <see cref="HostLook"/>:
        /// there is no message to choose for the host — it doesn't ship its own half.</summary>
        public bool Choose(int id, in LobbyChoice choice)
        {
            var m = Find(id);
            if (m == null || m.IsHost)
                return false;
            // Both the want and the team are normalised before comparing, so a choice that only
            // re-sends a refused value counts as no change.
            int wants = Wanted(id, choice.Wants);
            int team = TeamWanted(choice.Team);
            // HasLook is checked first so that a member's first choice always lands, even when its
            // look equals the default.
            if (m.HasLook && SameLook(in m.Look, in choice.Look) && m.Ready == choice.Ready && m.Wants == wants && m.Team == team)
                return false;
            m.Look = choice.Look;
            m.HasLook = true;
            m.Ready = choice.Ready;
            m.Wants = wants;
            m.Team = team;
            Version++;
            return true;
        }

        /// <summary>CharacterLook has no equality of its own; a ready with the same clothes three
        /// ways is still a change you'd hear from the room.</summary>
        static bool SameLook(in CharacterLook a, in CharacterLook b)
            => (a.Body ?? "") == (b.Body ?? "") && (a.Style ?? "") == (b.Style ?? "") && (a.Hat ?? "") == (b.Hat ?? "")
            && (a.Face ?? "") == (b.Face ?? "") && (a.Back ?? "") == (b.Back ?? "");

        /// <summary>The host wants <paramref name="id"/> as a partner — same exchange a joiner's
        /// ready carries; false on no change.</summary>
        public bool HostWants(int id)
        {
            var m = Find(NetProtocol.HostPeer);
            if (m == null)
                return false;
            // The host's own id goes through the same normalisation, so asking for itself stores
            // NoOne.
            int wants = Wanted(m.Id, id);
            if (m.Wants == wants)
                return false;
            m.Wants = wants;
            Version++;
            return true;
        }

        /// <summary>What a want that nobody would match is sent and stored as: nobody — never a
        /// dead end the joiner is waiting on. Only a duos match has partners (ffa duos =
        /// plain deathmatch).</summary>
        int Wanted(int asking, int wanted)
            => Duos && wanted != asking && Find(wanted) != null ? wanted : NoOne;

        public bool ArenaTeams => Rules.IsArena && !Rules.FreeForAll;

        /// <summary>Teams are only a thing in a team arena — anywhere else every team byte is 0.
        /// The same gate sits on the host in <see cref="Decide"/>; this one keeps a late screen
        /// frame from putting teams back after the room has cancelled them.</summary>
        int TeamWanted(int team)
            => ArenaTeams && (team == 1 || team == 2) ? team : 0;

        /// <summary>The host picks its own team — same exchange as <see cref="HostWants"/>; false
        /// on no change.</summary>
        public bool HostTeam(int team)
        {
            var m = Find(NetProtocol.HostPeer);
            team = TeamWanted(team);
            if (m == null || m.Team == team)
                return false;
            m.Team = team;
            Version++;
            return true;
        }

        public int TeamOf(int id)
            => Find(id)?.Team ?? 0;

        /// <summary>Replace the roster with what the host sent. False when the note was short.</summary>
        public bool Take(NetReader reader)
        {
            // _read is filled even when the read fails; the live roster is only replaced after the
            // Failed check.
            var rules = OnlineMessages.ReadLobbyState(reader, _read, out bool dedicated, out float startsIn);
            if (reader.Failed)
                return false;
            Rules = rules;
            Dedicated = dedicated;
            StartsIn = startsIn;
            _members.Clear();
            _members.AddRange(_read);
            Version++;
            return true;
        }
    }
}
