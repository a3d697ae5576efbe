/*
 * Tests the game rules through a solo RoomSession, or a bare World for crews of several players,
 * in fixed 0.05 s steps. Positions are set directly with Put, and inputs are set on the session's
 * fields before ticking. The counter fields (Grip, Fast, Glue, Flash, Boost) each count as one
 * press per increment, while Buttons is a held bit mask. The tests cover the round layout, moving
 * and the flashlight, delivery value, doors and their noise roll, wall knocks and breakage,
 * hiding, closet capacity, stairs and falls, heavy pieces, the monster's states, capture and the
 * cell, raids, rescues and the results screen.
 */
using System;
using System.Linq;
using Xunit;

namespace Ixvolin.Tests {
// Single player as GameForm drives it: a solo RoomSession whose inputs are set the way the key and mouse handlers set them, then Tick.
public class SoloTests{
 /// <summary>
 /// The fourth argument makes the session solo. Start must succeed, so the round is already
 /// playing.
 /// </summary>
 static RoomSession Solo(){var s=new RoomSession("Teszt",true,"",true);Assert.True(s.Start());return s;}
 static Player Me(RoomSession s){return s.World.Players[0];}
 /// <summary>
 /// Rounds seconds to whole 0.05 s ticks. For example 0.8 s gives 16 ticks, 2.4 s gives 48 and 0.15
 /// s gives 3.
 /// </summary>
 static void Run(RoomSession s,float seconds){for(int i=0;i<Math.Round(seconds/.05f);i++)s.Tick(.05f);}
 static void Run(World w,float seconds){for(int i=0;i<Math.Round(seconds/.05f);i++)w.Step(.05f);}
 /// <summary>
 /// Fails after 200 ticks, which is ten seconds of game time.
 /// </summary>
 static void Until(RoomSession s,Func<bool> done){for(int i=0;!done();i++){Assert.True(i<200,"never happened");s.Tick(.05f);}}
 /// <summary>
 /// Sets floor and position directly, with no walking or collision.
 /// </summary>
 static Player Put(Player p,int floor,float x,float y){p.Floor=floor;p.X=x;p.Y=y;return p;}
 static Cargo Item(World w,int id){return w.Items.First(c=>c.Id==id);}
 /// <summary>
 /// Builds a session-less world with players "p0", "p1" and so on, already started.
 /// </summary>
 static World Crew(int players){var w=new World();for(int i=0;i<players;i++)w.AddPlayer("p"+i,"Mozgató "+i);Assert.True(w.Start());return w;}

 [Fact]
 public void SoloRoundIsOneHouseOnFourFloors(){var w=Solo().World;
  Assert.Equal("playing",w.Phase);Assert.Equal(1,w.Round);Assert.Equal(24,w.Items.Count);Assert.Equal(21,w.Target);
  // Floor -1 has walls but no items; captured movers are taken there.
  Assert.Equal(new[]{-1,0,1,2},w.Walls.Select(a=>a.Floor).Distinct().OrderBy(f=>f));Assert.Equal(new[]{0,1,2},w.Items.Select(c=>c.Floor).Distinct().OrderBy(f=>f));}
 [Fact]
 public void MovesAndAimsTheFlashlight(){var s=Solo();var p=Me(s);float x=p.X,y=p.Y;
  // Bit 8 moves right and bit 1 moves up, toward smaller Y. Ten ticks right cover more than 50
  // units.
  s.Buttons=8;Run(s,.5f);Assert.True(p.X>x+50);s.Buttons=1;Run(s,.3f);Assert.True(p.Y<y-20);
  // The light begins on, so the first Flash press turns it off and the second turns it back on.
  // The angle set by SetAim holds to three decimals.
  s.SetAim(1.2f);s.Flash++;Run(s,.05f);Assert.Equal(1.2f,p.LightAngle,3);Assert.False(p.Flashlight);s.Flash++;Run(s,.05f);Assert.True(p.Flashlight);}
 [Fact]
 public void FurnitureLeftInTheTruckIsDeliveredForItsValueTimesHealth(){var s=Solo();var w=s.World;var p=Put(Me(s),0,1125,470);var fridge=Item(w,4);fridge.X=1160;fridge.Y=470;fridge.Health=60;
  // Carrying the piece around inside the truck does not deliver it.
  s.Grip++;Run(s,.05f);Assert.Equal(4,p.Held);s.Buttons=8;Run(s,.8f);Assert.False(fridge.Delivered);
  // Only releasing it there does. Item 4 is worth 350 at full health, so at health 60 it pays
  // 350*60/100 = 210.
  s.Buttons=0;s.Grip++;Run(s,.05f);Assert.True(fridge.Delivered);Assert.Equal(350*60/100,w.Money);Assert.Equal(1,w.TotalDelivered);Assert.Equal(1,p.Delivered);}
 [Fact]
 public void DoorsOpenSlowWithEAndFastWithRAndCloseWithEither(){var s=Solo();var d=s.World.NearDoor(Me(s));Assert.False(d.Open);
  // A Grip press opens the door after somewhere between 2.4 and 2.55 s. A Fast press opens it
  // after between 0.2 and 0.3 s. Either press closes it within one tick.
  s.Grip++;Run(s,2.4f);Assert.False(d.Open);Run(s,.15f);Assert.True(d.Open);s.Grip++;Run(s,.05f);Assert.False(d.Open);
  s.Fast++;Run(s,.2f);Assert.False(d.Open);Run(s,.1f);Assert.True(d.Open);s.Fast++;Run(s,.05f);Assert.False(d.Open);}
 [Fact]
 public void DoorNoiseFollowsItsRoll(){var w=Solo().World;var d=w.Doors[2];
  // The roll threshold lies between 0.04 and 0.06 for a slow open and between 0.49 and 0.51 for a
  // fast one. Each true result raised the noise serial, two in all, and the noise sends the beast
  // to investigate.
  Assert.True(w.CompleteDoor(d,false,.04));Assert.False(w.CompleteDoor(d,false,.06));Assert.True(w.CompleteDoor(d,true,.49));Assert.False(w.CompleteDoor(d,true,.51));
  Assert.Equal(2,w.NoiseSerial);Assert.Equal("investigate",w.Beast.State);}
 [Fact]
 public void CarriedFurnitureKnocksOnWallsAndAVaseBreaks(){var s=Solo();var w=s.World;var p=Put(Me(s),0,287,250);var box=Item(w,0);
  s.Grip++;Run(s,.05f);Assert.Equal(0,p.Held);s.Buttons=1;Until(s,()=>w.NoiseSerial==1);
  // One wall knock costs the box 4 health and shows a spark but leaves the beast's rage at 0.
  Assert.Equal(96,box.Health);Assert.Equal("KOPP!",w.Sparks.Last().Text);Assert.Equal(0,w.Beast.Rage);
  s.Buttons=0;s.Grip++;Run(s,.05f);Put(p,0,903,245);var vase=Item(w,2);s.Grip++;Run(s,.05f);Assert.Equal(2,p.Held);
  // A vase that hits the wall breaks to health 0 and leaves the carrier's hands, with Held back at
  // -1.
  s.Buttons=1;Until(s,()=>vase.Broken);Assert.Equal(-1,p.Held);Assert.Equal(0,vase.Health);Assert.Equal("CSÖRÖMP!",w.Sparks.Last().Text);
  // The breakage sets the beast to rage speed on the next tick.
  Run(s,.05f);Assert.Equal(World.RageSpeed,w.Beast.Speed);}
 [Fact]
 public void HidesUnderACouchAndInAWardrobe(){var s=Solo();var p=Put(Me(s),0,260,630);
  // Hiding under the couch keeps the player's X in place.
  s.Glue++;Run(s,.05f);Assert.True(p.Hidden);Assert.Equal(3,p.HideId);Assert.Equal(260,p.X);s.Glue++;Run(s,.05f);Assert.False(p.Hidden);
  // The wardrobe moves the player to floor 102 while hidden.
  Put(p,0,165,195);s.Grip++;Run(s,.05f);Assert.Equal(102,p.Floor);Assert.True(p.Hidden);
  // Leaving restores floor 0 and Y 195, even after moving right past X 660 while inside.
  s.Buttons=8;Run(s,.5f);Assert.True(p.X>660);s.Buttons=0;s.Grip++;Run(s,.05f);Assert.Equal(0,p.Floor);Assert.False(p.Hidden);Assert.Equal(195,p.Y,0);}
 [Fact]
 public void AWardrobeHoldsTwo(){var w=Crew(3);var wardrobe=w.Closets.First(c=>c.Id==2);
  Assert.All(w.Players.Take(2),p=>Assert.True(w.EnterCloset(Put(p,0,165,195),wardrobe)));
  // A refused third mover gets a full spark and stays on floor 0.
  Assert.False(w.EnterCloset(Put(w.Players[2],0,165,195),wardrobe));Assert.Equal("Tele! 2 / 2",w.Sparks.Last().Text);Assert.Equal(0,w.Players[2].Floor);}
 [Fact]
 public void StairsCarryThePieceAlongAndADashFalls(){var s=Solo();var w=s.World;var p=Put(Me(s),0,820,389);var box=Item(w,0);box.X=850;box.Y=389;
  // Walking onto the stairs with a held box takes both to floor 1 without a fall.
  s.Grip++;Run(s,.05f);s.Buttons=8;Until(s,()=>p.Floor!=0);s.Buttons=0;Assert.Equal(1,p.Floor);Assert.Equal(1,box.Floor);Assert.Equal(0,p.Falls);
  Run(s,1.4f);p.X=915;box.X=942;int noise=w.NoiseSerial;s.Boost++;s.Buttons=8;Until(s,()=>p.Floor!=1);
  // Boosting down the stairs falls: stun above 2, one fall, 4 box health lost and new noise.
  Assert.Equal(0,p.Floor);Assert.Equal(0,box.Floor);Assert.True(p.Stun>2);Assert.Equal(1,p.Falls);Assert.Equal(96,box.Health);Assert.True(w.NoiseSerial>noise);}
 [Fact]
 public void AHeavyPieceWaitsForItsSecondCarrier(){var w=Crew(2);var piano=Item(w,1);piano.X=930;piano.Y=389;var a=Put(w.Players[0],0,967,389);a.Held=1;
  // One carrier alone can't take the heavy piano up; the stair check refuses with a spark.
  w.CheckStairs(a);Assert.Equal(0,a.Floor);Assert.Equal("A társad is jöjjön a lépcsőhöz!",w.Sparks.Last().Text);
  // With the second holder nearby, both movers and the piano change floor together.
  var b=Put(w.Players[1],0,900,389);b.Held=1;a.StairCooldown=0;w.CheckStairs(a);Assert.Equal(1,a.Floor);Assert.Equal(1,b.Floor);Assert.Equal(1,piano.Floor);}
 [Fact]
 public void MonsterPatrolsGoesToNoiseChasesAndCaptures(){var s=Solo();var w=s.World;var m=w.Beast;float x=m.X,y=m.Y;
  Run(s,1);Assert.Equal("patrol",m.State);Assert.NotEqual(x+y,m.X+m.Y);
  w.MakeNoise(590,210,1,false);float far=World.Dist(m.X,m.Y,590,210);Run(s,1);Assert.Equal("investigate",m.State);Assert.True(World.Dist(m.X,m.Y,590,210)<far);
  // The beast faces +X on the same floor toward a player 110 units ahead with no grace, so it
  // turns to chase that player.
  m.X=270;m.Y=205;m.Angle=0;var p=Put(Me(s),1,380,205);p.Grace=0;Run(s,.05f);Assert.Equal("chase",m.State);Assert.Equal(p.Id,m.TargetId);
  // A lone caught mover ends the round lost.
  Until(s,()=>w.Phase!="playing");Assert.True(p.Carried);Assert.False(w.Won);Assert.Equal("MINDENKIT ELKAPTAK!",w.Announcement);}
 [Fact]
 public void CapturedMoverIsCarriedToTheCellAndTheRoundEndsWhenNoConnectedMoverIsFree(){var w=Crew(2);var a=Put(w.Players[0],1,380,205);var b=w.Players[1];
  Assert.True(w.EnterCloset(Put(b,0,165,195),w.Closets.First(c=>c.Id==2)));w.Beast.X=330;w.Beast.Y=205;w.Capture(a);
  // Allows up to 2400 steps, 120 s, for the beast to carry the captive to the cell.
  for(int i=0;i<2400&&!a.Prisoner;i++)w.Step(.05f);
  // The prisoner ends on floor -1 at X 385. The round goes on because b is still free.
  Assert.True(a.Prisoner);Assert.False(a.Carried);Assert.Equal(-1,a.Floor);Assert.Equal(385,a.X);Assert.Equal("playing",w.Phase);
  // Once b disconnects, no connected mover is free and the round ends lost.
  b.Connected=false;w.Step(.05f);Assert.Equal("results",w.Phase);Assert.False(w.Won);}
 [Fact]
 public void RaidFollowsItsSevenSecondWarning(){var s=Solo();var w=s.World;Put(Me(s),0,165,195);s.Grip++;Run(s,.05f);Assert.True(Me(s).Hidden);
  // One tick after RaidIn runs out, the warning stands near 7 s; 6.9 s later it has run down to 0.
  w.RaidIn=.01f;Run(s,.05f);Assert.Equal(7,w.RaidWarning,1);Run(s,6.9f);Assert.Equal(0,w.RaidRemaining);
  Run(s,.15f);Assert.True(w.RaidRemaining>31);Assert.Equal("raid",w.Beast.State);Assert.Equal(World.RaidSpeed,w.Beast.Speed);
  // The 32 s raid ends back on patrol. The hidden player keeps the round playing.
  Run(s,32);Assert.Equal(0,w.RaidRemaining);Assert.Equal("patrol",w.Beast.State);Assert.Equal("playing",w.Phase);}
 [Fact]
 public void HoldingRAtTheBarsForThreeSecondsFreesAPrisoner(){var w=Crew(2);var a=Put(w.Players[0],-1,385,540);a.Prisoner=true;var b=Put(w.Players[1],-1,470,580);b.Buttons=16;
  // Bit 16 held at the bars makes noise but frees nobody within 2.9 s. By 3.1 s the prisoner is
  // out past X 445 and b is credited with the rescue.
  Run(w,2.9f);Assert.True(a.Prisoner);Assert.True(w.NoiseSerial>0);Run(w,.2f);Assert.False(a.Prisoner);Assert.True(a.X>445);Assert.Equal(1,b.Rescues);}
 [Fact]
 public void WinningShowsResultsAndNewMatchStartsRoundTwo(){using(var f=new TestForm()){
  f.Press("Single Player");var w=f.Session.World;w.TotalDelivered=w.Target;f.Session.Tick(.05f);Assert.Equal("results",w.Phase);Assert.True(w.Won);
  // A new match keeps the same World, moves to round 2 and zeroes deliveries.
  f.Press("Új meccs →");Assert.Equal("playing",w.Phase);Assert.Equal(2,w.Round);Assert.Equal(0,w.TotalDelivered);
  // From the second results screen the main-menu button clears the session.
  w.TotalDelivered=w.Target;f.Session.Tick(.05f);f.Press("← Főmenü");Assert.Null(f.Session);}}
}
}
