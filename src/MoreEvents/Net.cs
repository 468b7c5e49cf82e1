using System;
using System.Collections.Generic;
using System.Globalization;
using Unity.Netcode;
using UnityEngine;

namespace MoreEvents;

internal enum MarkerKind { Ring, Safe, Icon, Follow }

/// <summary>A ring, safe circle, icon or enemy mark that the HUD draws in the world.</summary>
internal sealed class Marker
{
    public MarkerKind Kind;
    public Vector3 Pos;
    public float Radius;
    public Color Color;
    public string Icon;
    public ulong NetId;     // the enemy a Follow mark is on
    public float Dps;       // percent of max health a second, outside a Safe circle
}

/// <summary>What the HUD shows of an event.</summary>
internal sealed class EventState
{
    public string Key, Title, Result = "", Line = "";
    public Color Accent;
    public int Phase;               // 0 live, 1 won, 2 ended
    public float Timer = -1f;       // -1: no clock
    public float Progress = -1f;    // -1: no bar
    public List<Marker> Markers = new();
}

/// <summary>
/// Keeps the latest event state for the HUD; the host sends it to every player as one string
/// (records split by U+001E, fields by U+001F, as HostConfig's payload).
/// </summary>
internal static class Net
{
    private const string Rec = "\u001E", Field = "\u001F";
    private static readonly string messageName = Plugin.Guid + ".Event";
    private static IntPtr registeredOn;

    internal static EventState Current { get; private set; }
    internal static float ReceivedAt { get; private set; }

    internal static void Publish(EventState s)
    {
        Keep(s);
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening || !nm.IsServer || nm.CustomMessagingManager == null) return;

        var payload = Pack(s);
        var w = new FastBufferWriter(payload.Length * 2 + 64, Unity.Collections.Allocator.Temp);
        try
        {
            w.WriteValueSafe(payload, false);
            nm.CustomMessagingManager.SendNamedMessageToAll(messageName, w, NetworkDelivery.ReliableFragmentedSequenced);
        }
        finally { w.Dispose(); }
    }

    /// <summary>On a player's machine, listens for the host's states on each new connection.</summary>
    internal static void Tick()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening) { registeredOn = IntPtr.Zero; return; }
        var cmm = nm.CustomMessagingManager;
        if (nm.IsServer || cmm == null || cmm.Pointer == registeredOn) return;
        cmm.RegisterNamedMessageHandler(messageName, OnReceived);
        registeredOn = cmm.Pointer;
    }

    private static void Keep(EventState s)
    {
        Current = s;
        ReceivedAt = Time.unscaledTime;
    }

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string payload, false);
            Keep(Unpack(payload));
        }
        catch (Exception ex) { Plugin.Log.LogError($"Event sync (receive): {ex.Message}"); }
    }

    private static string F(float f) => f.ToString(CultureInfo.InvariantCulture);
    private static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static string C(Color c) => string.Join(Field, F(c.r), F(c.g), F(c.b), F(c.a));
    private static Color C(string[] f, int i) => new(P(f[i]), P(f[i + 1]), P(f[i + 2]), P(f[i + 3]));

    private static string Pack(EventState s)
    {
        var records = new List<string>
        {
            string.Join(Field, s.Key, s.Title, C(s.Accent), s.Phase, s.Result, s.Line, F(s.Timer), F(s.Progress))
        };
        foreach (var m in s.Markers)
            records.Add(string.Join(Field, (int)m.Kind, F(m.Pos.x), F(m.Pos.y), F(m.Pos.z), F(m.Radius), C(m.Color),
                                    m.Icon, m.NetId, F(m.Dps)));
        return string.Join(Rec, records);
    }

    private static EventState Unpack(string payload)
    {
        var records = payload.Split(Rec);
        var h = records[0].Split(Field);
        var s = new EventState { Key = h[0], Title = h[1], Accent = C(h, 2), Phase = int.Parse(h[6]), Result = h[7],
                                 Line = h[8], Timer = P(h[9]), Progress = P(h[10]) };
        for (var i = 1; i < records.Length; i++)
        {
            var m = records[i].Split(Field);
            s.Markers.Add(new Marker { Kind = (MarkerKind)int.Parse(m[0]), Pos = new Vector3(P(m[1]), P(m[2]), P(m[3])),
                                       Radius = P(m[4]), Color = C(m, 5), Icon = m[9], NetId = ulong.Parse(m[10]), Dps = P(m[11]) });
        }
        return s;
    }
}
