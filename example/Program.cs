// The example: plays the host's part around the plugin (the game's scene, Unity's frames, BepInEx's loader).
// dotnet run --project example [-- --join] [--port N], then commands on stdin (see README).
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using StandIn;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// Parsing and printing then use a dot as the decimal mark on any machine, so "wait 1.5" and "move
// 3.5 -2" read the same everywhere, and the printed numbers look alike.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var join = args.Contains("--join");
// This is -1 when the flag is absent; otherwise the port is read from the argument after it.
var portAt = Array.IndexOf(args, "--port");

// A run on the host; only the local player on a joining machine.
if (join) Scene.BuildPlayer();
else Scene.BuildRun();
// This is the one player object found after the scene is built. Move, kill, Distance and Look all
// read its position.
var player = Object.FindObjectOfType<GameplayPlayer>();
var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
if (portAt >= 0) nm.Port = int.Parse(args[portAt + 1]);
// Only a join can fail here: StartClient returns false when no TCP connection to the address and
// port can be made, and the program then exits with code 1.
if (!(join ? nm.StartClient() : nm.StartHost()))
{
    Console.WriteLine($"No host at {nm.Address}:{nm.Port}.");
    return 1;
}
Console.WriteLine(join ? $"Joined the host at {nm.Address}:{nm.Port}." : $"Hosting a run at {nm.Address}:{nm.Port}.");
// The plugin loads only after networking has started, so from its first frame the plugin's code
// finds NetworkManager.Singleton already listening as host or player.
Loader.Load(typeof(MoreEvents.Plugin).Assembly);

string input;
while ((input = Console.ReadLine()) != null)
{
    // A blank line splits to an empty array. Its FirstOrDefault is null, so it lands on case null
    // and does nothing.
    var a = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (a.FirstOrDefault())
    {
        case null: break;
        case "wait":
            // Frames at 30 a second of real time, so that a host and a joined player keep pace.
            var clock = Stopwatch.StartNew();
            var frames = 0;
            // The limit is parsed again on each pass. "wait 1" runs about 30 frames, one per 1/30
            // s of game time.
            for (var t = 0f; t < float.Parse(a[1]); t += Engine.FrameSeconds)
            {
                Engine.Frame();
                // This is the number of milliseconds until this frame's slot in real time ends.
                // After frame 3 the target is 100 ms, so with 60 ms elapsed it sleeps 40. When
                // frames run late, due is negative and the loop runs on without sleeping until it
                // catches up.
                var due = ++frames * Engine.FrameSeconds * 1000 - clock.ElapsedMilliseconds;
                if (due > 0) Thread.Sleep((int)due);
            }
            break;
        case "key": Engine.Press(Enum.Parse<Key>(a[1], true)); break;
        case "move":
            // Height is always set to 0. The camera follows 30 units above, so the top-down camera
            // keeps the player at the centre of the screen.
            player.transform.position = new Vector3(float.Parse(a[1]), 0f, float.Parse(a[2]));
            Camera.main.transform.position = player.transform.position + Vector3.up * 30f;
            break;
        case "kill":
            // Enemies are sorted nearest first by ground distance. "kill 2" kills the two nearest
            // and "kill" alone kills all of them, each by removing its whole current health.
            var living = Living().OrderBy(h => Distance(h.transform.position)).ToList();
            foreach (var h in living.Take(a.Length > 1 ? int.Parse(a[1]) : living.Count)) h.RemoveHealth(h.Health, new DamageInfo(), true);
            break;
        case "look": Look(); break;
        case "quit": nm.Shutdown(); return 0;
        default: Console.WriteLine("Commands: wait S, key NAME, move X Z, kill [N], look, quit"); break;
    }
}
nm.Shutdown();
return 0;

// Distance on the ground plane only: x and z count, and height is ignored.
float Distance(Vector3 p) => new Vector2(p.x - player.transform.position.x, p.z - player.transform.position.z).magnitude;

// The query is lazy, so each enumeration sees the enemies alive at that moment.
System.Collections.Generic.IEnumerable<EnemyHealthContainer> Living() =>
    Object.FindObjectsOfType<EnemyHealthContainer>().Where(h => !h.IsHealthZero());

void Look()
{
    var texts = Object.FindObjectsOfType<TextMeshProUGUI>().ToDictionary(t => t.name);
    // A lookup is used rather than a dictionary because several images share a name (each ring
    // segment is "Seg", each icon "Icon"). A name with no image gives an empty group, so the
    // counts below read 0.
    var images = Object.FindObjectsOfType<Image>().ToLookup(i => i.name);
    if (texts.TryGetValue("Title", out var title))
    {
        var c = title.color;
        var bar = images["Bar"].FirstOrDefault();
        // Fill width is shown as a share of the bar width less 4. A bar 204 wide with a fill 100
        // wide prints "bar 50 %".
        var fill = bar == null ? "no bar" : $"bar {images["Fill"].First().rectTransform.sizeDelta.x / (bar.rectTransform.sizeDelta.x - 4f):P0}";
        // Each colour channel is multiplied by 255, cut to a whole number and printed as two hex
        // digits: r 1 gives FF, and 0.5 gives 7F.
        Console.WriteLine($"banner: {title.text} (#{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}) | {texts["Timer"].text} | {texts["Line"].text} | {fill}");
    }
    else Console.WriteLine("banner: none");
    var icons = images["Icon"].Select(i => $" ({i.rectTransform.anchoredPosition.x:0}, {i.rectTransform.anchoredPosition.y:0})");
    Console.WriteLine($"drawn: {images["Seg"].Count()} ring segments, {images["Icon"].Count()} icons{string.Concat(icons)}");

    var health = player.HealthContainer;
    Console.WriteLine($"player: at {player.transform.position}, health {health.Health:0.#}/{health.MaxHealth:0.#}");
    var party = Object.FindObjectOfType<PartyLevelManager>();
    // This and the manager lines below print only when such an object is found in the scene.
    if (party != null) Console.WriteLine($"level {party.Level}, XP {party.Experience:0.#}/{party.GetState().RequiredExperience:0}");
    var revives = Object.FindObjectOfType<ReviveManager>();
    if (revives != null) Console.WriteLine($"revives: {revives.CurrentRevives.Value}");
    var store = Object.FindObjectOfType<StoreManager>();
    if (store != null) Console.WriteLine($"stores offered: {string.Join(", ", store.Offered)}");
    var run = Object.FindObjectOfType<RunManager>();
    if (run != null) Console.WriteLine($"run: {run.RunTime:0.0} s, wave {run.CurrentWave.Value}");
    foreach (var h in Living())
        Console.WriteLine($"enemy {h.GetComponent<Enemy>().Type} at {h.transform.position}, health {h.Health:0.#}/{h.MaxHealth:0.#}");
}
