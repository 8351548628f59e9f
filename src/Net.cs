/*
 * Sends the host's prices to the clients as versioned text in a named message, and parses it into
 * HostPrices on the clients. Runner calls Update every frame. It clears state when networking
 * stops and registers the handler again whenever the messaging manager changes. The host sends
 * when the text changes, when marked dirty, or when the heartbeat is due, and sends nothing while
 * alone. Any change to HostPrices calls Prices.MarkDirty so that the prices are applied again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace UniversalMoonCostConfig
{
    // Host's prices go to every client over a Unity Netcode named message, and are applied when they arrive.
    internal static class Net
    {
        /// <summary>
        /// Host and clients must use the same name, or the handler never fires.
        /// </summary>
        private const string MsgName = "gardero.UniversalMoonCostConfig.Prices";

        // Resent from the host every few seconds, so a player who just connected, or missed a message, catches up.
        private const float Heartbeat = 5f;

        private static CustomMessagingManager _registered;
        /// <summary>
        /// Compared with each new text so that repeats, such as heartbeat resends, are skipped on
        /// both sides.
        /// </summary>
        private static string _lastSent, _lastReceived;
        private static float _nextSend;
        private static bool _dirty;

        // "Name" => price, what the HOST decided. Null while there's no such host (singleplayer/host),
        // so this player's own settings keep driving the terminal.
        public static Dictionary<string, int> HostPrices { get; private set; }

        public static bool IsClient { get; private set; }

        public static void MarkDirty() { _dirty = true; }

        public static void Update()
        {
            var nm = NetworkManager.Singleton;
            // Not in a networked session: go back to local prices and mark them to be applied
            // again.
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                _registered = null;
                IsClient = false;
                if (HostPrices != null) { HostPrices = null; Prices.MarkDirty(); }
                return;
            }

            // A new manager means a new session, so the handler is registered on it and the old
            // session's state is cleared.
            if (_registered != nm.CustomMessagingManager)
            {
                _registered = nm.CustomMessagingManager;
                _registered.RegisterNamedMessageHandler(MsgName, OnPrices);
                HostPrices = null;
                _lastReceived = null; _lastSent = null; _nextSend = 0f;
            }

            IsClient = !nm.IsServer;
            // Only the host sends, and only once the moons are known.
            if (IsClient || !Moons.Ready) return;

            var text = Serialize(Prices.Wanted());
            // For example, with the same text, no dirty flag and under five seconds since the last
            // send, nothing happens.
            if (text == _lastSent && !_dirty && Time.realtimeSinceStartup < _nextSend) return;
            _dirty = false;
            _lastSent = text; _nextSend = Time.realtimeSinceStartup + Heartbeat;
            // The timer still moves forward here, so a lone host checks again every five seconds.
            if (nm.ConnectedClientsIds.Count <= 1) return;  // nobody else here
            try
            {
                using (var w = new FastBufferWriter(FastBufferWriter.GetWriteSize(text), Allocator.Temp))
                {
                    w.WriteValueSafe(text);
                    // The fragmented delivery lets the text go beyond one packet when there are
                    // many moons.
                    _registered.SendNamedMessageToAll(MsgName, w, NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Couldn't send prices to the other players: " + ex.Message); }
        }

        private static string Serialize(Dictionary<string, int> d)
        {
            var keys = new List<string>(d.Keys);
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            // The leading "1" line is the format version; the text looks like "1\nTitan=700\n".
            var sb = new StringBuilder("1\n");
            foreach (var k in keys)
                sb.Append(k).Append('=').Append(d[k].ToString(CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        private static void OnPrices(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Client id 0 is the server in Unity Netcode, so messages from anyone else are
                // ignored.
                if (sender != 0) return;   // only believes the host
                reader.ReadValueSafe(out string text);
                if (text == _lastReceived) return;
                _lastReceived = text;
                var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var lines = text.Split('\n');
                // A first line other than "1" drops the whole message.
                if (lines.Length == 0 || lines[0] != "1") return;   // unknown format from a newer host
                for (int i = 1; i < lines.Length; i++)
                {
                    int eq = lines[i].LastIndexOf('=');   // the number follows the last '='
                    if (eq <= 0) continue;
                    int v;
                    // Lines whose number doesn't parse are skipped, and the others are clamped to
                    // 0..1,000,000, as in SetPrice.
                    if (int.TryParse(lines[i].Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                        d[lines[i].Substring(0, eq)] = Mathf.Clamp(v, 0, 1000000);
                }
                HostPrices = d;
                Prices.MarkDirty();
                Plugin.Log.LogInfo($"Using the host's moon prices ({d.Count} moons).");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Couldn't read the host's prices: " + ex.Message); }
        }
    }
}
