/*
 * Plain data classes hold the game's players, cargo, walls, doors, closets, hazards, sparks,
 * monster and navigation points as public fields. Player, Cargo and Monster offer Copy, which
 * yields an independent snapshot of one object's state.
 */
using System;

namespace Ixvolin {
public class Player {
  public string Id, Name; public int Color, Floor, Delivered, Damage, Dashes, Rescues, Falls; public float X,Y,VX,VY,Angle,Dash,DashCooldown,Stun,Grace,StairCooldown,RescueProgress,NoiseClock,DoorProgress,GlueCooldown;
  /// <summary>
  /// Held, HideId and OpeningDoor start at -1, while Connected and Flashlight start true;
  /// LightAngle starts at minus half pi radians.
  /// </summary>
  public int Held=-1; public float LightAngle=(float)(-Math.PI/2); public bool Hidden,Prisoner,Carried,Connected=true,Flashlight=true,StairLatch;
  public int HideId=-1, OpeningDoor=-1; public string RescueId=""; public float ReturnX, ReturnY; public int ReturnFloor;
  public int Buttons;
  public int GrabCount, BoostCount, GlueCount, FastCount, FlashCount;
  public int LastGrab, LastBoost, LastGlue, LastFast, LastFlash;
  public double Seen;
  /// <summary>
  /// MemberwiseClone copies field by field; every Player field is a value type or a string, so the
  /// copy shares no mutable data with the source.
  /// </summary>
  public Player Copy() { return (Player)MemberwiseClone(); } }
public class Cargo {
  public int Id,Kind,Need,Value,Floor; public float X,Y,W,H,Angle,VX,VY,Health=100,HitCooldown,Glue; public bool Delivered,Broken;
  public Cargo Copy() { return (Cargo)MemberwiseClone(); } }
/// <summary>
/// Floor defaults to 0 when the five-argument constructor is called with four values.
/// </summary>
public class Wall { public float X,Y,W,H; public int Floor; public Wall(){} public Wall(float x,float y,float w,float h,int f=0){X=x;Y=y;W=w;H=h;Floor=f;} }
public class Door { public int Id,Floor; public float X,Y,W,H,Progress; public bool Open,Fast; public string Operator=""; }
public class Closet { public int Id,Floor,Facing=1; public float X,Y; }
public class Hazard { public float X,Y,R; public int Kind; }
public class Spark { public float X,Y,Life; public int Floor,Color; public string Text; }
/// <summary>
/// A new monster starts on floor 1 in the "patrol" state, with its speed taken from
/// World.PatrolSpeed.
/// </summary>
public class Monster { public float X=860, Y=200, Angle=2.7f, Speed=World.PatrolSpeed, Rage; public int Floor=1, TargetFloor=1; public string State="patrol", TargetId="", VictimId=""; public float SearchTime,TargetX,TargetY,PathClock,StairCooldown; public int PatrolIndex; public Monster Copy() { return (Monster)MemberwiseClone(); } }
public class NavPoint { public float X,Y; public NavPoint(float x,float y){X=x;Y=y;} }
}
