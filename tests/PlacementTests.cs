using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WorldPortal.Tests;

public class PlacementTests : Host
{
  [Fact]
  public void LoadBindsTheSettingsFileAndPatchesTheGame()
  {
    Assert.Equal(KeyCode.H, Plugin.Config.Bind("General", "ReturnKey", KeyCode.G, "").Value);
    Assert.Equal(5, Plugin.Config.Bind("General", "MaxPortals", 0, "").Value);
    (Type, string)[] patched =
    [
      (typeof(ZNetScene), "Awake"), (typeof(Game), "Start"), (typeof(Location), "Awake"), (typeof(Player), "AddKnownBiome"),
      (typeof(Player), "Update"), (typeof(Player), "PlacePiece"), (typeof(RuneStone), "GetHoverText"), (typeof(TeleportWorld), "SetText"),
    ];
    Assert.All(patched, m => Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(m.Item1, m.Item2)).Postfixes, p => p.PatchMethod.DeclaringType == typeof(Plugin)));
    Start(("Dolmen01", new(300, 0, 500)));
    Assert.NotNull(Location.GetLocation(new(300, 0, 500))!.GetComponentInChildren<EffectFade>());
  }

  private static readonly Vector3 At = new(1000, 130, 0);

  // A stone circle woken at At: standing stones 8 m out at these angles, and a low rock.
  private static float[] Circle(params float[] angles)
  {
    var circle = new GameObject("StoneCircle");
    circle.SetActive(false);
    circle.AddComponent<Location>().m_exteriorRadius = 15;
    foreach (var a in angles)
    {
      ZoneSystem.Solid(circle, "stone", a, 8, new Vector3(1, 3, 1));
    }

    ZoneSystem.Solid(circle, "rock", 45, 5, new Vector3(1, 1, 1));
    circle.transform.position = At;
    circle.SetActive(true);
    return circle.GetComponentsInChildren<Hoverable>().Select(h => ((Component)h).transform.position)
      .Select(p => MathF.Round(Mathf.Atan2(p.z - At.z, p.x - At.x) * Mathf.Rad2Deg)).ToArray();
  }

  [Fact]
  public void PortalsStandInTheMiddleOfEachGapFacingTheCentre()
  {
    Start();
    Assert.Equal([-110f, -40f, 30f, 95f, 175f], Circle(0, 60, 130, 220, 280));
    var portals = Portals(At).Select(p => p.transform).ToList();
    var rim = portals.Max(p => ZoneSystem.instance.GetGroundHeight(p.position));
    Assert.All(portals, p =>
    {
      var toward = At - p.position;
      toward.y = 0;
      Assert.Equal(8f, Flat(p.position, At), 0.01f);
      Assert.Equal(rim, p.position.y, 0.01f);
      Assert.Equal(0f, (p.forward - toward.normalized).magnitude, 0.01f);
    });
  }

  [Fact]
  public void GapRules()
  {
    Start();
    Set("General", "LeaveEntrance", true);
    Assert.Equal([-110f, -40f, 30f, 95f], Circle(0, 60, 130, 220, 280));
    Set("General", "LeaveEntrance", false);
    Set("General", "MaxPortals", 3);
    Assert.Equal([-110f, -40f, 30f], Circle(0, 60, 130, 220, 280));
    // Stones within 15° are one, across the ±180° seam too.
    Assert.Equal([-89f, 60f, 151f], Circle(0, 10, 120, 178, -178));
    Assert.Empty(Circle(0, 10, 180));
    Assert.Contains(ManualLogSource.Lines, l => l.Contains("found 2 stones, no portals placed"));
  }

  [Fact]
  public void GatesStandAtTheirLocationsAndLightWhileAnOpenPortalLeadsThere()
  {
    Set("Bands", "Band0", "Meadows:1");
    Start(Small);
    World.Wait(2.1f);
    var gate = Location.GetLocation(new(300, 0, 500))!;
    var trigger = gate.GetComponentsInChildren<Collider>().Single(c => c.isTrigger);
    Assert.Equal(0f, Flat(trigger.transform.position, gate.transform.position), 0.01f);
    Assert.Null(trigger.GetComponent<TeleportWorldTrigger>());
    Assert.True(gate.GetComponentInChildren<EffectFade>().m_active);
    // The south circle's portal to the ashlands stays dark, and so does the gate there.
    Assert.False(Location.GetLocation(new(0, 0, -7000))!.GetComponentInChildren<EffectFade>().m_active);
  }
}
