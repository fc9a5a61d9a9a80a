using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Squall.Online
{
    /// <summary>
    /// The honest number the prediction bar is drawn against: what playing the network is costing
    /// you right now. Ping is what the echo has measured all along;
    /// the correction count is how many times the simulation had to be taken back this session
    /// (<see cref="ClientMatch.Corrections"/>) — zero along a clean link, the thing to watch when
    /// one isn't. When hosting it shows the player count instead.
    /// </summary>
    public sealed class NetStatsOverlay : MonoBehaviour
    {
        const float RefreshSeconds = 0.25f; // a readout you can't read when it moves too fast to read

        TextMeshProUGUI _text;
        float _next;
        OnlineGame _game;

        /// <summary>A canvas under <paramref name="parent"/> with one text in its corner.</summary>
        public static NetStatsOverlay Create(OnlineGame game, Transform parent)
        {
            // One self-contained overlay canvas. It is placed above other overlays with a
            // sortingOrder of 25 and scaled against 1080p, with width and height matched half and
            // half.
            var go = new GameObject("NetStats", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            go.transform.SetParent(parent, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 25;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            var text = textGo.AddComponent<TextMeshProUGUI>();
            text.fontSize = 18f;
            text.alignment = TextAlignmentOptions.TopRight; // the top-right corner — out of the way
            text.color = new Color(1f, 1f, 1f, 0.8f);
            // The readout never blocks clicks meant for the UI below it.
            text.raycastTarget = false;
            var rect = text.rectTransform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-16f, -8f);
            rect.sizeDelta = new Vector2(600f, 30f);

            var overlay = go.AddComponent<NetStatsOverlay>();
            overlay._text = text;
            overlay._game = game;
            return overlay;
        }

        void Update()
        {
            // Unscaled time keeps the readout refreshing while time is paused or slowed.
            if (Time.unscaledTime < _next || _game == null)
                return;
            _next = Time.unscaledTime + RefreshSeconds;

            var client = _game.ClientMatch;
            var host = _game.HostMatch;
            if (client != null)
                _text.text = $"PING {client.RoundTrip * 1000d:0} ms  ·  CORRECTIONS {client.Corrections}";
            else if (host != null && host.Host != null)
                _text.text = $"HOSTING  ·  {host.Host.PlayerCount} PLAYERS";
            else
                _text.text = "";
        }
    }
}
