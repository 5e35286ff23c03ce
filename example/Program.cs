// The start: does the loader's part and the game's, loads WorldPortal into a small world and plays
// a short session, printing what the plugin and the game show.
using System;
using System.Linq;
using UnityEngine;
using WorldPortal;
using Object = UnityEngine.Object;

// The loader adds the plugin to a GameObject that outlives the scenes.
var loader = new GameObject("BepInEx_Manager");
// World.Start begins a new scene with Engine.NewScene, so the plugin's object is marked to outlive
// scene loads.
Object.DontDestroyOnLoad(loader);
// The BaseUnityPlugin constructor names the logger from the BepInPlugin attribute and opens
// BepInEx/config/<GUID>.cfg as Config.
var plugin = loader.AddComponent<Plugin>();

// Stone circles north and south of the centre line; dolmens and runestones in every biome.
var home = new Vector3(0, 0, 300);
// The spawn, 10 m south of home, lies inside the home circle's 15 m exterior radius, so the player
// starts in it.
World.Start(7, [
  ("StoneCircle", home), ("StoneCircle", new(500, 0, -400)), ("StoneCircle", new(-800, 0, 2600)),
  ("StoneCircle", new(300, 0, -3200)), ("StoneCircle", new(0, 0, 5600)), ("StoneCircle", new(-200, 0, -5800)),
  ("Dolmen01", new(400, 0, 600)), ("Dolmen02", new(-600, 0, 200)), ("Dolmen03", new(200, 0, -700)),
  ("Runestone_Forest", new(1200, 0, 900)), ("Runestone_Forest", new(-1400, 0, 300)), ("Runestone_Forest", new(900, 0, -1300)),
  ("Runestone_Forest", new(0, 0, 1700)), ("Dolmen04", new(2500, 0, 0)), ("Runestone_Swamp", new(-2200, 0, 1200)),
  ("Dolmen05", new(1500, 0, -2000)), ("Dolmen06", new(0, 0, 3500)), ("Runestone_Mountain", new(-3000, 0, -1500)),
  ("Dolmen07", new(4500, 0, 0)), ("Runestone_Plains", new(0, 0, -4600)), ("Dolmen08", new(-5500, 0, 0)),
  ("Runestone_Mist", new(3000, 0, 4500)), ("Dolmen09", new(0, 0, -7000)), ("Runestone_Ash", new(1000, 0, -7500)),
  ("Dolmen10", new(0, 0, 7000)), ("Runestone_North", new(-1500, 0, 7200)), ("Mine01", new(700, 0, 100)),
], home - new Vector3(0, 0, 10));
World.Wait(3);

// StartsWith is used, so a "(Clone)" suffix on the name still matches.
foreach (var circle in Object.FindObjectsOfType<Location>().Where(l => l.name.StartsWith("StoneCircle")))
{
  Console.WriteLine($"Stone circle at {circle.transform.position}: {circle.GetComponentsInChildren<Hoverable>().Length} portals");
}

var player = Player.m_localPlayer;
// home is the circle's centre, so GetLocation finds it; later indexes into portals follow this
// order.
var portals = Location.GetLocation(home)!.GetComponentsInChildren<Hoverable>().Select(h => ((Component)h).gameObject).ToList();
// LookAt also sets the player's m_hovering to each portal in turn.
string[] Read() => portals.Select(p => World.LookAt(p).Replace('\n', ' ')).ToArray();
var before = Read();
Console.WriteLine("The home circle's portals:\n  " + string.Join("\n  ", before));
Console.WriteLine("Gates lit: " + string.Join(", ", Lit()));
// LocationPrefab builds dolmens empty, so this EffectFade is one the plugin put there.
string[] Lit() => Object.FindObjectsOfType<Location>().Where(l => l.name.StartsWith("Dolmen") && l.GetComponentInChildren<EffectFade>().m_active).Select(l => l.name).ToArray();

Console.WriteLine("\nThe player walks into the black forest and back.");
World.WalkTo(new(0, 0, 1300));
World.WalkTo(home - new Vector3(0, 0, 10));
World.Wait(2.5f);
var after = Read();
Console.WriteLine("The home circle's portals:\n  " + string.Join("\n  ", after));

// Read keeps the order of portals, so the first changed text picks its portal.
var forest = portals[Enumerable.Range(0, portals.Count).First(i => after[i] != before[i])];
Console.WriteLine("\nThe player walks into the portal that opened.");
World.WalkInto(forest);
World.Wait(0.5f);
Location Nearest() => Object.FindObjectsOfType<Location>().OrderBy(l => Vector3.Distance(l.transform.position, player.transform.position)).First();
var stone = Nearest();
Console.WriteLine($"Beside {Utils.GetPrefabName(stone.gameObject)}, {Vector3.Distance(stone.transform.position, player.transform.position):0.0} m from its centre. The runestone reads:\n  " +
  World.LookAt(stone.GetComponentInChildren<RuneStone>().gameObject).Replace("\n", "\n  "));
// Binding the same section and key again returns the plugin's own entry, if it bound one, so the
// key follows its config.
World.Press(plugin.Config.Bind("General", "ReturnKey", KeyCode.G, "").Value);
World.Wait(0.5f);
Console.WriteLine($"Back {Vector3.Distance(player.transform.position, forest.transform.position):0.0} m from the portal.");

Console.WriteLine("\nThe player walks into a meadow portal, then into the gate beside the dolmen there.");
World.WalkInto(portals[0]);
World.Wait(0.5f);
World.WalkInto(Nearest().GetComponentInChildren<EffectFade>().transform.parent.gameObject);
World.Wait(0.5f);
Console.WriteLine($"Back {Vector3.Distance(player.transform.position, portals[0].transform.position):0.0} m from the portal.");

Console.WriteLine("\nThe player builds five portals inside the home circle.");
// Angles from 0 to 5 radians in steps of 1.25, under a full turn, space the five portals on a 4 m
// ring; i = 1 gives an offset of about (1.3, 0, 3.8).
var built = Enumerable.Range(0, 5).Select(i => World.Build(home + new Vector3(Mathf.Cos(i * 1.25f), 0, Mathf.Sin(i * 1.25f)) * 4f)).ToList();
// The player names them what the stones chant: the first letter of each rune.
var chant = World.Shown.Last(l => l.StartsWith("[Center]"));
// After the first colon and its space, trailing dots go and each item keeps its first letter: "x:
// Ab, Cd." gives "AC".
var name = string.Concat(chant[(chant.IndexOf(':') + 2)..].TrimEnd('.').Split(", ").Select(r => r[0]));
Console.WriteLine($"\nThe player names them {name}.");
built.ForEach(p => p.SetText(name));
World.Wait(12);
ZoneSystem.instance.GetGlobalKey("worldportal_shift", out var shift);
var woke = Nearest();
// A destroyed Unity object tests false, so only the built portals still standing are counted.
Console.WriteLine($"Shift {shift}. Portals left in the home circle: {built.Count(p => p)}. Dropped: " +
  string.Join(", ", Object.FindObjectsOfType<ItemDrop>().GroupBy(d => Utils.GetPrefabName(d.gameObject)).Select(g => $"{g.Key} {g.Sum(d => d.m_stack)}")));
Console.WriteLine($"The player woke {Vector3.Distance(woke.transform.position, player.transform.position):0.0} m from the {woke.name} at {woke.transform.position}.");
