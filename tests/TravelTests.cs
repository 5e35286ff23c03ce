using UnityEngine;
using Xunit;

namespace WorldPortal.Tests;

public class TravelTests : Host
{
  private static readonly Vector3 Forest = new(0, 0, 1500);

  // The home circle's first portal leads to the forest runestone, and runestones are open at once.
  private void StartWithTheForestOpen()
  {
    Set("Bands", "Band0", "BlackForest:1");
    Set("General", "UndiscoveredLocations", "Runestone");
    Start(Small);
    World.Wait(2.1f);
  }

  private static void Near(Vector3 expected, Vector3 actual) => Assert.Equal(0f, (expected - actual).magnitude, 0.01f);

  [Fact]
  public void WalkingIntoAnOpenPortalLandsBesideItsDestination()
  {
    StartWithTheForestOpen();
    World.WalkInto(Portals(Home)[0]);
    var circle = Location.GetLocation(Home)!.transform.position;
    var away = Forest - Home;
    Assert.Equal(5f, Flat(Player.transform.position, Forest), 0.01f);
    Assert.Equal(Flat(circle, Forest) - 5f, Flat(Player.transform.position, circle), 0.01f);
    Near(away.normalized, Player.transform.forward);
    Assert.Contains("worldportal_return", Player.m_customData.Keys);
  }

  [Fact]
  public void TravelBranches()
  {
    StartWithTheForestOpen();
    // A dark portal does nothing.
    World.Shown.Clear();
    World.WalkInto(Portals(Home)[1]);
    Assert.Empty(World.Shown);
    // A refused teleport shows $msg_noteleport and changes nothing.
    Player.m_inventory.Add(new ItemDrop.ItemData { m_teleportable = false });
    World.WalkInto(Portals(Home)[0]);
    Assert.Equal(["[Center] $msg_noteleport"], World.Shown);
    Near(Portals(Home)[0].transform.position, Player.transform.position);
    Assert.DoesNotContain("worldportal_return", Player.m_customData.Keys);
    Player.m_inventory.Clear();
    // A dare destination is not entered by walking in, but with the use key.
    var dare = Portals(North)[0];
    World.WalkInto(dare);
    Near(dare.transform.position, Player.transform.position);
    World.LookAt(dare);
    World.Press(KeyCode.E);
    Assert.Equal(5f, Flat(Player.transform.position, new(0, 0, 7000)), 0.01f);
  }

  [Fact]
  public void AtTheArrivalRunestoneTheReturnKeyTakesThePlayerBack()
  {
    StartWithTheForestOpen();
    var portal = Portals(Home)[0].transform;
    World.WalkInto(portal.gameObject);
    World.Wait(0.5f);
    var stone = Location.GetLocation(Forest)!.GetComponentInChildren<RuneStone>().gameObject;
    Assert.Equal(stone.GetComponent<RuneStone>().GetHoverName() + "\n[<color=yellow><b>E</b></color>] Read\n[<color=yellow><b>H</b></color>] Return to the stone circle",
      World.LookAt(stone));
    World.Press(KeyCode.H);
    Near(portal.position + portal.forward * 2f, Player.transform.position);
    Assert.DoesNotContain("worldportal_return", Player.m_customData.Keys);
  }

  [Fact]
  public void ReturnBranches()
  {
    Set("Bands", "Band0", "Meadows:1");
    Set("General", "UndiscoveredLocations", "Dolmen");
    Start(Small);
    World.Wait(2.1f);
    var portal = Portals(Home)[0].transform;
    World.WalkInto(portal.gameObject);
    World.Wait(0.5f);
    // Farther than 25 m from where the player arrived: no prompt, and the key does nothing.
    var arrived = Player.transform.position;
    Assert.DoesNotContain("Return", World.LookAt(Location.GetLocation(Forest)!.GetComponentInChildren<RuneStone>().gameObject));
    World.Press(KeyCode.H);
    Near(arrived, Player.transform.position);
    // The gate takes the player back the same way.
    var gate = Location.GetLocation(new(300, 0, 500))!.GetComponentInChildren<EffectFade>().transform.parent.gameObject;
    World.WalkInto(gate);
    Near(portal.position + portal.forward * 2f, Player.transform.position);
    World.Wait(0.5f);
    // With no way back, the gate sends the player 2 m from its linked circle's centre.
    World.WalkInto(gate);
    Near(Location.GetLocation(Home)!.transform.position + Vector3.forward * 2f, Player.transform.position);
  }
}
