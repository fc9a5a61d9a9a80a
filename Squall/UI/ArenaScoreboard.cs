/*
 * Builds a scoreboard panel from UI elements and refills it from an ArenaFlow each time Refresh is
 * called. The constructor creates the panel and its title bar once. Refresh lays out one section
 * per side from Sides(), or a single section holding everyone in free for all, working from the
 * top down with a running y offset. Band and row widgets are made on first need and kept in lists,
 * so later refreshes reuse them by index and hide whatever went unused. The panel's height is set
 * from the final y, so it grows and shrinks with the number of combatants.
 */
using System.Collections.Generic;
using System.Globalization;
using Squall.Characters;
using Squall.Online;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>
    /// The board showing rounds, the running score if there is one, and
    /// everybody ranked by kills. Team play and free for all both read off the
    /// arena flow, so the same board serves every mode.
    /// </summary>
    public sealed class ArenaScoreboard
    {
        private static readonly Color Panel = new Color(0.03f, 0.04f, 0.10f, 0.92f);
        private static readonly Color RowLight = new Color(1f, 1f, 1f, 0.07f);
        private static readonly Color RowDark = new Color(1f, 1f, 1f, 0.03f);
        /// <summary>
        /// A translucent gold behind the local player's row, while Gold itself colours that row's
        /// accent bar and the free-for-all leader's place number.
        /// </summary>
        private static readonly Color Mine = new Color(1f, 0.86f, 0.18f, 0.20f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.18f);
        private static readonly Color Muted = new Color(1f, 1f, 1f, 0.55f);
        private static readonly Color Blue = new Color(0.20f, 0.45f, 0.95f, 0.92f);
        private static readonly Color Red = new Color(0.90f, 0.25f, 0.22f, 0.92f);
        /// <summary>
        /// The band colour for the single free-for-all section.
        /// </summary>
        private static readonly Color Alone = new Color(0.30f, 0.32f, 0.42f, 0.92f);

        /// <summary>
        /// Bands and rows are inset 20 units on each side, so their fills are Width - 40 = 1040
        /// wide.
        /// </summary>
        public const float Width = 1080f;
        private const float TitleHeight = 64f;
        private const float BandHeight = 58f;
        private const float HeadHeight = 32f;
        private const float RowHeight = 46f;
        private const float Gap = 14f;

        // Columns read against the heading.
        private const float PlaceX = 46f;
        /// <summary>
        /// These are offsets inside a row's fill, which itself starts 20 units in. For centred
        /// columns they mark the cell's centre, and for the left-aligned name they mark its left
        /// edge.
        /// </summary>
        private const float NameX = 96f;
        private const float KillsX = 760f;
        private const float DeathsX = 870f;
        private const float RatioX = 990f;

        private readonly TextMeshProUGUI _info;

        private readonly Image _panel;
        /// <summary>
        /// These pools only grow. Refresh hands out entries by index and hides any past the count
        /// it used.
        /// </summary>
        private readonly List<Band> _bands = new List<Band>();
        private readonly List<Row> _rows = new List<Row>();

        private readonly TextMeshProUGUI _title;
        public RectTransform Root { get; }

        /// <summary>
        /// The panel starts 200 high until the first Refresh sets its real size. Its pivot is the
        /// top centre, so a height change extends the panel downward from the given position.
        /// </summary>
        public ArenaScoreboard(Transform parent, Vector2 anchor, Vector2 position)
        {
            _panel = HudElements.Image(parent, "Scoreboard", Panel, new Vector2(Width, 200f));
            Root = _panel.rectTransform;
            Root.anchorMin = Root.anchorMax = anchor;
            Root.pivot = new Vector2(0.5f, 1f);
            Root.anchoredPosition = position;

            Image title = HudElements.Image(Root, "TitleBar", new Color(0f, 0f, 0f, 0.35f),
                                            new Vector2(Width, TitleHeight));
            TopLeft(title.rectTransform, 0f, 0f, Width, TitleHeight);
            _title = Text(title.rectTransform, "Title", 32f, TextAlignmentOptions.Left, 28f, 0f, 500f, TitleHeight);
            _title.text = "SCOREBOARD";
            _info = Text(title.rectTransform, "Info", 20f, TextAlignmentOptions.Right, 492f, 0f, 560f, TitleHeight);
            _info.color = Muted;
        }

        public void SetActive(bool active)
        {
            Root.gameObject.SetActive(active);
        }

        /// <summary>
        /// This reports activeSelf, so it stays true even if a parent is inactive.
        /// </summary>
        public bool Active
        {
            get { return Root.gameObject.activeSelf; }
        }

        public void Refresh(ArenaFlow flow)
        {
            _info.text = Info(flow);

            // Starts below the title bar: TitleHeight 64 plus Gap 14 gives 78.
            float y = 78f;
            int bands = 0;
            int rows = 0;

            if (flow.FreeForAll)
            {
                // Team 0 stands for everybody, and Section then leaves out the team filter, the
                // score and the stripe numbering by side.
                y = Section(flow, 0, "FREE FOR ALL", Alone, bands++, ref rows, y);
            }
            else
            {
                foreach (int team in flow.Sides())
                {
                    // Team 1 is shown as blue and any other team id as red. A Gap is added after
                    // every team section, including the last.
                    y = Section(flow, team, team == 1 ? "BLUE TEAM" : "RED TEAM",
                                team == 1 ? Blue : Red, bands++, ref rows, y) + Gap;
                }
            }

            // This hides bands left over from an earlier refresh that had more sides. Rows are
            // handled the same way below.
            for (int b = bands; b < _bands.Count; b++)
            {
                _bands[b].Root.gameObject.SetActive(false);
            }

            for (int r = rows; r < _rows.Count; r++)
            {
                _rows[r].Root.gameObject.SetActive(false);
            }

            // For example, free for all with 4 combatants gives y = 78 + 58 + 32 + 4 × 46 = 352,
            // so the panel is 366 high.
            Root.sizeDelta = new Vector2(Width, y + Gap);
        }

        private static string Info(ArenaFlow flow)
        {
            // Team play reads as, for example, "3 VS 3", using the same size for both sides.
            string fight = flow.FreeForAll ? "FREE FOR ALL" : flow.Rules.TeamSize + " VS " + flow.Rules.TeamSize;

            // Without respawns the match is decided by rounds. With respawns it is decided by a
            // kill target and an optional clock.
            if (!flow.Respawns)
            {
                return fight + "  ·  ROUND " + flow.Round + "  ·  FIRST TO " + flow.RoundsToWin + " ROUNDS";
            }

            float left = flow.SecondsLeft;
            // The cast applies to left before dividing, so 125.7 seconds gives 2 and 5, shown as
            // "2:05 LEFT". A negative value drops the clock entirely.
            string clock = left >= 0f ? "  ·  " + ((int) left / 60) + ":" + ((int) left % 60).ToString("00") + " LEFT" : "";
            return fight + "  ·  FIRST TO " + flow.Target + " KILLS" + clock;
        }

        /// <summary>
        /// Returns the y just below this section's last row. rowIndex is passed by ref so that
        /// sections share one row pool without reusing a row.
        /// </summary>
        private float Section(ArenaFlow flow, int team, string name, Color colour, int bandIndex,
                              ref int rowIndex, float y)
        {
            Band band = BandAt(bandIndex);
            band.Root.gameObject.SetActive(true);
            band.Root.anchoredPosition = new Vector2(0f, -y);
            band.Fill.color = colour;
            band.Name.text = name;
            // Team 0 has no score, so the band's score text is cleared rather than left from an
            // earlier use.
            band.Score.text = team != 0 ? flow.ScoreOf(team).ToString() : "";
            // The band and the column headings share one holder, so both heights are skipped at
            // once.
            y += BandHeight + HeadHeight;

            // The shared list is cleared first so entries from the previous section or refresh do
            // not carry over.
            _sorted.Clear();
            foreach (SimCharacter combatant in flow.Combatants)
            {
                if (team == 0 || combatant.TeamId == team)
                {
                    _sorted.Add(combatant);
                }
            }

            // Most kills come first, and equal kills fall back to fewest deaths. For example, 7/3
            // ranks above 5/1, which ranks above 5/2. List.Sort is not stable, so exact ties may
            // swap places between refreshes.
            _sorted.Sort(delegate(SimCharacter a, SimCharacter b)
            {
                ArenaFlow.Tally la = flow.TallyOf(a.EntityId);
                ArenaFlow.Tally lb = flow.TallyOf(b.EntityId);
                return la.Kills == lb.Kills ? la.Deaths.CompareTo(lb.Deaths) : lb.Kills.CompareTo(la.Kills);
            });

            for (int i = 0; i < _sorted.Count; i++)
            {
                SimCharacter who = _sorted[i];
                ArenaFlow.Tally tally = flow.TallyOf(who.EntityId);
                Row row = RowAt(rowIndex++);
                row.Root.gameObject.SetActive(true);
                row.Root.anchoredPosition = new Vector2(0f, -y);

                bool isMe = who == flow.Player;
                // Once the flow reports the match over, nobody is drawn as dead.
                bool dead = !who.IsAlive && !flow.IsOver;
                // Striping follows the position within the section, so it restarts at each band.
                // The local player's tint replaces the stripe.
                row.Fill.color = isMe ? Mine : (i % 2 == 0 ? RowLight : RowDark);
                row.Accent.enabled = isMe;

                // Place numbers appear only in free for all, with first place in gold.
                row.Place.text = team != 0 ? "" : (i + 1).ToString();
                row.Place.color = team == 0 && i == 0 ? Gold : Muted;

                row.Icon.sprite = dead ? HudElements.Skull : HudElements.Person;
                row.Icon.color = dead ? new Color(1f, 0.35f, 0.3f, 0.9f) : new Color(1f, 1f, 1f, 0.75f);
                // In free for all the icon moves right to clear the place column. In team play it
                // sits where the place number would be.
                row.Icon.rectTransform.anchoredPosition = new Vector2(team == 0 ? 76f : 46f, -23f);

                // The gold YOU tag is appended unless the display name is already "You".
                row.Name.text = isMe && who.DisplayName != "You"
                    ? who.DisplayName + "  <size=70%><color=#FFDB2E>YOU</color></size>" : who.DisplayName;

                // Dead combatants' text drops to 45% opacity, while the icon switches to a red
                // skull.
                float faded = dead ? 0.45f : 1f;
                row.Name.alpha = row.Kills.alpha = row.Deaths.alpha = row.Ratio.alpha = faded;
                row.Kills.text = tally.Kills.ToString();
                row.Deaths.text = tally.Deaths.ToString();
                // With no deaths the ratio is the kill count itself, so 7/0 shows "7.00" and 7/2
                // shows "3.50". Invariant culture keeps the decimal point a dot in every locale.
                row.Ratio.text = ((tally.Deaths > 0 ? (float) tally.Kills / tally.Deaths : tally.Kills))
                    .ToString("0.00", CultureInfo.InvariantCulture);

                y += RowHeight;
            }

            return y;
        }

        /// <summary>
        /// Widgets are created until the list reaches the index. Since Refresh asks for indices in
        /// order, this usually adds one at a time.
        /// </summary>
        private Band BandAt(int index)
        {
            while (_bands.Count <= index)
            {
                RectTransform holder = Holder("Band", BandHeight + HeadHeight);
                // Blue is only a starting colour. Section sets the fill colour on every use.
                Image fill = HudElements.Image(holder, "Fill", Blue, new Vector2(Width - 40f, BandHeight));
                TopLeft(fill.rectTransform, 20f, 0f, Width - 40f, BandHeight);
                TextMeshProUGUI name = Text(fill.rectTransform, "Name", 30f, TextAlignmentOptions.Left, 22f, 0f, 600f, BandHeight);
                TextMeshProUGUI score = Text(fill.rectTransform, "Score", 44f, TextAlignmentOptions.Right, 818f, 0f, 200f, BandHeight);
                // The heading strip is a bare RectTransform placed under the band fill, and its
                // labels never change.
                RectTransform heads = new GameObject("Heads", typeof(RectTransform)).GetComponent<RectTransform>();
                heads.SetParent(holder, false);
                TopLeft(heads, 20f, BandHeight, Width - 40f, HeadHeight);
                Head(heads, "PLAYER", NameX, TextAlignmentOptions.Left, 300f);
                Head(heads, "KILLS", KillsX, TextAlignmentOptions.Center, 100f);
                Head(heads, "DEATHS", DeathsX, TextAlignmentOptions.Center, 100f);
                Head(heads, "K/D", RatioX, TextAlignmentOptions.Center, 100f);

                _bands.Add(new Band { Root = holder, Fill = fill, Name = name, Score = score, Head = heads });
            }

            return _bands[index];
        }

        private Row RowAt(int index)
        {
            while (_rows.Count <= index)
            {
                RectTransform holder = Holder("Row", RowHeight);
                Image fill = HudElements.Image(holder, "Fill", RowLight, new Vector2(Width - 40f, RowHeight - 4f));
                // The fill is 2 units in from the top and 4 shorter than the row, which leaves a
                // 4-unit gap between neighbouring rows.
                TopLeft(fill.rectTransform, 20f, 2f, Width - 40f, RowHeight - 4f);
                Image accent = HudElements.Image(fill.rectTransform, "Accent", Gold, new Vector2(6f, RowHeight - 4f));
                TopLeft(accent.rectTransform, 0f, 0f, 6f, RowHeight - 4f);

                Image icon = HudElements.Image(fill.rectTransform, "Icon", Color.white, new Vector2(26f, 26f));
                // Only the anchor is set here. Section places the icon on each use, since its x
                // depends on the mode.
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0f, 1f);

                TextMeshProUGUI place = Cell(fill.rectTransform, "Place", 26f, PlaceX, TextAlignmentOptions.Center, 50f);
                TextMeshProUGUI name = Cell(fill.rectTransform, "Name", 26f, NameX, TextAlignmentOptions.Left, 560f);
                name.richText = true;
                TextMeshProUGUI kills = Cell(fill.rectTransform, "Kills", 28f, KillsX, TextAlignmentOptions.Center, 100f);
                TextMeshProUGUI deaths = Cell(fill.rectTransform, "Deaths", 26f, DeathsX, TextAlignmentOptions.Center, 100f);
                TextMeshProUGUI ratio = Cell(fill.rectTransform, "Ratio", 22f, RatioX, TextAlignmentOptions.Center, 100f);
                deaths.fontStyle = ratio.fontStyle = FontStyles.Normal;
                ratio.color = Muted;

                _rows.Add(new Row
                {
                    Root = holder, Fill = fill, Accent = accent, Icon = icon,
                    Place = place, Name = name, Kills = kills, Deaths = deaths, Ratio = ratio
                });
            }

            return _rows[index];
        }

        /// <summary>
        /// Holders are created at the panel's top-left, and Section then moves them to their y.
        /// SetParent with false keeps the local size and position as set.
        /// </summary>
        private RectTransform Holder(string name, float height)
        {
            RectTransform holder = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            holder.SetParent(Root, false);
            TopLeft(holder, 0f, 0f, Width, height);
            return holder;
        }

        // Children of the scoreboard panel, whose pivot is its top centre; they
        // are placed from its own top-left corner rather than from the panel's middle.
        private static void TopLeft(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // The y argument counts downward from the top edge, so it is negated. For example, y =
            // 2 becomes an anchoredPosition of (x, -2).
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static TextMeshProUGUI Text(RectTransform parent, string name, float size, TextAlignmentOptions alignment,
                                            float x, float y, float width, float height)
        {
            TextMeshProUGUI text = HudElements.Text(parent, name, size, alignment);
            TopLeft(text.rectTransform, x, y, width, height);
            text.outlineWidth = 0f;
            text.richText = true;
            return text;
        }

        /// <summary>
        /// The x for centred cells is turned into a left edge. For example, KillsX 760 with width
        /// 100 starts at 710.
        /// </summary>
        private static TextMeshProUGUI Cell(RectTransform row, string name, float size, float x,
                                            TextAlignmentOptions alignment, float width)
        {
            bool left = alignment == TextAlignmentOptions.Left;
            return Text(row, name, size, alignment, left ? x : x - width * 0.5f, 0f, width, RowHeight - 4f);
        }

        private static void Head(RectTransform parent, string label, float x, TextAlignmentOptions alignment, float width)
        {
            // Cell sizes the label at row height, so it is laid out again at HeadHeight with the
            // same left edge.
            TextMeshProUGUI text = Cell(parent, label, 17f, x, alignment, width);
            TopLeft(text.rectTransform, alignment == TextAlignmentOptions.Left ? x : x - width * 0.5f, 0f, width, HeadHeight);
            text.text = label;
            text.color = Muted;
            text.characterSpacing = 4f;
        }

        private sealed class Band
        {
            public RectTransform Root;
            public Image Fill;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Score;
            public RectTransform Head;
        }

        private sealed class Row
        {
            public RectTransform Root;
            public Image Fill;
            public Image Accent;
            public Image Icon;
            public TextMeshProUGUI Place;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Kills;
            public TextMeshProUGUI Deaths;
            public TextMeshProUGUI Ratio;
        }

        private readonly List<SimCharacter> _sorted = new List<SimCharacter>();
    }
}
