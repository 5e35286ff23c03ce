using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WorldPortal.Tests;

public class RitualTests : Host
{
  // The player builds portals inside the home circle.
  private static List<TeleportWorld> Build(int count) =>
    Enumerable.Range(0, count).Select(i => World.Build(Home + new Vector3(Mathf.Cos(i), 0, Mathf.Sin(i)) * 4f)).ToList();

  // The name the stones chant: the first letter of each rune.
  private static string Chanted()
  {
    var chant = World.Shown.Last(l => l.StartsWith("[Center]"));
    return string.Concat(chant[(chant.IndexOf(':') + 2)..^1].Split(", ").Select(r => r[0]));
  }

  [Fact]
  public void EachPortalBuiltInACircleStrainsTheLeyLinesAndWhispersARune()
  {
    Start(Small);
    var (lines, runes) = (new List<string>(), new List<string>());
    for (var i = 1; i <= 5; i++)
    {
      World.Shown.Clear();
      Build(1);
      Assert.Equal($"[Shake] {i * 0.4:0.0}", World.Shown[0]);
      if (i < 5)
      {
        var whisper = World.Shown[1].TrimEnd('.').Split(" The stones whisper ");
        Assert.DoesNotContain(whisper[0], lines);
        lines.Add(whisper[0]);
        runes.Add(whisper[1]);
      }
    }

    Assert.StartsWith($"[Center] Five gates, one name. The stones chant: {string.Join(", ", runes)}, ", World.Shown[1]);
  }

  [Fact]
  public void StrainBranches()
  {
    Start(Small);
    // A portal outside any circle and a piece that is no portal say nothing.
    World.Build(Home + new Vector3(0, 0, 40));
    var wall = new GameObject("wall");
    wall.SetActive(false);
    Player.PlacePiece(wall.AddComponent<Piece>(), Home, Quaternion.identity);
    Assert.Empty(World.Shown);
    // While the ley lines recover they say so.
    ZoneSystem.instance.SetGlobalKey($"worldportal_lastshift {EnvMan.instance.GetDay()}");
    Build(1);
    Assert.Equal("[Center] The ley lines are still recovering.", World.Shown[1]);
  }

  [Fact]
  public void NamingFivePortalsTheSecretNameShiftsTheLeyLines()
  {
    Start(Small);
    World.Wait(10);
    var unshifted = Snapshot();
    var portals = Build(5);
    var name = Chanted();
    portals.ForEach(p => p.SetText(name));
    World.Wait(10);
    Assert.True(ZoneSystem.instance.GetGlobalKey("worldportal_shift", out var shift) && shift == "1");
    Assert.NotEqual(unshifted, Snapshot());
    Assert.All(portals, p => Assert.False(p));
    Assert.Equal(["FineWood 50", "GreydwarfEye 25", "SurtlingCore 5"],
      Object.FindObjectsOfType<ItemDrop>().GroupBy(d => Utils.GetPrefabName(d.gameObject)).Select(g => $"{g.Key} {g.Sum(d => d.m_stack)}"));
    Assert.True(Flat(Player.transform.position, Home) > 100);
    Assert.Contains(Plan, p => Math.Abs(Flat(p.circle, Player.transform.position) - 2f) < 0.01f);
    Assert.Equal("[Center] The ley lines shift…", World.Shown[^1]);
  }

  [Fact]
  public void RitualBranches()
  {
    Start(Small);
    World.Wait(10);
    var portals = Build(5);
    var name = Chanted();
    World.Shown.Clear();
    // Fewer portals than the ritual needs, differing names or an empty name send no ritual.
    Set("Ritual", "Portals", 6);
    portals.ForEach(p => p.SetText(name));
    World.Wait(1.5f);
    Set("Ritual", "Portals", 5);
    portals[0].SetText("other");
    World.Wait(1.5f);
    portals.ForEach(p => p.SetText(" "));
    World.Wait(1.5f);
    Assert.Empty(World.Shown);
    portals.ForEach(p => p.SetText("wrong"));
    World.Wait(1.5f);
    Assert.Equal("[Center] The stones do not know that name.", World.Shown[0]);
    // The right name before CooldownDays have passed overloads the ley lines and restarts the cooldown.
    EnvMan.instance.m_worldTime = 40 * EnvMan.instance.m_dayLengthSec;
    ZoneSystem.instance.SetGlobalKey("worldportal_lastshift 20");
    World.Wait(10);
    World.Shown.Clear();
    portals.ForEach(p => p.SetText(name));
    World.Wait(1.5f);
    Assert.Contains("[Center] The ley lines are overloaded. The stones reject the gates.", World.Shown);
    Assert.All(portals, p => Assert.False(p));
    Assert.True(ZoneSystem.instance.GetGlobalKey("worldportal_lastshift", out var last) && last == "40");
    Assert.False(ZoneSystem.instance.GetGlobalKey("worldportal_shift", out _));
  }
}
