// Loads the plugin once per run as the loader does, with a settings file, and starts small worlds
// through the game's stand-in. The plugin keeps static state, so tests run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Slots = System.Collections.Generic.List<(string name, UnityEngine.Vector3 pos, Heightmap.Biome biome)?>;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldPortal.Tests;

public abstract class Host : IDisposable
{
  protected static readonly Plugin Plugin = Load();
  protected static readonly Vector3 Home = new(0, 0, 300);
  protected static readonly Vector3 North = new(0, 0, 5600);
  private readonly List<Action> restore = [];

  private static Plugin Load()
  {
    Directory.CreateDirectory("BepInEx/config");
    File.WriteAllText("BepInEx/config/welritor.worldportal.cfg", "[General]\n# Set by the tests.\nReturnKey = H\n");
    var loader = new GameObject("BepInEx_Manager");
    Object.DontDestroyOnLoad(loader);
    return loader.AddComponent<Plugin>();
  }

  // The home circle in the meadows with the player beside it, a circle far north, a dare target in
  // the deep north, and targets near home in the meadows and the black forest.
  protected static readonly (string, Vector3)[] Small =
  [
    ("StoneCircle", Home), ("StoneCircle", North), ("StoneCircle", new(0, 0, -5800)), ("Runestone_North", new(0, 0, 7000)),
    ("Dolmen_Ash", new(0, 0, -7000)), ("Dolmen01", new(300, 0, 500)), ("Runestone_Forest", new(0, 0, 1500)),
  ];

  protected static Player Player => Player.m_localPlayer;

  protected static void Start(params (string, Vector3)[] locations)
  {
    World.Shown.Clear();
    ManualLogSource.Lines.Clear();
    World.Start(3, locations, Home - new Vector3(0, 0, 10));
    World.Wait(0.2f);
  }

  // The circle's portals, in slot order.
  protected static List<GameObject> Portals(Vector3 circle) =>
    Location.GetLocation(circle)!.GetComponentsInChildren<Hoverable>().Select(h => ((Component)h).gameObject).ToList();

  protected static List<(Vector3 circle, Slots slots)> Plan =>
    (List<(Vector3, Slots)>)typeof(Plugin).GetField("Plan", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

  protected static string Snapshot() => string.Join(";", Plan.SelectMany(p => p.slots).Select(d => d?.name + d?.pos));

  protected static Slots SlotsOf(Vector3 circle) => Plan.Single(p => Flat(p.circle, circle) < 1).slots;

  protected static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

  // A setting for this test only.
  protected void Set<T>(string section, string key, T value)
  {
    var entry = Plugin.Config.Bind(section, key, value, "");
    var old = entry.Value;
    restore.Insert(0, () => entry.Value = old);
    entry.Value = value;
  }

  public void Dispose() => restore.ForEach(r => r());
}
