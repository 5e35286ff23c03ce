// Stand-in for the game's world: its start, network, zones, locations, biomes and time. Only what
// WorldPortal and its host call, doing the plain work the plugin relies on. Not the game.
// World.Start is the host's call that starts a small world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public static class World
{
  private const float Frame = 0.05f;
  // Everything the player was shown, in order, for the host to read back.
  public static readonly List<string> Shown = [];

  // To the console too, but for a shake that goes on from the line before.
  public static void Show(string kind, string text)
  {
    var line = $"[{kind}] {text}";
    if (kind != "Shake" || Shown.Count == 0 || !Shown[^1].StartsWith("[Shake]"))
    {
      Console.WriteLine(line);
    }

    Shown.Add(line);
  }

  // A new world: the scene wakes with its prefabs, Game.Start runs, the locations are spawned on
  // the ground and the player is spawned at the spot.
  public static void Start(int seed, IEnumerable<(string prefab, Vector3 pos)> locations, Vector3 spawn)
  {
    Engine.NewScene();
    WorldGenerator.instance = new WorldGenerator(seed);
    var main = new GameObject("_GameMain");
    main.AddComponent<ZNet>();
    main.AddComponent<ZNetScene>();
    main.AddComponent<ZoneSystem>();
    main.AddComponent<EnvMan>();
    main.AddComponent<Minimap>();
    main.AddComponent<Chat>();
    main.AddComponent<GameCamera>();
    main.AddComponent<CameraEffects>();
    var game = main.AddComponent<Game>();
    game.locations = locations.ToList();
    game.spawn = spawn;
    Engine.RunFrame(Frame);
  }

  // Runs the world on for a while.
  public static void Wait(float seconds)
  {
    for (var t = 0f; t < seconds; t += Frame)
    {
      Engine.RunFrame(Frame);
    }
  }

  // The player walks to a spot on the ground; a frame passes there.
  public static void WalkTo(Vector3 pos)
  {
    Player.m_localPlayer.transform.position = new Vector3(pos.x, ZoneSystem.instance.GetGroundHeight(pos), pos.z);
    Engine.RunFrame(Frame);
  }

  // The player walks into a swirl: the engine's physics calls OnTriggerEnter on its trigger.
  public static void WalkInto(GameObject swirl)
  {
    var player = Player.m_localPlayer;
    player.transform.position = swirl.transform.position;
    swirl.GetComponentsInChildren<Collider>().First(c => c.isTrigger).gameObject.SendMessage("OnTriggerEnter", player.GetComponent<Collider>());
  }

  // The player looks at the object and reads its hover text.
  public static string LookAt(GameObject target)
  {
    Player.m_localPlayer.m_hovering = target;
    return target.GetComponentInParent<Hoverable>().GetHoverText();
  }

  // The key goes down on the next frame, which runs.
  public static void Press(KeyCode key)
  {
    ZInput.Press(key);
    Engine.RunFrame(Frame);
  }

  // The player builds a wood portal on the ground at the spot.
  public static TeleportWorld Build(Vector3 pos)
  {
    pos.y = ZoneSystem.instance.GetGroundHeight(pos);
    Player.m_localPlayer.PlacePiece(ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>(), pos, Quaternion.identity);
    return Object.FindObjectsOfType<TeleportWorld>()[^1];
  }
}

public class Game : MonoBehaviour
{
  internal List<(string prefab, Vector3 pos)> locations = [];
  internal Vector3 spawn;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Start()
  {
    foreach (var (prefab, pos) in locations)
    {
      ZoneSystem.instance.SpawnLocation(prefab, pos);
    }

    var go = new GameObject("Player");
    go.transform.position = new Vector3(spawn.x, ZoneSystem.instance.GetGroundHeight(spawn), spawn.z);
    go.AddComponent<ZNetView>();
    go.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.8f, 0.6f);
    Player.m_localPlayer = go.AddComponent<Player>();
  }
}

public class ZNet : MonoBehaviour
{
  public static ZNet instance = null!;

  private void Awake()
  {
    instance = this;
    ZRoutedRpc.instance = new ZRoutedRpc();
  }

  // The player hosts the world.
  public bool IsServer() => true;

  public static long GetUID() => 1;
}

public class ZRoutedRpc
{
  public static ZRoutedRpc instance = null!;
  private readonly Dictionary<string, Action<long, object[]>> handlers = [];

  public void Register(string name, Action<long> f) => handlers[name] = (sender, _) => f(sender);
  public void Register<T>(string name, Action<long, T> f) => handlers[name] = (sender, a) => f(sender, (T)a[0]);
  public void Register<T, U>(string name, Action<long, T, U> f) => handlers[name] = (sender, a) => f(sender, (T)a[0], (U)a[1]);
  public void Register<T, U, V>(string name, Action<long, T, U, V> f) => handlers[name] = (sender, a) => f(sender, (T)a[0], (U)a[1], (V)a[2]);

  // To the server, which is the local peer.
  public void InvokeRoutedRPC(string name, params object[] args) => InvokeRoutedRPC(ZNet.GetUID(), name, args);

  // To that peer, or to everybody for 0. The only peer here is the local one, so it is the sender.
  public void InvokeRoutedRPC(long target, string name, params object[] args)
  {
    if ((target == 0 || target == ZNet.GetUID()) && handlers.TryGetValue(name, out var handler))
    {
      handler(ZNet.GetUID(), args);
    }
  }
}

public class ZPackage
{
  private readonly List<object> items = [];
  private int read;

  public void Write(int value) => items.Add(value);
  public void Write(string value) => items.Add(value);
  public void Write(Vector3 value) => items.Add(value);
  public int ReadInt() => (int)items[read++];
  public string ReadString() => (string)items[read++];
  public Vector3 ReadVector3() => (Vector3)items[read++];
}

public class Heightmap
{
  // Ordered by the rings of WorldGenerator.GetBiome.
  public enum Biome
  {
    None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean,
  }
}

public class BiomeSector(Heightmap.Biome biome)
{
  public Heightmap.Biome Biome { get; } = biome;
}

public class WorldGenerator(int seed)
{
  public static WorldGenerator instance = null!;

  public int GetSeed() => seed;

  // Rings of 1000 m from the world's centre, Meadows to Mistlands; beyond 6000 m AshLands to the
  // south and DeepNorth to the north; ocean past the edge at 10000 m.
  public Heightmap.Biome GetBiome(Vector3 p)
  {
    var d = new Vector2(p.x, p.z).magnitude;
    return d > 10000f ? Heightmap.Biome.Ocean :
      d >= 6000f ? p.z < 0 ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth :
      Heightmap.Biome.Meadows + (int)(d / 1000f);
  }
}

public class ZoneSystem : MonoBehaviour
{
  public static ZoneSystem instance = null!;
  public readonly Dictionary<int, LocationInstance> m_locationInstances = [];
  private readonly Dictionary<string, string> globalKeys = [];
  private readonly Dictionary<string, GameObject> prefabs = [];
  private GameObject holder = null!;

  public struct LocationInstance
  {
    public ZoneLocation m_location;
    public Vector3 m_position;
  }

  private void Awake()
  {
    instance = this;
    // Prefabs are not in the scene, so they never wake.
    holder = new GameObject("LocationPrefabs");
    holder.SetActive(false);
    holder.transform.SetParent(transform);
  }

  // A plain slope, rising to the east.
  public float GetGroundHeight(Vector3 p) => 30f + p.x * 0.1f;

  // "name value"; a later value for the name replaces the earlier.
  public void SetGlobalKey(string key)
  {
    var space = key.IndexOf(' ');
    globalKeys[space < 0 ? key : key[..space]] = space < 0 ? "" : key[(space + 1)..];
  }

  public bool GetGlobalKey(string name, out string value) => globalKeys.TryGetValue(name, out value!);

  internal void SpawnLocation(string prefabName, Vector3 pos)
  {
    pos.y = GetGroundHeight(pos);
    m_locationInstances[m_locationInstances.Count] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = prefabName }, m_position = pos };
    if (!prefabs.TryGetValue(prefabName, out var prefab))
    {
      prefabs[prefabName] = prefab = LocationPrefab(prefabName);
    }

    Instantiate(prefab, pos, Quaternion.identity);
  }

  private GameObject LocationPrefab(string name)
  {
    var root = new GameObject(name);
    root.transform.SetParent(holder.transform);
    var location = root.AddComponent<Location>();
    if (name == "StoneCircle")
    {
      location.m_exteriorRadius = 15f;
      // Standing stones with gaps of unequal width; the one at -64° is a second collider of the
      // stone at -70°.
      foreach (var angle in new[] { 10f, 75f, 130f, -145f, -70f, -64f })
      {
        Solid(root, "stone", angle, 8f, new Vector3(1.2f, 3f, 1.2f));
      }

      // Low rocks, and the altar at the centre.
      foreach (var angle in new[] { 40f, 160f, -100f })
      {
        Solid(root, "rock", angle, 5f, new Vector3(1f, 0.8f, 1f));
      }

      Solid(root, "altar", 0f, 0.5f, new Vector3(1f, 2f, 1f));
    }
    else if (name.StartsWith("Runestone"))
    {
      Solid(root, "runestone", 0f, 0f, new Vector3(1f, 2.5f, 0.4f)).gameObject.AddComponent<RuneStone>();
    }

    return root;
  }

  // A solid collider at that angle and distance from the location's centre.
  public static BoxCollider Solid(GameObject location, string name, float degrees, float radius, Vector3 size)
  {
    var a = degrees * Mathf.Deg2Rad;
    var go = new GameObject(name);
    go.transform.SetParent(location.transform, false);
    go.transform.localPosition = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
    var box = go.AddComponent<BoxCollider>();
    box.size = size;
    box.center = new Vector3(0, size.y / 2, 0);
    return box;
  }
}

public class ZoneLocation
{
  public string m_prefabName = "";
}

public class Location : MonoBehaviour
{
  private static readonly List<Location> All = [];
  public float m_exteriorRadius = 10f;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Awake()
  {
    All.RemoveAll(l => !l);
    All.Add(this);
  }

  // The spawned location whose exterior radius holds the point.
  public static Location? GetLocation(Vector3 point, bool checkDungeons = true) =>
    All.FirstOrDefault(l => l && new Vector2(l.transform.position.x - point.x, l.transform.position.z - point.z).magnitude < l.m_exteriorRadius);
}

public static class Utils
{
  public static string GetPrefabName(GameObject go)
  {
    var clone = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
    return clone < 0 ? go.name : go.name[..clone];
  }
}

public class EnvMan : MonoBehaviour
{
  public static EnvMan instance = null!;
  public float m_dayLengthSec = 1800f;
  // The world's time in seconds, which the host may move on.
  public double m_worldTime;

  private void Awake() => instance = this;

  private void Update() => m_worldTime += Time.deltaTime;

  public int GetDay() => (int)(m_worldTime / m_dayLengthSec);
}
