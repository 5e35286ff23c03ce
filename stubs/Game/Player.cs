// Stand-in for the game's player and what the player sees and presses: only what WorldPortal and
// its host call. Not the game. What the player is shown goes to World.Show.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
  public readonly List<ItemDrop.ItemData> m_inventory = [];
}

public class Player : Humanoid
{
  public static Player m_localPlayer = null!;
  public readonly Dictionary<string, string> m_customData = [];
  // What the player looks at.
  public GameObject? m_hovering;
  private readonly HashSet<Heightmap.Biome> knownBiomes = [];
  private Heightmap.Biome currentBiome;
  private bool teleporting;

  public void Message(MessageHud.MessageType type, string msg) => World.Show(type.ToString(), msg);

  // False while the player carries what cannot teleport.
  public bool IsTeleportable(bool checkInventory = true) => m_inventory.All(i => i.m_teleportable);

  // Moves the player there; the teleport lands on the next frame.
  public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
  {
    if (teleporting)
    {
      return false;
    }

    teleporting = true;
    transform.position = pos;
    transform.rotation = rot;
    World.Show("Teleport", $"to {pos}");
    return true;
  }

  public bool IsTeleporting() => teleporting;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool AddKnownBiome(BiomeSector sector) => knownBiomes.Add(sector.Biome);

  public bool TakeInput() => !teleporting;

  public GameObject GetHoverObject() => m_hovering!;

  // Places a copy of the piece's prefab there.
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
  {
    Instantiate(piece.gameObject, pos, rot);
    return true;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Update()
  {
    teleporting = false;
    // The game tells the player of each biome they set foot in.
    var biome = WorldGenerator.instance.GetBiome(transform.position);
    if (biome != currentBiome)
    {
      currentBiome = biome;
      AddKnownBiome(new BiomeSector(biome));
    }

    if (TakeInput() && ZInput.GetKeyDown(ZInput.Use, false))
    {
      GetHoverObject()?.GetComponentInParent<Interactable>()?.Interact(this, false, false);
    }
  }

  // The wake-up, when the ZDO asks for one.
  private void SetupAwake()
  {
    var zdo = GetComponent<ZNetView>().GetZDO();
    if (zdo.GetBool(ZDOVars.s_wakeup))
    {
      zdo.Set(ZDOVars.s_wakeup, false);
      World.Show("Player", "wakes up");
    }
  }
}

public interface Hoverable
{
  string GetHoverText();
  string GetHoverName();
}

public interface Interactable
{
  bool Interact(Humanoid user, bool hold, bool alt);
  bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class RuneStone : MonoBehaviour, Hoverable
{
  public string m_name = "Runestone";

  [MethodImpl(MethodImplOptions.NoInlining)]
  public string GetHoverText() => Localization.instance.Localize($"{m_name}\n[<color=yellow><b>$KEY_Use</b></color>] Read");

  public string GetHoverName() => m_name;
}

public static class ZInput
{
  public const KeyCode Use = KeyCode.E;
  private static readonly Dictionary<KeyCode, int> Pressed = [];

  // The host presses a key; it is down on the next frame.
  public static void Press(KeyCode key) => Pressed[key] = Time.frameCount + 1;

  public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Pressed.TryGetValue(key, out var frame) && frame == Time.frameCount;
}

public class Localization
{
  public static Localization instance { get; } = new();

  public string Localize(string text) => text.Replace("$KEY_Use", ZInput.Use.ToString());
}

public class MessageHud
{
  public enum MessageType
  {
    TopLeft, Center,
  }
}

public class Chat : MonoBehaviour
{
  public static Chat instance = null!;

  private void Awake() => instance = this;

  public void AddString(string text) => World.Show("Chat", text);
}

public class Minimap : MonoBehaviour
{
  public static Minimap instance = null!;
  private readonly HashSet<(int, int)> explored = [];

  private void Awake() => instance = this;

  // Explores about 100 m around the player, in squares of 50 m.
  private void Update()
  {
    if (!Player.m_localPlayer)
    {
      return;
    }

    var p = Player.m_localPlayer.transform.position;
    for (var dx = -2; dx <= 2; dx++)
    {
      for (var dz = -2; dz <= 2; dz++)
      {
        explored.Add((Cell(p.x) + dx, Cell(p.z) + dz));
      }
    }
  }

  public bool IsExplored(Vector3 p) => explored.Contains((Cell(p.x), Cell(p.z)));

  private static int Cell(float v) => (int)System.MathF.Floor(v / 50f);
}

public class GameCamera : MonoBehaviour
{
  public static GameCamera instance = null!;

  private void Awake() => instance = this;

  // Felt by the player within range of the point.
  public void AddShake(Vector3 point, float range, float strength, bool continuous)
  {
    if (Player.m_localPlayer && Vector3.Distance(point, Player.m_localPlayer.transform.position) < range)
    {
      World.Show("Shake", strength.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
    }
  }
}

public class CameraEffects : MonoBehaviour
{
  public static CameraEffects instance = null!;
  public float m_dofMaxDistance = 50f;
  public float m_dofMinDistance = 5f;
  public bool m_dofAutoFocus = true;
  public bool m_forceDof;

  private void Awake() => instance = this;
}
