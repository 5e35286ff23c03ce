// Stand-in for the game's building pieces, portals, items and their network views: only what
// WorldPortal and its host call. Not the game. ZNetScene holds the prefabs.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
  public static ZNetScene instance = null!;
  private readonly Dictionary<string, GameObject> prefabs = [];

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Awake()
  {
    instance = this;
    // Prefabs are not in the scene, so they never wake.
    var holder = new GameObject("Prefabs");
    holder.SetActive(false);
    holder.transform.SetParent(transform);
    var resources = new[] { ("FineWood", 20), ("GreydwarfEye", 10), ("SurtlingCore", 2) }.Select(r =>
    {
      var item = Prefab(holder, r.Item1);
      return new Piece.Requirement { m_resItem = item.AddComponent<ItemDrop>(), m_amount = r.Item2 };
    }).ToArray();
    // The wood portal: a frame, the swirl that shows a found target, and the trigger you walk into.
    var portal = Prefab(holder, "portal_wood");
    ZoneSystem.Solid(portal, "frame", 0f, 0f, new Vector3(3f, 3.5f, 0.4f));
    var swirl = new GameObject("_target_found");
    swirl.transform.SetParent(portal.transform, false);
    swirl.transform.localPosition = Vector3.up * 1.5f;
    var trigger = ZoneSystem.Solid(portal, "TELEPORT", 0f, 0f, new Vector3(2f, 3f, 0.5f));
    trigger.isTrigger = true;
    trigger.gameObject.AddComponent<TeleportWorldTrigger>();
    portal.AddComponent<TeleportWorld>().m_target_found = swirl.AddComponent<EffectFade>();
    portal.AddComponent<Piece>().m_resources = resources;
    portal.AddComponent<WearNTear>();
    portal.AddComponent<ZNetView>();
  }

  /// <summary>
  /// An unknown name throws KeyNotFoundException here, unlike the game, which returns null.
  /// </summary>
  public GameObject GetPrefab(string name) => prefabs[name];

  private GameObject Prefab(GameObject holder, string name)
  {
    var go = new GameObject(name);
    go.transform.SetParent(holder.transform);
    return prefabs[name] = go;
  }
}

public class Piece : MonoBehaviour
{
  private static readonly List<Piece> All = [];
  public Requirement[] m_resources = [];

  public class Requirement
  {
    public ItemDrop m_resItem = null!;
    public int m_amount;
  }

  private void Awake()
  {
    All.RemoveAll(p => !p);
    All.Add(this);
  }

  public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
    pieces.AddRange(All.Where(piece => piece && Vector3.Distance(piece.transform.position, p) < radius));
}

public class ItemDrop : MonoBehaviour
{
  public int m_stack = 1;

  public class ItemData
  {
    public bool m_teleportable = true;
  }

  public void SetStack(int stack) => m_stack = stack;
}

public class WearNTear : MonoBehaviour
{
  // The piece is gone.
  public void Remove(bool blockDrop = false) => Destroy(gameObject);
}

public class TeleportWorld : MonoBehaviour
{
  public EffectFade m_target_found = null!;
  private string text = "";

  /// <summary>
  /// The text is kept on this component alone, unlike the game, which sends it to the portal's ZDO
  /// through its network view.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void SetText(string text) => this.text = text;

  public string GetText() => text;
}

public class TeleportWorldTrigger : MonoBehaviour
{
}

public class EffectFade : MonoBehaviour
{
  // Whether the effect shows.
  public bool m_active;

  public void SetActive(bool active) => m_active = active;
}

public class ZNetView : MonoBehaviour
{
  private ZDO? zdo;

  private void Awake() => zdo = new ZDO();

  public bool IsValid() => this && zdo != null;

  public ZDO GetZDO() => zdo!;
}

public class ZDO
{
  private readonly Dictionary<int, bool> bools = [];

  public void Set(int hash, bool value) => bools[hash] = value;

  public bool GetBool(int hash) => bools.GetValueOrDefault(hash);
}

public static class ZDOVars
{
  /// <summary>
  /// string.GetHashCode can differ from one run to the next in .NET, unlike the stable hash the
  /// game uses for ZDO keys.
  /// </summary>
  public static readonly int s_wakeup = "wakeup".GetHashCode();
}
