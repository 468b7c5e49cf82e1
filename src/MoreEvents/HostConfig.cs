/*
 * Keeps the host's BepInEx config values on every joined player's machine, using a Netcode named
 * message. Init wires the setting-changed event and adds the runner, so Tick, called every frame,
 * only starts after it. The host broadcasts all non-personal entries every 1.5 seconds. A client
 * registers a receiver per connection, writes the received values over its own, and records each
 * entry's earlier value. While overriding, save-on-set is off so host values stay out of the local
 * file; leaving the game or going inactive restores the earlier values and the flag.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using Unity.Netcode;
using UnityEngine;

namespace MoreEvents
{
    /// <summary>
    /// Server-wide settings: while in a game, the host's settings overwrite a joining player's.
    /// <para>
    /// Personal keys ("Section.Key", or a whole "Section.*") always stay local. All values go as their
    /// serialized strings, so it works for every config type.
    /// </para>
    /// </summary>
    internal static partial class HostConfig
    {
        static ConfigFile cfg;
        static string messageName;
        static string[] personal;
        static System.Collections.Generic.Dictionary<string, string> whenHostLacksMod;
        static System.Func<bool> active;
        static CustomMessagingManager.HandleNamedMessageDelegate handler;
        /// <summary>
        /// Pointer of the messaging manager the handler was registered on; a different pointer
        /// means a new connection, and it is zeroed when offline so the next connection registers
        /// again.
        /// </summary>
        static System.IntPtr registeredOn;

        static float nextSend;
        static float joinedAt;
        static string lastSent;
        static string lastApplied;

        /// <summary>
        /// Each overridden entry's value before its first override, kept first-write-wins so
        /// repeated host updates never replace the local value.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<ConfigEntryBase, string> originals
            = new System.Collections.Generic.Dictionary<ConfigEntryBase, string>();

        static bool overriding;
        static bool heardFromHost;
        static bool warnedMissing;
        static bool savedFlag;
        static bool savingPersonal;

        /// <summary>
        /// True only once a host payload has arrived during this override, not after the
        /// missing-mod fallback alone.
        /// </summary>
        internal static bool FromHost => overriding && heardFromHost;

        internal static void Init(BasePlugin plugin, string guid, string[] personalKeys,
            System.Collections.Generic.Dictionary<string, string> offWithoutHost,
            System.Func<bool> isActive = null)
        {
            cfg = plugin.Config;
            messageName = guid + ".HostConfig";
            personal = personalKeys ?? System.Array.Empty<string>();
            whenHostLacksMod = offWithoutHost ?? new System.Collections.Generic.Dictionary<string, string>();
            active = isActive;

            cfg.SettingChanged += OnSettingChanged;

            plugin.AddComponent<HostConfigRunner>();
        }

        static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            try
            {
                // Outside an override, SaveOnConfigSet saves as usual, so only overrides need the
                // swap-and-save.
                if (overriding && !savingPersonal && IsPersonal(e.ChangedSetting.Definition))
                    SavePersonal();
            }
            catch { }
        }

        static string Id(ConfigDefinition d) => d.Section + "." + d.Key;

        static bool IsPersonal(ConfigDefinition d)
        {
            foreach (var c in personal)
                if (c.EndsWith(".*") ? d.Section == c.Substring(0, c.Length - 2) : Id(d) == c) return true;
            return false;
        }

        internal static void Tick()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                var online = nm != null && nm.IsListening;

                // Being offline, hosting or inactive ends any override; only the host then
                // broadcasts.
                if (!online || nm.IsServer || (active != null && !active()))
                {
                    if (overriding) Restore();
                    if (online && nm.IsServer) HostTick(nm);
                    if (!online) registeredOn = System.IntPtr.Zero;
                    return;
                }

                ClientTick(nm);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Host settings: {ex.Message}");
            }
        }

        static void HostTick(NetworkManager nm)
        {
            if (Time.unscaledTime < nextSend || nm.CustomMessagingManager == null) return;
            // Unchanged settings are still resent every 1.5 seconds, so players who join later
            // receive them too.
            nextSend = Time.unscaledTime + 1.5f;

            var parts = new System.Collections.Generic.List<string>();
            foreach (var kv in cfg)
                if (!IsPersonal(kv.Key))
                    parts.Add(kv.Key.Section + "\u001F" + kv.Key.Key + "\u001F" + kv.Value.GetSerializedValue());

            var payload = string.Join("\u001E", parts);

            // Two bytes per character plus 64 spare, since the string is written with two-byte
            // characters; for example, a 1000-character payload gets 2064 bytes.
            var w = new FastBufferWriter(payload.Length * 2 + 64, Unity.Collections.Allocator.Temp);
            try
            {
                w.WriteValueSafe(payload, false);
                // A fragmented delivery lets payloads larger than one packet through, in order.
                nm.CustomMessagingManager.SendNamedMessageToAll(messageName, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }

            // Logs only when the content changes, not on every broadcast.
            if (payload != lastSent)
            {
                lastSent = payload;
                Plugin.Log.LogInfo("Sending this game's settings to all players.");
            }
        }

        /// <summary>
        /// On a joined player's machine: listens for the host's settings on each new connection, and warns
        /// once when none have come some seconds after joining.
        /// </summary>
        static void ClientTick(NetworkManager nm)
        {
            var cmm = nm.CustomMessagingManager;
            if (cmm == null) return;

            if (cmm.Pointer != registeredOn)
            {
                // The cached delegate is reused across connections.
                handler ??= OnReceived;
                cmm.RegisterNamedMessageHandler(messageName, handler);
                registeredOn = cmm.Pointer;
                // Restarts the 10-second wait for each connection.
                joinedAt = Time.unscaledTime;
                warnedMissing = false;
            }

            if (heardFromHost || warnedMissing || Time.unscaledTime < joinedAt + 10f) return;

            // Begin runs first so the fallback writes are recorded in originals and left unsaved.
            if (!overriding) Begin();
            warnedMissing = true;
            Plugin.Log.LogWarning("The host doesn't have MoreEvents installed: no events or host settings in this game.");
            // These go through Set, so Restore undoes them when the player leaves.
            foreach (var kv in whenHostLacksMod) Set(kv.Key, kv.Value);
        }

        static void OnReceived(ulong sender, FastBufferReader reader)
        {
            try
            {
                // The false must match the writer's two-byte string encoding.
                reader.ReadValueSafe(out string payload, false);

                if (!overriding) Begin();
                heardFromHost = true;

                // Identical repeated broadcasts are skipped; Begin and Restore clear lastApplied
                // so the next game applies again.
                if (payload == lastApplied) return;
                lastApplied = payload;

                var count = 0;
                foreach (var rec in payload.Split('\u001E'))
                {
                    var p = rec.Split('\u001F');
                    // A record without exactly three fields is skipped.
                    if (p.Length != 3) continue;
                    var d = new ConfigDefinition(p[0], p[1]);
                    if (IsPersonal(d)) continue;
                    // Only ids matching an existing entry are counted; unknown ones return false.
                    if (Set(Id(d), p[2])) count++;
                }

                Plugin.Log.LogInfo($"Using the host's settings ({count} values).");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Host settings (receive): {ex.Message}");
            }
        }

        static void Begin()
        {
            overriding = true;
            heardFromHost = false;
            warnedMissing = false;
            lastApplied = null;

            // Remembered so Restore can put it back.
            savedFlag = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
        }

        static bool Set(string id, string value)
        {
            foreach (var kv in cfg)
            {
                if (Id(kv.Key) != id) continue;
                var entry = kv.Value;

                if (!originals.ContainsKey(entry)) originals[entry] = entry.GetSerializedValue();

                // Writes only when the value differs, so unchanged entries fire no SettingChanged.
                if (entry.GetSerializedValue() != value) entry.SetSerializedValue(value);
                return true;
            }
            return false;
        }

        static void SavePersonal()
        {
            // Stops this method's own writes from re-entering it through OnSettingChanged.
            savingPersonal = true;
            var current = new System.Collections.Generic.Dictionary<ConfigEntryBase, string>();
            try
            {
                // Swaps the local values back in so the saved file holds them; a changed personal
                // entry that is not in originals keeps its new value and is saved too.
                foreach (var kv in originals)
                {
                    current[kv.Key] = kv.Key.GetSerializedValue();
                    kv.Key.SetSerializedValue(kv.Value);
                }
                cfg.Save();
            }
            finally
            {
                // The host values are reapplied even if Save throws.
                foreach (var kv in current)
                {
                    try { kv.Key.SetSerializedValue(kv.Value); }
                    catch { }
                }
                savingPersonal = false;
            }
        }

        static void Restore()
        {
            foreach (var kv in originals)
            {
                // Each entry is restored on its own, so one failure does not stop the rest.
                try { kv.Key.SetSerializedValue(kv.Value); }
                catch { }
            }
            originals.Clear();

            overriding = false;
            heardFromHost = false;
            lastApplied = null;
            cfg.SaveOnConfigSet = savedFlag;
            // Writes the restored local values to the file.
            try { cfg.Save(); } catch { }

            Plugin.Log.LogInfo("Left the game; back to this computer's own settings.");
        }
    }

    public class HostConfigRunner : MonoBehaviour
    {
        /// <summary>
        /// The IntPtr constructor lets the IL2CPP interop layer wrap the native object.
        /// </summary>
        public HostConfigRunner(System.IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Every frame drives all host sending and client receiving.
        /// </summary>
        void Update() => HostConfig.Tick();
    }
}
