using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace WorldPortal.Tests;

public class PlanTests : Host
{
  private static readonly Vector3 South = new(0, 0, -5800);

  private static void BuildPlan(int shift) => typeof(Plugin).GetMethod("BuildPlan", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [shift]);

  [Fact]
  public void EachCircleGetsOneDestinationASlotFromTheServersTargets()
  {
    Start(Small);
    var sent = ZoneSystem.instance.m_locationInstances.Values.Where(l => l.m_location.m_prefabName != "StoneCircle").ToList();
    Assert.Equal(3, Plan.Count);
    Assert.All(Plan, p => Assert.Equal(5, p.slots.Count));
    var picked = Plan.SelectMany(p => p.slots).OfType<(string name, Vector3 pos, Heightmap.Biome biome)>().ToList();
    Assert.All(picked, d => Assert.Contains(sent, t => t.m_location.m_prefabName == d.name && Flat(t.m_position, d.pos) < 0.01f));
    Assert.All(picked, d => Assert.Equal(WorldGenerator.instance.GetBiome(d.pos), d.biome));
    Assert.Equal(picked.Count, picked.Select(d => d.name).Distinct().Count());
    // The farthest circle of each half is in band 3, whose first slot lies at the edge of that half.
    Assert.Equal(Heightmap.Biome.DeepNorth, SlotsOf(North)[0]!.Value.biome);
    Assert.Equal(Heightmap.Biome.AshLands, SlotsOf(South)[0]!.Value.biome);
    Assert.Contains(ManualLogSource.Lines, l => l.Contains("Portal plan: 3 circles"));
  }

  [Fact]
  public void PlanRules()
  {
    Start([.. Small, ("Dolmen_South", new(0, 0, -30))]);
    // The band's weights, with an unknown biome logged and skipped; a target is used once, and
    // where the biome runs out the slot stays empty.
    Set("Bands", "Band0", "Narnia:50,BlackForest:1");
    BuildPlan(0);
    Assert.Contains(ManualLogSource.Lines, l => l.Contains("Band0: unknown biome 'Narnia'"));
    Assert.Equal(["Runestone_Forest", null, null, null, null], SlotsOf(Home).Select(d => d?.name));
    // Same hemisphere first: the meadow dolmen north of the centre line before the nearer one south.
    Set("Bands", "Band0", "Meadows:1");
    BuildPlan(0);
    Assert.Equal(["Dolmen01", "Dolmen_South", null], SlotsOf(Home).Take(3).Select(d => d?.name));
    // Bands from AnchorPercentile: at 0 the home circle is as far out as the nearest, so band 3.
    Set("Bands", "AnchorPercentile", 0f);
    BuildPlan(0);
    Assert.Equal("Runestone_North", SlotsOf(Home)[0]?.name);
    // A shift gives other destinations.
    Set("Bands", "AnchorPercentile", 0.95f);
    Set("Bands", "Band0", "Meadows:1,BlackForest:1");
    BuildPlan(0);
    var unshifted = Snapshot();
    BuildPlan(1);
    Assert.NotEqual(unshifted, Snapshot());
  }

  [Fact]
  public void APortalOpensOnceThePlayerHasSetFootInItsDestinationsBiome()
  {
    Set("Bands", "Band0", "BlackForest:1");
    Start(Small);
    var portal = Portals(Home)[0];
    World.Wait(2.1f);
    Assert.Equal("Ancient Portal\nThe stones are silent. Explore further.", World.LookAt(portal));
    Assert.False(portal.GetComponentInChildren<EffectFade>().m_active);
    World.WalkTo(new(0, 0, 1300));
    World.WalkTo(Home);
    World.Wait(2.1f);
    Assert.Equal("Ancient Portal\n<i>A dark wood where the trees grow close, not far from here.</i>", World.LookAt(portal));
    Assert.True(portal.GetComponentInChildren<EffectFade>().m_active);
  }

  [Fact]
  public void OpeningBranches()
  {
    // OpenByBiome off: the destination must be explored on the map; knowing its biome is not enough.
    Set("General", "OpenByBiome", false);
    Set("Bands", "Band0", "Meadows:1");
    Start(Small);
    World.Wait(2.1f);
    Assert.EndsWith("The stones are silent. Explore further.", World.LookAt(Portals(Home)[0]));
    World.WalkTo(new(300, 0, 500));
    World.Wait(2.1f);
    Assert.Equal("Ancient Portal\n<i>A calm place of soft grass and gentle wind, not far from here.</i>", World.LookAt(Portals(Home)[0]));
    // UndiscoveredLocations are open at once; the deep north and the ashlands carry a dare.
    Set("General", "UndiscoveredLocations", "Runestone,Dolmen_Ash");
    World.Wait(2.1f);
    Assert.Equal("Ancient Portal\n<i>Endless ice, where the cold never sleeps, not far from here.</i>\n[<color=yellow><b>E</b></color>] Challenge the blizzard",
      World.LookAt(Portals(North)[0]));
    Assert.EndsWith("[<color=yellow><b>E</b></color>] Brave the heat", World.LookAt(Portals(South)[0]));
  }
}
