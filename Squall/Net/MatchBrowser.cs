using System;
using UnityEngine;
using UnityEngine.Networking;

namespace Squall.Net
{
    /// The list of matches on the signal server, from the set-up screen.
    /// The signal server answers, on its HTTP port, with the matches that are
    /// up at the instant of the asking.
    public static class MatchBrowser
    {
        /// The path, off the signal server, that is the list
        public static string ListUrl(string signalUrl, string search)
        {
            // With no URL given, the built-in signal address is used, so the list always has a
            // server to ask.
            string http = signalUrl ?? "wss://games.example/games/squall/net/signal";
            if (http.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                http = "https://" + http.Substring(6);
            else if (http.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
                http = "http://" + http.Substring(5);

            // A URL with no path gets a slash after the host, so the cut below keeps the host.
            if (http.IndexOf('/', http.IndexOf("//") + 2) < 0) http += "/";
            int slash = http.LastIndexOf('/');
            http = http.Substring(0, slash + 1) + "matches";

            // A search that is blank once trimmed sends no query at all, so it asks for the full
            // list.
            string find = (search ?? "").Trim();
            return find.Length > 0
                ? http + "?q=" + Uri.EscapeDataString(find)
                : http;
        }

        /// Null, not an empty list, for a body that is not the list — an empty
        /// list is one the server said
        public static Result Parse(string json)
        {
            try
            {
                // JsonUtility throws ArgumentException on malformed JSON, which the catch below
                // turns into null.
                Result list = JsonUtility.FromJson<Result>(json);
                if (list == null) return null;

                // A body with no matches field is a valid empty list, and not
                // one JsonUtility will always make for us
                if (list.matches == null)
                    list.matches = Array.Empty<MatchListing>();
                return list;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// Asks once
        public static void Request(string search, Action<Result, string> done,
                                   string signalUrl = "wss://games.example/games/squall/net/signal")
        {
            UnityWebRequest request = UnityWebRequest.Get(ListUrl(signalUrl, search));
            request.timeout = 10;
            request.SendWebRequest().completed += _ =>
            {
                Result list = null;
                string whyNot = null;
                if (request.result != UnityWebRequest.Result.Success)
                    whyNot = "Could not get the list of matches (" + request.error + ")";
                else if ((list = Parse(request.downloadHandler.text)) == null)
                    whyNot = "The list of matches came back unreadable";
                // Disposed before the callback runs, so the callback must not touch the request.
                request.Dispose();
                // Exactly one of the two is set: the list on success, the reason on failure.
                done?.Invoke(list, whyNot);
            };
        }

        /// What the server sends
        [Serializable]
        public sealed class Result
        {
            public int total;
            /// <summary>
            /// Starts empty, so a Result built in code never has a null list.
            /// </summary>
            public MatchListing[] matches = Array.Empty<MatchListing>();
        }
    }
}
