/*
 * Adds portals to the stone circles of the world and gate swirls to chosen locations, and lets
 * players reroll every circle's destinations through a naming ritual. The server sends each client
 * the list of circle and target locations. From that list, the world seed and a shift counter kept
 * as a global key, each client builds the same destination plan, which the portal components poll
 * to light up and to teleport. Passing through a circle portal stores an arrival point and a
 * return point on the player, which runestones and gates use to send the player back. The ritual
 * runs as routed RPCs: a client spots a circle full of portals sharing one name, the server checks
 * that name and the cooldown and advances the shift, and clients that hold the target list rebuild
 * their plan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WorldPortal;

/// <summary>
/// Plugin entry point; all state is static, and the single instance is kept only so static code can
/// start coroutines.
/// </summary>
[BepInPlugin("welritor.worldportal", "Ancient Ley Lines", "0.5.2")]
public class Plugin : BaseUnityPlugin
{
  /// <summary>
  /// Candidate ritual names; SecretName picks one per world seed and shift, and WarnStrain maps its
  /// letters through Runes for the whispers.
  /// </summary>
  private static readonly string[] SecretNames =
  [
    "RAVEN", "FROST", "EMBER", "SKALD", "STORM", "SPEAR", "FJORD", "GRAVE",
    "BLOOD", "FLAME", "STONE", "SWORD", "BLADE", "GHOST", "BONES", "FLINT",
    "SPIRE", "TROLL", "SAGAS", "HORNS", "NORNS", "RUNES", "THORN", "SLEET",
    "TIDES", "OATHS", "ASHES", "EAGLE", "GLOOM", "AMBER",
  ];

  /// <summary>
  /// Player custom-data key holding, as "x,y,z", the destination location's position after a circle
  /// portal trip; CanReturn measures against it.
  /// </summary>
  private const string ArrivalKey = "worldportal_arrival";
  /// <summary>
  /// Player custom-data key for the spot 2 m inside the circle from the portal used, where a return
  /// lands.
  /// </summary>
  private const string ReturnKey = "worldportal_return";
  /// <summary>
  /// Global key counting completed ritual shifts; 0 when absent, which keeps the plan's circle
  /// order unshuffled.
  /// </summary>
  private const string ShiftKey = "worldportal_shift";
  /// <summary>
  /// Global key with the in-game day of the last ritual that passed the name check, whether or not
  /// the ley lines were ready.
  /// </summary>
  private const string LastShiftKey = "worldportal_lastshift";
  /// <summary>
  /// Player custom-data key with a comma-separated list of biome names the player has entered.
  /// </summary>
  private const string BiomesKey = "worldportal_biomes";
  /// <summary>
  /// Sentinel for "Edge" in weight tables; BuildPlan replaces it with AshLands for southern circles
  /// and DeepNorth for northern ones.
  /// </summary>
  private const Heightmap.Biome Edge = Heightmap.Biome.None;

  private static ManualLogSource Log = null!;
  private static ConfigEntry<int> MaxPortals = null!;
  private static ConfigEntry<float> BandAnchor = null!;
  private static ConfigEntry<KeyCode> ReturnHotkey = null!;
  /// <summary>
  /// Prefix that identifies stone circles; circles are excluded from portal destinations but supply
  /// the plan's circle list.
  /// </summary>
  private const string CircleLocations = "StoneCircle";
  private static ConfigEntry<string> TargetLocations = null!;
  private static ConfigEntry<string> UndiscoveredLocations = null!;
  private static ConfigEntry<string> GateLocations = null!;
  /// <summary>
  /// Indexed by band 0 to 3; each entry is parsed again on every BuildPlan, so edits take effect on
  /// the next plan.
  /// </summary>
  private static ConfigEntry<string>[] BandWeights = null!;
  /// <summary>
  /// Built once in BuildTemplates; DecorateLocation places nothing until it exists.
  /// </summary>
  private static GameObject? SwirlTemplate;
  /// <summary>
  /// Makes PlacePortals log the collider survey for only the first circle per session.
  /// </summary>
  private static bool loggedStones;

  // Runes, for the stone circle's whispers in the ritual.
  private static readonly Dictionary<char, string> Runes = new()
  {
    ['F'] = "Fehu", ['U'] = "Uruz", ['A'] = "Ansuz", ['R'] = "Raidho", ['K'] = "Kenaz", ['G'] = "Gebo",
    ['W'] = "Wunjo", ['V'] = "Wunjo", ['H'] = "Hagalaz", ['N'] = "Naudiz", ['I'] = "Isa", ['J'] = "Jera",
    ['Y'] = "Jera", ['P'] = "Perthro", ['Z'] = "Algiz", ['S'] = "Sowilo", ['T'] = "Tiwaz", ['B'] = "Berkano", ['E'] = "Ehwaz",
    ['M'] = "Mannaz", ['L'] = "Laguz", ['O'] = "Othala", ['D'] = "Dagaz",
  };

  /// <summary>
  /// Null means not yet requested; an empty list means requested and still waiting on the server's
  /// reply (or nothing matched).
  /// </summary>
  private static List<(string name, Vector3 pos, Heightmap.Biome biome)>? Targets;
  // Destination plan: one list per circle, one entry per portal slot, null where the biome runs out of targets.
  private static readonly List<(Vector3 circle, List<(string name, Vector3 pos, Heightmap.Biome biome)?> slots)> Plan = new();
  /// <summary>
  /// Starts far in the past so the first ritual check is not held back by the 10-second debounce in
  /// CheckRitualSoon.
  /// </summary>
  private static float ritualSentAt = -100f;
  private static ConfigEntry<bool> RitualEnabled = null!;
  private static ConfigEntry<bool> OpenByBiome = null!;
  private static ConfigEntry<bool> LeaveEntrance = null!;
  private static ConfigEntry<int> RitualPortals = null!;
  private static ConfigEntry<int> RitualCooldownDays = null!;

  /// <summary>
  /// Reflection lookup done once, so each call afterwards goes straight through the delegate.
  /// </summary>
  private static readonly Func<Minimap, Vector3, bool> IsExplored =
    AccessTools.MethodDelegate<Func<Minimap, Vector3, bool>>(AccessTools.Method(typeof(Minimap), nameof(Minimap.IsExplored)));
  private static readonly Func<Player, bool> TakeInput =
    AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), nameof(Player.TakeInput)));
  /// <summary>
  /// SetupAwake is looked up by name; KnockedOut calls it to play the wake-up after the ritual
  /// teleport.
  /// </summary>
  private static readonly Action<Player> SetupAwake =
    AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "SetupAwake"));
  /// <summary>
  /// Ordered from mild to severe; WarnStrain indexes these so the last line comes with the final
  /// portal before the ritual count.
  /// </summary>
  private static readonly string[] Strain =
  [
    "The ley lines are being strained.",
    "The ley lines groan beneath the stones.",
    "The stones tremble. The ley lines strain to breaking.",
    "Something old stirs beneath the circle.",
  ];

  /// <summary>
  /// Static handle used by RPC handlers and Harmony patches to start coroutines.
  /// </summary>
  private static Plugin Instance = null!;

  // The ritual's secret name for this ley-line shift.
  private static string SecretName(int shift)
  {
    // Seeding with the world seed XOR the shift makes the pick repeatable, so the server's check
    // and every client's whispers agree on the same name until the shift changes.
    return SecretNames[new System.Random(WorldGenerator.instance.GetSeed() ^ shift).Next(SecretNames.Length)];
  }

  /// <summary>
  /// Binds every config entry before patching, since the patched methods read these entries as soon
  /// as the game calls them.
  /// </summary>
  private void Awake()
  {
    Log = Logger;
    Instance = this;
    RitualEnabled = Config.Bind("Ritual", "Enabled", true,
      "Building portals inside a stone circle strains the ley lines; enough of them named what the stones whisper reroll every circle's destinations.");
    RitualPortals = Config.Bind("Ritual", "Portals", 5,
      "Portals named what the stones whisper needed inside one stone circle. The name has five runes, so at 5 each gate whispers one.");
    RitualCooldownDays = Config.Bind("Ritual", "CooldownDays", 30,
      "In-game days the ley lines need to recover after a shift. Completing the ritual sooner crumbles the portals and restarts the cooldown. Read on the server.");
    MaxPortals = Config.Bind("General", "MaxPortals", 5,
      new ConfigDescription("Max portals per stone circle. A circle gets one per gap between its stones.", new AcceptableValueRange<int>(1, 5)));
    LeaveEntrance = Config.Bind("General", "LeaveEntrance", false,
      "Leave the widest gap between the stones without a portal, as an entrance. This means one portal fewer per circle. Off: every gap gets one; they're wide enough to walk past.");
    OpenByBiome = Config.Bind("General", "OpenByBiome", true,
      "Portals open once you've set foot in their destination's biome. Off: only once the destination itself is explored on your map.");
    TargetLocations = Config.Bind("General", "TargetLocations", "Dolmen,Runestone",
      "Location prefab name prefixes the portals lead to (comma separated). " +
      "For example, add StoneHenge for the Plains' standing stones (StoneHenge1-6), but they usually have goblins around them. Read on the server.");
    UndiscoveredLocations = Config.Bind("General", "UndiscoveredLocations", "",
      "Destinations usable before you've discovered them (comma separated, empty = none). " +
      "Portals to anything else stay dark until you have.");
    // Anchor and weights feed BuildPlan on every client, so mismatched values between players
    // would give them different destination plans.
    BandAnchor = Config.Bind("Bands", "AnchorPercentile", 0.95f, "Caution: changing anything in this section changes where every portal leads. " +
      "Circles get a latitude band from 0 (the world's east-west centre line) to 3, separately for the north and south half. " +
      "The bands are scaled so this percentile of the circles' distance from the centre line is the far end of band 3; " +
      "circles beyond it count as band 3. 1 = the farthest circle.");
    BandWeights =
    [
      Config.Bind("Bands", "Band0", "Meadows:45,BlackForest:45,Swamp:5,Mountain:5", "Biome weights for portals of circles nearest the centre line (Biome:weight, comma separated). Biomes: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, or Edge = AshLands for southern circles and DeepNorth for northern ones."),
      Config.Bind("Bands", "Band1", "Meadows:10,BlackForest:20,Swamp:25,Mountain:25,Plains:20", "Biome weights for band 1."),
      Config.Bind("Bands", "Band2", "BlackForest:5,Swamp:20,Mountain:20,Plains:30,Mistlands:25", "Biome weights for band 2."),
      Config.Bind("Bands", "Band3", "Plains:10,Mistlands:30,Edge:60", "Biome weights for the outermost band. Every circle here also gets at least one Edge portal."),
    ];
    ReturnHotkey = Config.Bind("General", "ReturnKey", KeyCode.G, "Key to travel back from the runestone you arrived at to the portal you came from.");
    GateLocations = Config.Bind("General", "GateLocations", "Dolmen",
      "Location prefab name prefixes that get a gate (portal swirl you walk into) in their centre (comma separated). It opens both ways once the circle portal leading here is open.");
    // Applies every Harmony-attributed method in this class.
    Harmony.CreateAndPatchAll(typeof(Plugin));
  }

  private static bool Matches(string name, string prefixes)
  {
    // Each comma-separated prefix is trimmed and empty ones are skipped, so an empty setting
    // matches nothing; comparison is case-insensitive, so "Dolmen" matches a name starting
    // "dolmen".
    return prefixes.Split(',').Select(p => p.Trim()).Any(p => p.Length > 0 && name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
  }

  private static string Save(Vector3 v)
  {
    // Invariant culture keeps the decimal point a dot, so the commas stay the only separators Load
    // splits on.
    return FormattableString.Invariant($"{v.x},{v.y},{v.z}");
  }

  private static Vector3? Load(Player player, string key)
  {
    if (!player.m_customData.TryGetValue(key, out var value))
    {
      return null;
    }

    // Parses the three components back with the same invariant culture that Save wrote them in.
    var f = value.Split(',').Select(part => float.Parse(part, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    return new Vector3(f[0], f[1], f[2]);
  }

  private static bool CanReturn(Player player, Vector3 pos)
  {
    if (Load(player, ArrivalKey) is not { } arrival)
    {
      return false;
    }

    // Only horizontal distance counts, so height differences around the runestone or gate do not
    // block the return.
    var d = pos - arrival;
    d.y = 0;
    // 25 m radius around the stored arrival point.
    return d.magnitude < 25f;
  }

  private static bool Teleport(Player player, Vector3 pos, Quaternion rot)
  {
    // Checks whether the player's current state allows teleporting; if not, the game's no-teleport
    // message is shown and nothing is stored or cleared.
    if (!player.IsTeleportable(false))
    {
      player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
      return false;
    }

    return player.TeleportTo(pos, rot, true);
  }

  private static void TryReturn(Player player, Vector3? fallback = null)
  {
    // A fallback given by the caller takes precedence over the stored return point.
    var destination = fallback ?? Load(player, ReturnKey);
    // Keeps both keys when there is nowhere to go or the teleport is refused, so the player can
    // try again later.
    if (destination == null || !Teleport(player, destination.Value, player.transform.rotation))
    {
      return;
    }

    // Clearing the arrival key ends CanReturn for this trip, which turns off the runestone prompt
    // and the gate's return.
    player.m_customData.Remove(ArrivalKey);
    player.m_customData.Remove(ReturnKey);
  }

  private static bool Reachable((string name, Vector3 pos, Heightmap.Biome biome) t)
  {
    // Names matching UndiscoveredLocations bypass both discovery checks.
    if (Matches(t.name, UndiscoveredLocations.Value))
    {
      return true;
    }

    // With OpenByBiome, the local player must have entered the destination's biome; otherwise its
    // exact position must be explored on the minimap.
    return OpenByBiome.Value ? Player.m_localPlayer && KnowsBiome(Player.m_localPlayer, t.biome) : IsExplored(Minimap.instance, t.pos);
  }

  // Biomes the player has set foot in, remembered on the player.
  private static bool KnowsBiome(Player player, Heightmap.Biome biome)
  {
    // Exact match on the enum names stored by RememberBiome.
    return player.m_customData.TryGetValue(BiomesKey, out var known) && known.Split(',').Contains(biome.ToString());
  }

  [HarmonyPatch(typeof(Player), nameof(Player.AddKnownBiome))]
  [HarmonyPostfix]
  private static void RememberBiome(Player __instance, BiomeSector __0)
  {
    // Skips biomes already recorded, so each name appears once in the list.
    if (KnowsBiome(__instance, __0.Biome))
    {
      return;
    }

    __instance.m_customData.TryGetValue(BiomesKey, out var known);
    // Appends to the comma list, e.g. "Meadows" becomes "Meadows,BlackForest".
    __instance.m_customData[BiomesKey] = string.IsNullOrEmpty(known) ? __0.Biome.ToString() : $"{known},{__0.Biome}";
  }

  // The circle whose open portal leads to this gate, if any.
  private static Vector3? LinkedCircle(Vector3 gate)
  {
    // Scans every plan slot for a destination within 25 m of the gate, horizontally.
    foreach (var (circle, slots) in Plan)
    {
      for (var i = 0; i < slots.Count; i++)
      {
        var d = slots[i];
        if (d != null && Flat(d.Value.pos, gate) < 25f)
        {
          // Returns at the first matching slot: the circle when that slot's destination is
          // currently reachable, otherwise null without looking at other slots.
          return Destination(circle, i) == null ? null : circle;
        }
      }
    }

    return null;
  }

  private static float Flat(Vector3 a, Vector3 b)
  {
    // Horizontal distance on the x-z plane, ignoring height.
    return new Vector2(a.x - b.x, a.z - b.z).magnitude;
  }

  // The destination of a circle's portal slot, if known here and reachable.
  private static (string name, Vector3 pos, Heightmap.Biome biome)? Destination(Vector3 circle, int slot)
  {
    // Without a minimap the explored check cannot run, so nothing counts as reachable.
    if (!Minimap.instance)
    {
      return null;
    }

    // A portal's Circle is the location's position, matched to a plan entry within 50 m; when none
    // matches, slots comes back null.
    var (_, slots) = Plan.FirstOrDefault(p => Flat(p.circle, circle) < 50f);
    // Slot indexes past the plan's list, e.g. after MaxPortals changed, also give no destination.
    var d = slots == null || slot >= slots.Count ? null : slots[slot];
    return d == null || !Reachable(d.Value) ? null : d;
  }

  private static List<(Heightmap.Biome biome, int weight)> ParseWeights(ConfigEntry<string> entry)
  {
    var list = new List<(Heightmap.Biome, int)>();
    // Entries without exactly one colon or a whole weight are skipped. Unknown biome names are
    // logged and skipped.
    foreach (var parts in entry.Value.Split(',').Select(p => p.Split(':')).Where(p => p.Length == 2 && int.TryParse(p[1], out _)))
    {
      var name = parts[0].Trim();
      // "Edge" stays a sentinel here because its biome depends on the circle's hemisphere.
      if (name.Equals("Edge", StringComparison.OrdinalIgnoreCase))
      {
        list.Add((Edge, int.Parse(parts[1])));
        continue;
      }

      try
      {
        // Case-insensitive enum parse; an unknown name throws ArgumentException, which is caught
        // below.
        list.Add((Enum.Parse<Heightmap.Biome>(name, true), int.Parse(parts[1])));
      }
      catch (ArgumentException)
      {
        Log.LogError($"{entry.Definition.Key}: unknown biome '{name}'");
      }
    }

    return list;
  }

  // Interpolated percentile of the values; 1 when there are none.
  private static float Percentile(List<float> values, float p)
  {
    if (values.Count == 0)
    {
      return 1f;
    }

    // Sorts the caller's list in place.
    values.Sort();
    // Linear interpolation between neighbours; with 5 values and p = 0.95, index = 3.8, so the
    // result is 80% of the way from the 4th to the 5th value.
    var index = Mathf.Clamp01(p) * (values.Count - 1);
    var lo = (int)index;
    return lo + 1 >= values.Count ? values[lo] : Mathf.Lerp(values[lo], values[lo + 1], index - lo);
  }

  private static void BuildPlan(int shift)
  {
    // Rebuilds from scratch; every input is shared or seeded, so clients with the same targets,
    // config and shift build the same plan.
    Plan.Clear();
    // At shift 0, circles nearest the east-west centre line pick first and so get first choice of
    // targets.
    var circles = Targets!.Where(t => Matches(t.name, CircleLocations)).OrderBy(t => Mathf.Abs(t.pos.z)).ToList();
    // Seeded per ritual: same destinations everywhere until the next one.
    if (shift > 0)
    {
      // After a ritual, the shift seeds a shuffle of the circle order, which changes which circle
      // claims which target.
      var order = new System.Random(shift);
      circles = circles.OrderBy(_ => order.Next()).ToList();
    }

    // Only non-circle locations can be destinations.
    var targets = Targets.Where(t => !Matches(t.name, CircleLocations)).ToList();
    var weights = BandWeights.Select(ParseWeights).ToArray();
    // Northern and southern halves get separate anchors; clamping to at least 1 keeps the band
    // division below from blowing up.
    var northAnchor = Mathf.Max(1f, Percentile(circles.Where(c => c.pos.z >= 0).Select(c => c.pos.z).ToList(), BandAnchor.Value));
    var southAnchor = Mathf.Max(1f, Percentile(circles.Where(c => c.pos.z < 0).Select(c => -c.pos.z).ToList(), BandAnchor.Value));
    // Indexes of claimed targets; a target is given to at most one slot per plan.
    var used = new HashSet<int>();
    // For each target, the distance to the nearest target claimed so far; it starts at MaxValue so
    // the first picks tie and fall through to nearest.
    var minDist = targets.Select(_ => float.MaxValue).ToArray();
    foreach (var (_, pos, _) in circles)
    {
      var anchor = pos.z < 0 ? southAnchor : northAnchor;
      // |z|/anchor * 3.5 rounded; with anchor 7000, a circle at z = 3000 gives 1.5 + 0.5 = 2, so
      // band 2, and anything at or past the anchor caps at 3.
      var band = Mathf.Min(3, (int)(Mathf.Abs(pos.z) / anchor * 3.5f + 0.5f));
      var table = weights[band];
      // Seed from the circle's truncated x and z and the shift, so each circle rolls its own
      // repeatable sequence.
      var rng = new System.Random((int)pos.x * 73856093 ^ (int)pos.z * 19349663 ^ shift * 83492791);
      var slots = new List<(string name, Vector3 pos, Heightmap.Biome biome)?>();
      for (var portal = 0; portal < MaxPortals.Value; portal++)
      {
        // Weighted roll; Max(1, …) avoids Next(0) when a table parsed empty.
        var roll = rng.Next(Math.Max(1, table.Sum(w => w.weight)));
        // Subtracts weights until the roll goes negative; for "Plains:10,Mistlands:30,Edge:60", a
        // roll of 25 gives 15 after Plains and -15 after Mistlands, so Mistlands.
        var biome = table.FirstOrDefault(w => (roll -= w.weight) < 0).biome;
        // Guarantees band-3 circles their first portal goes to the edge biome.
        if (portal == 0 && band == 3)
        {
          biome = Edge;
        }

        if (biome == Edge)
        {
          biome = pos.z < 0 ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
        }

        // Among unclaimed targets of the biome: same hemisphere as the circle first, then the one
        // farthest from every already claimed target to spread destinations, then the nearest to
        // the circle.
        var pick = Enumerable.Range(0, targets.Count)
          .Where(i => !used.Contains(i) && targets[i].biome == biome)
          .OrderByDescending(i => (targets[i].pos.z < 0) == (pos.z < 0))
          .ThenByDescending(i => minDist[i])
          .ThenBy(i => Flat(targets[i].pos, pos))
          .DefaultIfEmpty(-1)
          .First();
        // When the biome has no unclaimed target left, the slot stays empty and keeps its index,
        // so slot numbers still line up with portal positions.
        if (pick < 0)
        {
          slots.Add(null);
          continue;
        }

        used.Add(pick);
        slots.Add(targets[pick]);
        // Updates every target's distance to its nearest claimed target, steering later picks away
        // from this one.
        for (var j = 0; j < targets.Count; j++)
        {
          minDist[j] = Mathf.Min(minDist[j], Flat(targets[j].pos, targets[pick].pos));
        }
      }

      Plan.Add((pos, slots));
    }

    // Logs circle count, filled slots and a per-biome tally.
    Log.LogInfo($"Portal plan: {circles.Count} circles, {Plan.Sum(p => p.slots.Count(d => d != null))} destinations: " +
                string.Join(", ", Plan.SelectMany(p => p.slots).Where(d => d != null).GroupBy(d => d!.Value.biome).Select(g => $"{g.Key} {g.Count()}")));
  }

  // Build the swirl template by copying the wood portal's swirl and trigger.
  [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
  [HarmonyPostfix]
  private static void BuildTemplates(ZNetScene __instance)
  {
    // ZNetScene wakes on each world load; the template survives, so it is built once.
    if (SwirlTemplate)
    {
      return;
    }

    // An inactive parent keeps the template's copied effects and triggers dormant while stored.
    GameObject holder = new("WorldPortalTemplates");
    holder.SetActive(false);
    // Keeps the holder across scene loads so later worlds reuse it.
    DontDestroyOnLoad(holder);
    var wood = __instance.GetPrefab("portal_wood");
    var tp = wood.GetComponent<TeleportWorld>();
    SwirlTemplate = new GameObject("WorldPortalSwirl");
    SwirlTemplate.transform.SetParent(holder.transform);
    // Copies the wood portal's swirl effect and its trigger child.
    foreach (var t in new[] { tp.m_target_found.transform, wood.GetComponentInChildren<TeleportWorldTrigger>(true).transform })
    {
      var child = Instantiate(t.gameObject, SwirlTemplate.transform);
      // Position and rotation are taken relative to the wood portal's root, so the copies keep
      // their original layout around the new root.
      child.transform.localPosition = wood.transform.InverseTransformPoint(t.position);
      child.transform.localRotation = Quaternion.Inverse(wood.transform.rotation) * t.rotation;
      child.SetActive(true);
      // The copied trigger's own component is swapped for PortalTrigger, so entering runs this
      // plugin's logic instead.
      if (child.GetComponent<TeleportWorldTrigger>() is { } tw)
      {
        DestroyImmediate(tw);
        child.AddComponent<PortalTrigger>();
      }
    }
  }

  [HarmonyPatch(typeof(Game), nameof(Game.Start))]
  [HarmonyPostfix]
  private static void RegisterRpcs()
  {
    // A new game session discards the old world's targets, so the first PortalTrigger to start
    // asks again.
    Targets = null;
    // Server-side reply to a client's request with every target and circle location, as count then
    // name, position and biome index per entry.
    ZRoutedRpc.instance.Register("WorldPortal_RequestTargets", (long sender) =>
    {
      if (!ZNet.instance.IsServer())
      {
        return;
      }

      var all = ZoneSystem.instance.m_locationInstances.Values.Where(l => Matches(l.m_location.m_prefabName, TargetLocations.Value) || Matches(l.m_location.m_prefabName, CircleLocations)).ToList();
      ZPackage pkg = new();
      pkg.Write(all.Count);
      foreach (var target in all)
      {
        pkg.Write(target.m_location.m_prefabName);
        pkg.Write(target.m_position);
        pkg.Write((int)WorldGenerator.instance.GetBiome(target.m_position));
      }

      ZRoutedRpc.instance.InvokeRoutedRPC(sender, "WorldPortal_Targets", pkg);
    });
    // Client side: stores the list and builds the plan for the current shift.
    ZRoutedRpc.instance.Register<ZPackage>("WorldPortal_Targets", (long sender, ZPackage pkg) =>
    {
      var count = pkg.ReadInt();
      Targets = Enumerable.Range(0, count).Select(_ => (pkg.ReadString(), pkg.ReadVector3(), (Heightmap.Biome)pkg.ReadInt())).ToList();
      BuildPlan(GlobalInt(ShiftKey, 0));
    });
    // The ritual: enough portals in one circle named the secret name reroute everything.
    ZRoutedRpc.instance.Register<Vector3, string>("WorldPortal_Ritual", (long sender, Vector3 circle, string name) =>
    {
      if (!ZNet.instance.IsServer())
      {
        return;
      }

      // The client sends a lowercased name, so the secret is lowercased too before comparing.
      if (name != SecretName(GlobalInt(ShiftKey, 0)).ToLowerInvariant())
      {
        // Not this shift's name.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "WorldPortal_NameUnknown");
        return;
      }

      var today = EnvMan.instance.GetDay();
      // The int.MinValue / 2 fallback makes the first ritual ready and stays far enough from the
      // int range's limit that subtracting it from the day cannot overflow.
      var ready = today - GlobalInt(LastShiftKey, int.MinValue / 2) >= RitualCooldownDays.Value;
      // Written even when not ready, so an early attempt restarts the cooldown from today.
      ZoneSystem.instance.SetGlobalKey($"{LastShiftKey} {today}");
      if (!ready)
      {
        // The ley lines haven't recovered: the ritual crumbles the portals instead.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "WorldPortal_Overloaded", circle);
        return;
      }

      // The new shift is stored as a global key, which reseeds the secret name and the plan order.
      var shift = GlobalInt(ShiftKey, 0) + 1;
      ZoneSystem.instance.SetGlobalKey($"{ShiftKey} {shift}");
      Log.LogInfo($"Ley lines shifted (shift {shift}) by a ritual at {circle}");
      // Target 0 broadcasts to every peer; the ritualist's id is passed along so only that client
      // crumbles and gets knocked out.
      ZRoutedRpc.instance.InvokeRoutedRPC(0, "WorldPortal_Shifted", sender, shift, circle);
    });
    ZRoutedRpc.instance.Register<long, int, Vector3>("WorldPortal_Shifted", (long sender, long ritualist, int shift, Vector3 circle) =>
    {
      // Clients still waiting on the target list skip the rebuild; their plan is built when the
      // list arrives, using the global key.
      if (Targets is { Count: > 0 })
      {
        BuildPlan(shift);
      }

      var player = Player.m_localPlayer;
      if (!player)
      {
        return;
      }

      // Other players only hear the announcement.
      if (ritualist != ZNet.GetUID())
      {
        Announce(player, "The ley lines shift…");
        return;
      }

      // Only the circle where the ritual was done loses its portals.
      CrumbleAll(circle);
      Instance.StartCoroutine(KnockedOut(player));
    });
    // Sent only to the ritualist when the cooldown has not passed.
    ZRoutedRpc.instance.Register<Vector3>("WorldPortal_Overloaded", (long sender, Vector3 circle) =>
    {
      var player = Player.m_localPlayer;
      if (!player)
      {
        return;
      }

      CrumbleAll(circle);
      GameCamera.instance.AddShake(player.transform.position, 30f, 2f, false);
      Announce(player, "The ley lines are overloaded. The stones reject the gates.");
    });
    ZRoutedRpc.instance.Register("WorldPortal_NameUnknown", (long sender) =>
    {
      if (Player.m_localPlayer)
      {
        Announce(Player.m_localPlayer, "The stones do not know that name.");
      }
    });
    // Broadcast to everyone; only players within 50 m of the placed portal see the message and
    // shake.
    ZRoutedRpc.instance.Register<Vector3, string, float>("WorldPortal_Strain", (long sender, Vector3 pos, string message, float shake) =>
    {
      var player = Player.m_localPlayer;
      if (!player || Vector3.Distance(player.transform.position, pos) > 50f)
      {
        return;
      }

      GameCamera.instance.AddShake(pos, 30f, shake, false);
      Announce(player, message);
    });
  }

  // Center message, then the same text in chat so it stays readable afterwards.
  private static void Announce(Player player, string message)
  {
    player.Message(MessageHud.MessageType.Center, message);
    Chat.instance?.AddString($"<color=#9fd3ff>{message}</color>");
  }

  private static string GlobalString(string key)
  {
    // Empty when there is no zone system or the key is not set.
    return ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(key, out var value) ? value : "";
  }

  private static int GlobalInt(string key, int fallback)
  {
    // Falls back when the key is missing or its value does not parse as an integer.
    return int.TryParse(GlobalString(key), out var value) ? value : fallback;
  }

  // The ley lines are recovering from the last ritual if they haven't had RitualCooldownDays yet.
  private static bool Recovering()
  {
    // Same cooldown test the server runs; false while EnvMan is missing.
    return EnvMan.instance && EnvMan.instance.GetDay() - GlobalInt(LastShiftKey, int.MinValue / 2) < RitualCooldownDays.Value;
  }

  private static Location? CircleAt(Vector3 pos)
  {
    // Only a location whose prefab name matches the circle prefix counts.
    return Location.GetLocation(pos, false) is { } l && l && Matches(Utils.GetPrefabName(l.gameObject), CircleLocations) ? l : null;
  }

  private static List<TeleportWorld> PortalsIn(Location circle)
  {
    List<Piece> pieces = new();
    // Gathers pieces within the circle's exterior radius and keeps the portals whose network view
    // is still valid.
    Piece.GetAllPiecesInRadius(circle.transform.position, circle.m_exteriorRadius, pieces);
    return pieces.Select(p => p.GetComponent<TeleportWorld>()).Where(t => t && t.GetComponent<ZNetView>().IsValid()).ToList();
  }

  [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
  [HarmonyPostfix]
  private static void WarnStrain(Piece piece, Vector3 pos)
  {
    // Only portal pieces matter here.
    if (!RitualEnabled.Value || !piece.GetComponent<TeleportWorld>())
    {
      return;
    }

    if (CircleAt(pos) is not { } circle)
    {
      return;
    }

    // Count of portals found in the circle after this placement.
    var placed = PortalsIn(circle).Count;
    var secret = SecretName(GlobalInt(ShiftKey, 0));
    var runes = secret.Select(c => Runes[c]).ToList();
    // While recovering the stones give no runes; once the ritual count is reached they chant the
    // full name; below it, one strain line plus the rune for this portal's position in the name.
    var message =
      Recovering() && placed < RitualPortals.Value ? "The ley lines are still recovering." :
      Recovering() ? "The stones are silent. The ley lines have not recovered." :
      placed >= RitualPortals.Value ? $"{(RitualPortals.Value == 5 ? "Five" : RitualPortals.Value.ToString())} gates, one name. The stones chant: {string.Join(", ", runes)}." :
      Strain[Mathf.Clamp(placed - 1 + Strain.Length - (RitualPortals.Value - 1), 0, Strain.Length - 1)] + (placed > runes.Count ? "" : $" The stones whisper {runes[placed - 1]}.");
    // Shake grows 0.4 per portal up to the ritual count, e.g. 2.0 at five.
    ZRoutedRpc.instance.InvokeRoutedRPC(0, "WorldPortal_Strain", pos, message, Mathf.Min(placed, RitualPortals.Value) * 0.4f);
  }

  [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.SetText))]
  [HarmonyPostfix]
  private static void CheckRitual(TeleportWorld __instance)
  {
    // Any rename of a portal inside a circle triggers a delayed check.
    if (RitualEnabled.Value && CircleAt(__instance.transform.position))
    {
      Instance.StartCoroutine(CheckRitualSoon(__instance.transform.position));
    }
  }

  // Waits a moment for the names to settle, then checks the circle.
  private static IEnumerator CheckRitualSoon(Vector3 pos)
  {
    // The one-second wait gives renames in the circle time to settle.
    yield return new WaitForSeconds(1f);
    // The 10-second debounce stops several renames from sending the ritual more than once.
    if (CircleAt(pos) is not { } circle || Time.time - ritualSentAt < 10f)
    {
      yield break;
    }

    var portals = PortalsIn(circle);
    var names = portals.Select(p => p.GetText().Trim().ToLowerInvariant()).Distinct().ToList();
    // Every portal in the circle must share one non-empty name; extra portals beyond the count are
    // fine as long as they carry it too.
    if (portals.Count < RitualPortals.Value || names.Count != 1 || names[0].Length == 0)
    {
      yield break;
    }

    ritualSentAt = Time.time;
    // Without a target, the RPC goes to the server, which checks the name and cooldown.
    ZRoutedRpc.instance.InvokeRoutedRPC("WorldPortal_Ritual", circle.transform.position, names[0]);
  }

  // Crumbles every portal inside the circle.
  private static void CrumbleAll(Vector3 circlePos)
  {
    // Looks the circle up again at its position; nothing happens if no circle is there.
    if (CircleAt(circlePos) is { } circle)
    {
      foreach (var p in PortalsIn(circle))
      {
        Crumble(p);
      }
    }
  }

  private static void Crumble(TeleportWorld portal)
  {
    var pos = portal.transform.position + Vector3.up;
    // Refunds half of each build resource, rounded down; a cost of 1 refunds nothing.
    foreach (var r in portal.GetComponent<Piece>().m_resources.Where(r => r.m_resItem && r.m_amount / 2 > 0))
    {
      Instantiate(r.m_resItem.gameObject, pos, Quaternion.identity).GetComponent<ItemDrop>().SetStack(r.m_amount / 2);
    }

    // Removes the piece through its wear-and-tear component.
    portal.GetComponent<WearNTear>().Remove(true);
  }

  // Shakes and blurs the view, drops the player at another stone circle and wakes them up there.
  private static IEnumerator KnockedOut(Player player)
  {
    var fx = CameraEffects.instance;
    // Saves the depth-of-field settings so they can be restored after the blur.
    var (maxDist, minDist, autoFocus, forceDof) = (fx.m_dofMaxDistance, fx.m_dofMinDistance, fx.m_dofAutoFocus, fx.m_forceDof);
    // Blur the picture with a forced depth of field.
    fx.m_forceDof = true;
    fx.m_dofAutoFocus = false;
    // Over 3 seconds the shake grows from 0.5 to about 3.5 while the focus distance slides from
    // the saved max to 0.2 m.
    for (float t = 0; t < 3f; t += Time.deltaTime)
    {
      GameCamera.instance.AddShake(player.transform.position, 10f, .5f + t, false);
      fx.m_dofMaxDistance = fx.m_dofMinDistance = Mathf.Lerp(maxDist, .2f, t / 3f);
      yield return null;
    }

    var here = player.transform.position;
    // Other stone circles at least 100 m away; with none, the player stays put.
    var circles = (Targets ?? []).Where(c => Matches(c.name, CircleLocations) && Flat(c.pos, here) > 100f).ToList();
    var spot = circles.Count > 0 ? circles[UnityEngine.Random.Range(0, circles.Count)].pos : here;
    // Clearing the return data ends any pending runestone or gate return.
    player.m_customData.Remove(ArrivalKey);
    player.m_customData.Remove(ReturnKey);
    // Lands 2 m north of the chosen circle's centre.
    player.TeleportTo(spot + Vector3.forward * 2f, player.transform.rotation, true);
    yield return new WaitForSeconds(1f);
    (fx.m_forceDof, fx.m_dofAutoFocus, fx.m_dofMinDistance, fx.m_dofMaxDistance) = (forceDof, autoFocus, minDist, maxDist);
    // Wait for the teleport to finish.
    while (player && player.IsTeleporting())
    {
      yield return null;
    }

    if (!player)
    {
      yield break;
    }

    // Sets the wake-up flag on the player's ZDO before SetupAwake, so the wake-up plays at the new
    // spot.
    player.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_wakeup, true);
    SetupAwake(player);
    yield return new WaitForSeconds(4f);
    player.Message(MessageHud.MessageType.Center, "The ley lines shift…");
  }

  // Gate locations get a swirl at their centre; stone circles get portals in their gaps.
  [HarmonyPatch(typeof(Location), nameof(Location.Awake))]
  [HarmonyPostfix]
  private static void DecorateLocation(Location __instance)
  {
    // Locations that wake before the template is built get no swirls or portals.
    if (!SwirlTemplate)
    {
      return;
    }

    var name = Utils.GetPrefabName(__instance.gameObject);
    if (Matches(name, GateLocations.Value))
    {
      // The gate swirl is parented to the location, so it goes away with it.
      Instantiate(SwirlTemplate, __instance.transform.position, __instance.transform.rotation, __instance.transform);
    }
    if (Matches(name, CircleLocations))
    {
      PlacePortals(__instance);
    }
  }

  private static void PlacePortals(Location circle)
  {
    var centre = circle.transform.position;
    // Stones are taken as solid colliders taller than 1.5 m.
    var stones = circle.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.bounds.size.y > 1.5f).ToList();
    if (!loggedStones)
    {
      // Logged once for diagnostics.
      loggedStones = true;
      Log.LogInfo("Stone circle colliders (name, height, distance from centre): " + string.Join("; ", stones.Select(c => $"{c.name} {c.bounds.size.y:0.0}m {Vector3.Distance(c.bounds.center, centre):0.0}m")));
    }

    // Horizontal offsets from the centre, ignoring anything within 2 m or beyond the exterior
    // radius.
    var dirs = stones.Select(c => { var d = c.bounds.center - centre; return new Vector2(d.x, d.z); }).Where(d => d.magnitude > 2f && d.magnitude < circle.m_exteriorRadius).ToList();
    var angles = new List<float>();
    foreach (var a in dirs.Select(d => Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg).OrderBy(a => a))
    {
      // Sorted angles within 15° of the last kept one are folded into it, so several colliders on
      // one stone count once.
      if (angles.Count == 0 || a - angles[^1] > 15f)
      {
        angles.Add(a);
      }
    }

    // Same merge across the ±180° wrap, e.g. -178° and 179° are 3° apart, so the last angle is
    // dropped.
    if (angles.Count > 1 && angles[0] + 360 - angles[^1] < 15f)
    {
      angles.RemoveAt(angles.Count - 1);
    }

    // Fewer than three stones cannot form gaps around the circle.
    if (angles.Count < 3)
    {
      Log.LogWarning($"Stone circle at {centre}: found {angles.Count} stones, no portals placed.");
      return;
    }

    // Portals sit in the middle of each gap, at the stones' average distance from the centre.
    var radius = dirs.Average(d => d.magnitude);
    // Each gap runs from one stone to the next, and the last wraps to the first plus 360°, e.g.
    // stones at 0, 90, 180 and 270 give midpoints 45, 135, 225 and 315.
    var gaps = angles.Select((a, i) => (a, b: i + 1 < angles.Count ? angles[i + 1] : angles[0] + 360f)).ToList();
    // The widest gap, left empty only when LeaveEntrance is on.
    var entrance = gaps.OrderByDescending(g => g.b - g.a).First();
    // Takes at most MaxPortals gaps in angle order; that order becomes the slot index matched
    // against the plan.
    var positions = gaps.Where(g => !LeaveEntrance.Value || g != entrance).Take(MaxPortals.Value)
      .Select(g => (g.a + g.b) / 2 * Mathf.Deg2Rad)
      .Select(a => centre + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius)
      .ToList();

    // All portals stand at the highest ground height among their spots, so none sinks into a
    // slope.
    var rim = positions.Max(p => ZoneSystem.instance.GetGroundHeight(p));
    // Slot numbers follow gap order, matching the plan's slot list for this circle.
    var slot = 0;
    foreach (var p in positions)
    {
      var pos = new Vector3(p.x, rim, p.z);
      var toward = centre - pos;
      toward.y = 0;
      // Each portal faces the centre, so its forward direction points into the circle.
      var portal = Instantiate(SwirlTemplate!, pos, Quaternion.LookRotation(toward), circle.transform).AddComponent<CirclePortal>();
      portal.Slot = slot++;
      portal.Circle = centre;
    }
  }

  // One biome's lore line for the hover text. Flavour only.
  private static string Lore(Heightmap.Biome biome)
  {
    // Any biome not listed falls back to the water line.
    return biome switch
    {
      Heightmap.Biome.Meadows => "A calm place of soft grass and gentle wind",
      Heightmap.Biome.BlackForest => "A dark wood where the trees grow close",
      Heightmap.Biome.Swamp => "A drowned land that smells of rot",
      Heightmap.Biome.Mountain => "Cold stone and howling wind, high above the clouds",
      Heightmap.Biome.Plains => "Golden fields beneath a burning sun",
      Heightmap.Biome.Mistlands => "A land swallowed by mist",
      Heightmap.Biome.AshLands => "Fire and ash, where the sky burns red",
      Heightmap.Biome.DeepNorth => "Endless ice, where the cold never sleeps",
      _ => "Restless waters",
    };
  }

  // How far a destination lies, in metres from the stone circle.
  private static string Farness(float meters)
  {
    // Thresholds in metres, e.g. 3000 m reads "far away".
    return meters < 1500 ? "not far from here" :
      meters < 4000 ? "far away" :
      meters < 7000 ? "far, far away" :
      "at the very edge of the world";
  }

  // Warning shown in the hover text for biomes holding a nasty surprise.
  private static string? Dare(Heightmap.Biome biome)
  {
    // Only these two biomes need a deliberate use press; for the others, walking in is enough.
    return biome switch
    {
      Heightmap.Biome.DeepNorth => "Challenge the blizzard",
      Heightmap.Biome.AshLands => "Brave the heat",
      _ => null,
    };
  }

  // Swirl trigger: enters a circle portal, or walks back through a gate.
  private class PortalTrigger : MonoBehaviour
  {
    /// <summary>
    /// Set for swirls inside a circle portal; null marks a gate.
    /// </summary>
    private CirclePortal? portal;
    /// <summary>
    /// Gate effects toggled by Update; also left null for circle portals, which skips that polling.
    /// </summary>
    private EffectFade[]? gateFades;
    /// <summary>
    /// Next time Update polls, throttled to every 2 seconds.
    /// </summary>
    private float nextCheck;

    private void Start()
    {
      // A CirclePortal on a parent means this trigger belongs to a circle swirl.
      portal = GetComponentInParent<CirclePortal>();
      if (!portal)
      {
        // Gate effects sit under the swirl root that holds this trigger.
        gateFades = transform.parent.GetComponentsInChildren<EffectFade>(true);
      }

      // Only the first trigger to start in a session asks for targets.
      if (Targets != null || ZRoutedRpc.instance == null)
      {
        return;
      }

      // The empty list marks the request as sent, so other triggers do not repeat it.
      Targets = [];
      ZRoutedRpc.instance.InvokeRoutedRPC("WorldPortal_RequestTargets");
    }

    private void Update()
    {
      if (gateFades == null || Time.time < nextCheck)
      {
        return;
      }

      nextCheck = Time.time + 2f;
      // A gate glows while its linked circle portal is open, or while the local player arrived
      // here and can go back.
      var active = LinkedCircle(transform.position) != null || Player.m_localPlayer && CanReturn(Player.m_localPlayer, transform.position);
      foreach (var f in gateFades)
      {
        f.SetActive(active);
      }
    }

    private void OnTriggerEnter(Collider other)
    {
      // Only the local player's collider acts, so each client handles just its own player.
      var player = other.GetComponentInParent<Player>();
      if (!player || player != Player.m_localPlayer)
      {
        return;
      }

      // Circle portals hand off to WalkIn, which skips dare destinations.
      if (portal)
      {
        portal.WalkIn(player);
        return;
      }

      var circle = LinkedCircle(transform.position);
      // Arriving here by portal takes priority and uses the stored return point.
      if (CanReturn(player, transform.position))
      {
        TryReturn(player);
      }
      else if (circle != null)
      {
        // Otherwise, when the linked circle is open, the gate sends the player 2 m north of that
        // circle's centre.
        TryReturn(player, circle.Value + Vector3.forward * 2f);
      }
    }
  }

  // The circle-swirl portal.
  private class CirclePortal : MonoBehaviour, Hoverable, Interactable
  {
    /// <summary>
    /// Index into this circle's plan slots, set by PlacePortals.
    /// </summary>
    public int Slot;
    /// <summary>
    /// The circle's centre, used to find its plan entry and to measure distances.
    /// </summary>
    public Vector3 Circle;
    /// <summary>
    /// Cached by Update every 2 seconds; null while the slot is empty or unreachable.
    /// </summary>
    private (string name, Vector3 pos, Heightmap.Biome biome)? dest;
    /// <summary>
    /// Swirl effects shown only while there is a destination.
    /// </summary>
    private EffectFade[]? fades;
    private float nextCheck;

    private void Start()
    {
      // Start runs before the first Update, so fades is set before Update reads it.
      fades = GetComponentsInChildren<EffectFade>(true);
      // Aim tolerance: a box around the swirl for the hover to hit.
      GameObject hover = new("hover") { layer = LayerMask.NameToLayer("piece_nonsolid") };
      hover.transform.SetParent(transform, false);
      var box = hover.AddComponent<BoxCollider>();
      // Centres the hover box on the first effect, or 1.5 m up when there are none.
      box.center = fades.Length > 0 ? fades[0].transform.localPosition : Vector3.up * 1.5f;
      box.size = new Vector3(2.5f, 3f, .5f);
    }

    // New plans arrive any time; check every couple of seconds.
    private void Update()
    {
      if (Time.time < nextCheck)
      {
        return;
      }

      nextCheck = Time.time + 2f;
      // Re-reading the plan picks up ritual rebuilds and newly discovered biomes or map areas.
      dest = Destination(Circle, Slot);
      foreach (var f in fades!)
      {
        f.SetActive(dest != null);
      }
    }

    public string GetHoverName() => "Ancient Portal";

    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
      // Shown while the slot is empty or not yet reachable.
      if (dest == null)
      {
        return "Ancient Portal\nThe stones are silent. Explore further.";
      }

      var dare = Dare(dest.Value.biome);
      // Localize resolves $KEY_Use to the player's bound use key.
      return Localization.instance.Localize(
        "Ancient Portal\n" +
        $"<i>{Lore(dest.Value.biome)}, {Farness(Flat(dest.Value.pos, Circle))}.</i>" +
        (dare == null ? "" : "\n[<color=yellow><b>$KEY_Use</b></color>] " + dare));
    }

    // Destinations with a dare are entered by pressing use.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      // Plain destinations return false here, so pressing use does nothing for them; walking in is
      // their only way through.
      if (hold || dest == null || Dare(dest.Value.biome) == null || user != Player.m_localPlayer)
      {
        return false;
      }

      Enter(Player.m_localPlayer);
      return true;
    }

    // Walking through enters, except where the destination needs a dare.
    public void WalkIn(Player player)
    {
      // Dare destinations ignore walking in and need Interact.
      if (dest != null && Dare(dest.Value.biome) == null)
      {
        Enter(player);
      }
    }

    private void Enter(Player player)
    {
      // Callers reach this only with dest set.
      var d = dest!.Value;
      var toward = Circle - d.pos;
      toward.y = 0;
      // Lands the player a few metres from the destination on the side facing the circle, facing
      // the destination.
      var pos = d.pos + toward.normalized * (Matches(d.name, CircleLocations) ? 2f : 5f);
      if (Teleport(player, pos, Quaternion.LookRotation(-toward)))
      {
        // Records the trip only when the teleport actually starts.
        player.m_customData[ArrivalKey] = Save(d.pos);
        // The portal faces the centre, so the return point is 2 m inside the circle.
        player.m_customData[ReturnKey] = Save(transform.position + transform.forward * 2f);
      }
    }

    /// <summary>
    /// Items cannot be used on the portal.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
  }

  // Runestone return prompt.
  [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.GetHoverText))]
  [HarmonyPostfix]
  private static void ShowReturn(RuneStone __instance, ref string __result)
  {
    // Adds the prompt only while the local player's arrival point lies within 25 m of this
    // runestone.
    if (Player.m_localPlayer && CanReturn(Player.m_localPlayer, __instance.transform.position))
    {
      // Shows the configured key's name next to the prompt.
      __result += $"\n[<color=yellow><b>{ReturnHotkey.Value}</b></color>] Return to the stone circle";
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.Update))]
  [HarmonyPostfix]
  private static void ReturnOnKey(Player __instance)
  {
    // Only the local player, only while the game takes player input, and only on the frame the key
    // goes down.
    if (__instance != Player.m_localPlayer || !TakeInput(__instance) || !ZInput.GetKeyDown(ReturnHotkey.Value, false))
    {
      return;
    }

    // The player must be hovering over a runestone that is near the stored arrival.
    var hover = __instance.GetHoverObject()?.GetComponentInParent<RuneStone>();
    if (hover && CanReturn(__instance, hover.transform.position))
    {
      TryReturn(__instance);
    }
  }
}
