/*
 * Runs lobby sessions against the live broker named by KK_BROKER. A RoomSession only advances when
 * Tick is called, so every wait goes through Until, which ticks and sleeps until a condition
 * holds. The tests cover creating, joining and playing a lobby from the form and a second session,
 * rejected and late joins, and the host closing the lobby. They also check that Wire packets fail
 * to decode when altered or sealed for another code, and that the room topic is not a plain
 * SHA-256 of the code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Ixvolin.Tests {
// Needs the broker that KK_BROKER names: stubs/broker, as the README's test command starts it.
public class OnlineTests{
 // Each Wire keeps two pool threads in its loops, and Mono adds pool threads slowly: give the sessions of a test room up front.
 static OnlineTests(){ThreadPool.SetMinThreads(16,16);}
 /// <summary>
 /// Each loop ticks every listed session by 0.05 s and then sleeps 50 ms, failing after 25 seconds
 /// of wall time. Any session whose state the condition reads must be listed, or it never advances.
 /// </summary>
 static void Until(Func<bool> done,params RoomSession[] all){var w=Stopwatch.StartNew();while(!done()){Assert.True(w.Elapsed.TotalSeconds<25,"no answer in time");foreach(var s in all)s.Tick(.05f);Thread.Sleep(50);}}
 /// <summary>
 /// Looks up who's player inside view's copy of the world by Id. Throws if that player is not in
 /// it.
 /// </summary>
 static Player Of(RoomSession view,RoomSession who){return view.World.Players.First(p=>p.Id==who.Id);}
 [Fact]
 public void CreatedLobbyIsJoinedAndPlayedOnline(){using(var f=new TestForm()){
  f.Press("Create Lobby  +");var host=f.Session;Until(()=>host.Joined,host);
  // A lobby code is exactly five uppercase letters, and once joined the copy button is enabled.
  Assert.Matches("^[A-Z]{5}$",host.Code);Assert.Contains(f.Hits(),h=>h.Label=="Kód másolása"&&h.Enabled);
  var guest=new RoomSession("Vendég",false,host.Code);Until(()=>guest.Joined&&host.World.Players.Count==2,host,guest);
  // The guest's world lists the form-created host first and itself second.
  Assert.Equal(new[]{"Kontár","Vendég"},guest.World.Players.Select(p=>p.Name));
  f.Press("Műszak indítása  →");Until(()=>guest.World.Phase=="playing",host,guest);
  // With two players, each item of kind 1 or 2 needs two carriers.
  Assert.All(host.World.Items.Where(c=>c.Kind==1||c.Kind==2),c=>Assert.Equal(2,c.Need));
  // Bit 8 moves right, as in SoloTests. PushInput sends it, and the wait needs both the host's and
  // the guest's copy to show the guest more than 40 units further right.
  float x=Of(host,guest).X;guest.Buttons=8;guest.PushInput();Until(()=>Of(host,guest).X>x+40&&Of(guest,guest).X>x+40,host,guest);
  // Forcing deliveries to the target on the host ends the round, and the guest must see the
  // results phase.
  host.World.TotalDelivered=host.World.Target;Until(()=>guest.World.Phase=="results",host,guest);
  f.Press("Új meccs ugyanebben a lobbyban →");Until(()=>guest.World.Phase=="playing"&&guest.World.Round==2,host,guest);
  guest.Dispose();host.Dispose();}}
 [Fact]
 public void JoinNeedsFiveLettersAndAnOpenLobby(){using(var f=new TestForm()){
  f.Press("Join Lobby  →");var code=f.Controls.OfType<TextBox>().Single(b=>b.MaxLength==5);
  // A four-letter code creates no session.
  code.Text="ABCD";f.Press("Join Lobby  →");Assert.Null(f.Session);
  // Maps each hex digit to a letter by its char code mod 26. For example '0' (48) gives 22, 'W',
  // and 'a' (97) gives 19, 'T'. The result is five letters that almost surely name no open lobby.
  code.Text=new string(Guid.NewGuid().ToString("N").Take(5).Select(c=>(char)('A'+c%26)).ToArray());f.Press("Join Lobby  →");
  // Once the session is searching, nine one-second ticks advance its clock far enough for the
  // not-found error the test expects.
  var s=f.Session;Until(()=>s.Status=="Lobby keresése…",s);for(int i=0;i<9;i++)s.Tick(1);
  Assert.False(s.Joined);Assert.Equal("Nem található ez a lobby. Ellenőrizd az 5 betűs kódot.",s.Error);s.Dispose();}}
 [Fact]
 public void LobbyRefusesLateJoinersAndClosesWithItsHost(){
  var host=new RoomSession("Gazda",true,"");Until(()=>host.Joined,host);
  var early=new RoomSession("Korai",false,host.Code);Until(()=>early.Joined&&host.World.Players.Count==2,host,early);
  // Disposing a guest removes it from the host's player list.
  early.Dispose();Until(()=>host.World.Players.Count==1,host);
  var guest=new RoomSession("Vendég",false,host.Code);Until(()=>guest.Joined,host,guest);Assert.True(host.Start());
  // A session that tries to join after Start gets an error and stays unjoined.
  var late=new RoomSession("Késő",false,host.Code);Until(()=>late.Error!="",host,guest,late);
  Assert.Equal("A kör már elindult. A következő kör előtt tudsz csatlakozni.",late.Error);Assert.False(late.Joined);
  // Disposing the host marks the remaining guest Closed, with the host-closed message.
  host.Dispose();Until(()=>guest.Closed,guest);Assert.Equal("A házigazda bezárta a lobbyt.",guest.Error);late.Dispose();}
 [Fact]
 public void DecodeRefusesTamperedAndForeignPackets(){
  var wire=new Wire("ABCDE");var data=wire.Encode(new Packet{Type="input",Buttons=9});Assert.Equal(9,wire.Decode(data).Buttons);
  // Flipping one bit of byte 20 makes Decode return null. A Wire built for a different code also
  // rejects the untouched packet, so packets are bound to their room code.
  var bad=(byte[])data.Clone();bad[20]^=1;Assert.Null(wire.Decode(bad));Assert.Null(new Wire("ABCDF").Decode(data));}
 [Fact]
 public void RoomTopicIsNotAFastHashOfTheCode(){
  var topic=(string)typeof(Wire).GetField("topic",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(new Wire("ABCDE"));
  // The topic must not contain the first 32 uppercase hex digits, 16 bytes, of SHA-256 over "kk:"
  // plus the code.
  using(var s=SHA256.Create())Assert.DoesNotContain(BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes("kk:ABCDE"))).Replace("-","").Substring(0,32),topic);}
}
}
