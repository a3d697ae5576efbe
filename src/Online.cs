/*
 * Runs a small multiplayer lobby over a public MQTT broker. Wire holds one TLS connection and
 * speaks the few MQTT 3.1.1 packets it needs by hand. It seals each Packet as gzip-compressed
 * JSON, encrypted with AES and tagged with HMAC-SHA256, under keys and a topic derived from the
 * room code. RoomSession owns a Wire and turns its background messages into a queue that is
 * drained only inside Tick. The host simulates the World and broadcasts it, while guests send join
 * and input packets and adopt each newer host state; a solo session uses no network.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
namespace Ixvolin {
/// <summary>
/// One message shape for every kind of traffic; Type selects the meaning, and State is filled only
/// for "state" broadcasts.
/// </summary>
public class Packet{public string Type;public string From;public string Host;public string Name;public string Token;public string To;public string Error;public int Buttons;public int Grip=0;public int Boost=0;public int Glue=0;public int Fast=0;public int Flash=0;public int Sequence;public World State;public float LightAngle=(float)(-Math.PI/2);}

public sealed class Wire:IDisposable{
/// <summary>
/// Serializes SendRaw between Connect and WriteLoop so one packet's header and body never
/// interleave with another's.
/// </summary>
readonly object gate=new object();
readonly string topic;
readonly byte[] key,mac;
TcpClient client;Stream stream;
readonly ConcurrentQueue<byte[]> outbound=new ConcurrentQueue<byte[]>();
readonly AutoResetEvent wake=new AutoResetEvent(false);
volatile bool stopped;
public volatile bool Connected;
public event Action<Packet> Message;public event Action Lost;
public Wire(string code){
// Every client using the same code derives the same AES key, HMAC key and topic; successive
// GetBytes calls continue one output stream, so the three values differ.
using(var k=new Rfc2898DeriveBytes(code,Encoding.UTF8.GetBytes("IxvolinK2026-09-private-room-v22"),12000)){key=k.GetBytes(32);mac=k.GetBytes(32);
topic="ixvolin-koltoztetok/v22/"+BitConverter.ToString(k.GetBytes(16)).Replace("-","")+"/";}
}
/// <summary>
/// MQTT string: two-byte big-endian length followed by the UTF-8 bytes.
/// </summary>
static byte[] UTF(string s){var b=Encoding.UTF8.GetBytes(s);return new byte[]{(byte)(b.Length>>8),(byte)b.Length}.Concat(b).ToArray();}
void SendRaw(byte type,byte[] body){
lock(gate){
var head=new List<byte>{type};int n=body.Length;
// Remaining-length varint, seven bits per byte with 128 as the continuation bit; for example 300
// is written as 172 then 2.
do{byte x=(byte)(n%128);n/=128;if(n>0)x|=128;head.Add(x);}while(n>0);
stream.Write(head.ToArray(),0,head.Count);stream.Write(body,0,body.Length);stream.Flush();
}
}
int ReadByte(){int b=stream.ReadByte();if(b<0)throw new IOException("Kapcsolat megszakadt.");return b;}
byte[] ReadPacket(out int kind){
kind=ReadByte();int len=0,mul=1,b,tries=0;
// MQTT allows at most four length bytes; oversized lengths are rejected before the buffer is
// allocated.
do{b=ReadByte();len+=(b&127)*mul;mul*=128;if(++tries>4||len>512000)throw new IOException("Túl nagy üzenet.");}while((b&128)!=0);
var data=new byte[len];int got=0;while(got<len){int n=stream.Read(data,got,len-got);if(n==0)throw new IOException("Kapcsolat megszakadt.");got+=n;}
return data;
}
public void Connect(){
ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
client=new TcpClient();client.NoDelay=true;string broker=Environment.GetEnvironmentVariable("KK_BROKER")??"test.mosquitto.org";
var conn=client.ConnectAsync(broker,8886);
if(!conn.Wait(7000))throw new IOException("A közvetítő nem válaszol.");
conn.GetAwaiter().GetResult();client.ReceiveTimeout=10000;client.SendTimeout=5000;
var tls=new SslStream(client.GetStream(),false);stream=tls;
tls.AuthenticateAsClient(broker,null,SslProtocols.Tls12,true);
// CONNECT body: protocol level 4, flags 2 for a clean session, a 20-second keep-alive and a random
// client id.
var body=UTF("MQTT").Concat(new byte[]{4,2,0,20}).Concat(UTF("kk-"+Guid.NewGuid().ToString("N").Substring(0,18))).ToArray();
SendRaw(16,body);int kind;var ack=ReadPacket(out kind);
// CONNACK is type 32, and its second byte is the return code, where 0 means accepted.
if(kind!=32||ack.Length<2||ack[1]!=0)throw new IOException("A közvetítő elutasította a kapcsolatot.");
var subBody=UTF(topic+"+").Concat(new byte[]{0}).ToArray();
// SUBSCRIBE with packet id 1 and the single-level wildcard at QoS 0, so both the state and event
// topics arrive, including this client's own publishes.
SendRaw(0x82,new byte[]{0,1}.Concat(subBody).ToArray());
// SUBACK is type 144; a granted code of 128 means the subscription failed.
ack=ReadPacket(out kind);if(kind!=(9<<4)||ack.Length<3||ack[2]==128)throw new IOException("Nem sikerült megnyitni a szobát.");
// WriteLoop pings every 8 seconds and the broker answers, so this longer timeout only trips when
// the broker goes silent.
client.ReceiveTimeout=30000;Connected=true;
Task.Run(ReadLoop);Task.Run(WriteLoop);
}
public byte[] Encode(Packet packet){
var json=new JavaScriptSerializer().Serialize(packet);byte[] raw;
using(var ms=new MemoryStream()){using(var gz=new GZipStream(ms,CompressionMode.Compress,true)){var b=Encoding.UTF8.GetBytes(json);gz.Write(b,0,b.Length);}raw=ms.ToArray();}
// Output layout is a 16-byte IV, then the CBC ciphertext, then a 32-byte HMAC over IV and
// ciphertext.
using(var aes=Aes.Create()){aes.Key=key;aes.GenerateIV();var text=aes.CreateEncryptor().TransformFinalBlock(raw,0,raw.Length);
var outer=aes.IV.Concat(text).ToArray();using(var h=new HMACSHA256(mac))return outer.Concat(h.ComputeHash(outer)).ToArray();}
}
public Packet Decode(byte[] data){
// 64 bytes is the smallest valid message: IV, one AES block and the tag.
if(data.Length<64||data.Length>300000)return null;
int cut=data.Length-32;
using(var h=new HMACSHA256(mac)){
// All 32 tag bytes are folded together before deciding, so a wrong room key or altered data yields
// null and decryption is never attempted.
var hash=h.ComputeHash(data,0,cut);int diff=0;for(int i=0;i<32;i++)diff|=hash[i]^data[cut+i];if(diff!=0)return null;}
using(var aes=Aes.Create()){aes.Key=key;aes.IV=data.Take(16).ToArray();var raw=aes.CreateDecryptor().TransformFinalBlock(data,16,cut-16);
using(var ms=new MemoryStream(raw))using(var gz=new GZipStream(ms,CompressionMode.Decompress))using(var outp=new MemoryStream()){
// Stops inflating once 500000 bytes would be exceeded and returns null instead.
var buffer=new byte[4096];int n;while((n=gz.Read(buffer,0,buffer.Length))>0){if(outp.Length+n>500000)return null;outp.Write(buffer,0,n);}
var serializer=new JavaScriptSerializer{MaxJsonLength=500000,RecursionLimit=45};
return serializer.Deserialize<Packet>(Encoding.UTF8.GetString(outp.ToArray()));}
}
}
public void Send(Packet packet){
if(!Connected||stopped)return;
// Keeps at most about 25 messages queued by dropping the oldest, so a stalled connection sends
// fresh state rather than a backlog.
while(outbound.Count>24){byte[] dropped;outbound.TryDequeue(out dropped);}
// PUBLISH body at QoS 0: topic string then payload, with no packet id.
outbound.Enqueue(UTF(topic+(packet.Type=="state"?"state":"event")).Concat(Encode(packet)).ToArray());
wake.Set();
}
void WriteLoop(){
try{
var last=DateTime.UtcNow;
while(!stopped){
byte[] p;while(outbound.TryDequeue(out p))SendRaw(3<<4,p);
// PINGREQ well inside the 20-second keep-alive; the wait below also lets Send wake the loop early.
if ((DateTime.UtcNow-last).TotalSeconds>8){SendRaw(12<<4,new byte[0]);last=DateTime.UtcNow;}
wake.WaitOne(60);
}
}catch{Fail();}
}
void ReadLoop(){
try{while(!stopped){int kind;var p=ReadPacket(out kind);
if((kind>>4)==3&&p.Length>=2){
// Skips the topic string and, for QoS above 0, the two-byte packet id; a topic length of 30 puts
// the payload at 32, or 34 with QoS 1.
int topicLen=(p[0]<<8)+p[1];int at=2+topicLen;int qos=(kind>>1)&3;if(qos>0)at+=2;
// Errors from one bad payload are swallowed here; only stream failures reach Fail.
if(at<p.Length)try{var packet=Decode(p.Skip(at).ToArray());if(packet!=null&&Message!=null)Message(packet);}catch{}
}
}}catch{Fail();}
}
/// <summary>
/// Runs its cleanup once; Dispose sets stopped first, so a deliberate shutdown does not raise Lost.
/// </summary>
void Fail(){if(stopped)return;Connected=false;stopped=true;try{client.Close();}catch{}wake.Set();if(Lost!=null)Lost();}
public void Dispose(){stopped=true;Connected=false;wake.Set();try{if(client!=null)client.Close();}catch{}}
}
/// <summary>
/// All members are used from the caller's thread except Connect's task, which only builds the Wire
/// and feeds the inbound queue.
/// </summary>
public class RoomSession:IDisposable{
public string Id=Guid.NewGuid().ToString("N"),HostId="",Name,Code,Error="",Status="Csatlakozás…";public bool IsHost,Joined,Connecting,Closed,SinglePlayer;
public int Buttons=0,Grip=0,Boost=0,Glue=0,Fast=0,Flash=0;
public float LastHeard;public World World=new World();
Wire wire;readonly string token=Guid.NewGuid().ToString("N");
/// <summary>
/// Seconds accumulated by Tick; every timeout and resend interval compares against clock.
/// </summary>
float clock,sent,inputAt,joinAt,retryAt,createAt;
public float LightAngle=(float)(-Math.PI/2);float sentAim=(float)(-Math.PI/2);
public bool Online{get{return SinglePlayer||(wire!=null&&wire.Connected);}}
public int Reconnects;bool creating;
/// <summary>
/// Join token per player id; every later packet from that id must present the same token.
/// </summary>
readonly Dictionary<string,string> tokens=new Dictionary<string,string>();
/// <summary>
/// Highest Sequence accepted per sender, so replayed or reordered packets are dropped.
/// </summary>
readonly Dictionary<string,int> sequences=new Dictionary<string,int>();
readonly ConcurrentQueue<Packet> inbound=new ConcurrentQueue<Packet>();
/// <summary>
/// Five random letters; x%26 maps each byte to A–Z.
/// </summary>
static string GenerateCode(){var b=new byte[5];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return new string(b.Select(x=>"ABCDEFGHIJKLMNOPQRSTUVWXYZ"[x%26]).ToArray());}
public RoomSession(string name,bool host,string code,bool solo=false){
Name=CleanName(name);SinglePlayer=solo;IsHost=host||solo;World.Solo=solo;
if(solo){Code="SOLO";HostId=Id;Joined=true;World.AddPlayer(Id,Name);Status="Egyedüli játék";return;}
Code=host?GenerateCode():code.ToUpperInvariant();creating=host;Connect();
}
public static string CleanName(string s){if(s==null)return "Kontár";s=new string(s.Where(c=>!char.IsControl(c)).Take(16).ToArray()).Trim();return s.Length==0?"Kontár":s;}
void Connect(){
if(Connecting||Closed)return;Connecting=true;Status=Reconnects>0?"Újracsatlakozás…":"Kapcsolódás…";
// Results come back as synthetic "@connected" or "@failed" packets so Handle reacts on the Tick
// thread; a session closed during connecting discards the new wire.
Task.Run(delegate{Wire w=null;try{w=new Wire(Code);w.Message+=delegate(Packet p){if(inbound.Count<100)inbound.Enqueue(p);};w.Connect();if(Closed){w.Dispose();return;}var old=wire;wire=w;if(old!=null)old.Dispose();inbound.Enqueue(new Packet{Type="@connected"});}catch{if(w!=null)w.Dispose();inbound.Enqueue(new Packet{Type="@failed"});}finally{Connecting=false;}});
}
/// <summary>
/// The counter is never reset, so sequences keep rising across reconnects and the host's check
/// still passes.
/// </summary>
void Send(Packet p){p.From=Id;p.Host=HostId;p.Token=token;p.Name=Name;p.Sequence=++sequence;if(wire!=null)wire.Send(p);}
int sequence;
void Broadcast(){Send(new Packet{Type="state",State=World});sent=clock;}
void Handle(Packet p){
if(p.Type=="@failed"){Error="Nem érhető el az online közvetítő. Ellenőrizd az internetet; automatikusan újrapróbáljuk.";retryAt=clock+4;return;}
// A would-be host waits 1.5 seconds after discover; a state reply in that window means the code is
// already taken.
if(p.Type=="@connected"){Error="";Status=creating?"Szabad lobbykód keresése…":"Lobby keresése…";LastHeard=clock;createAt=clock+1.5f;Send(new Packet{Type="discover"});if(!IsHost)Send(new Packet{Type="join"});return;}
if(p.From==Id||string.IsNullOrEmpty(p.From)||p.From.Length>64)return;
if(p.Type=="state"&&p.State!=null){
// Code collision: dropping the wire makes Online false, so Tick reconnects with the new code once
// retryAt passes.
if(creating&&p.Host==p.From){if(wire!=null)wire.Dispose();Code=GenerateCode();retryAt=clock+.2f;return;}
// A guest accepts state only from a sender that declares itself host and, once latched, only from
// that same host.
if(IsHost||(HostId!=""&&HostId!=p.From)||p.Host!=p.From)return;
// Size bounds on the host's world; a state outside them is ignored rather than adopted.
if(p.State.Players==null||p.State.Players.Count>4||p.State.Items==null||p.State.Items.Count>30||
   p.State.Walls==null||p.State.Walls.Count>160||p.State.Doors==null||p.State.Doors.Count>48||
   p.State.Closets==null||p.State.Closets.Count>24||p.State.Beast==null)return;
var mine=p.State.Players.FirstOrDefault(a=>a.Id==Id);
// Absence before joining just means the join is still pending; after joining it means this player
// was removed.
if(mine==null){if(Joined)Error="A házigazda bezárta a helyedet. Lépj vissza, majd csatlakozz újra.";return;}
int oldSeq;sequences.TryGetValue(p.From,out oldSeq);
if(p.Sequence<=oldSeq)return;sequences[p.From]=p.Sequence;HostId=p.From;World=p.State;Joined=true;LastHeard=clock;Status="Kapcsolódva";Error="";
return;
}
if(!IsHost){
if(p.Type=="reject"&&p.To==Id&&(HostId==""||HostId==p.From)){Error=p.Error;Status="Nem sikerült csatlakozni";}
if(p.Type=="closed"&&p.From==HostId){Error="A házigazda bezárta a lobbyt.";Joined=false;Closed=true;}
return;
}
if(creating)return;
if(p.Type=="discover"){Broadcast();return;}
if(p.Type=="join"){
if(string.IsNullOrEmpty(p.Token)||p.Token.Length!=32)return;
var old=World.Players.FirstOrDefault(a=>a.Id==p.From);
// A known id is only refreshed when it repeats its original token; otherwise the join is ignored.
if(old!=null){string oldToken;if(tokens.TryGetValue(p.From,out oldToken)&&oldToken==p.Token){old.Seen=clock;old.Connected=true;Broadcast();}return;}
string refuse=World.Players.Count>=4?"A lobby megtelt (4/4).":World.Phase=="playing"?"A kör már elindult. A következő kör előtt tudsz csatlakozni.":null;
if(refuse!=null){Send(new Packet{Type="reject",To=p.From,Error=refuse});return;}
var pl=World.AddPlayer(p.From,CleanName(p.Name));pl.Seen=clock;tokens[p.From]=p.Token;sequences[p.From]=p.Sequence;Broadcast();return;
}
// Non-join packets need a registered token, a matching host id and the player still present.
string savedToken;if(!tokens.TryGetValue(p.From,out savedToken)||savedToken!=p.Token||p.Host!=HostId)return;
var player=World.Players.FirstOrDefault(a=>a.Id==p.From);if(player==null)return;
int seq;sequences.TryGetValue(p.From,out seq);
if(p.Sequence<=seq)return;sequences[p.From]=p.Sequence;
// Buttons are masked to five bits, and the angle is wrapped into the range −π to π via Atan2.
if(p.Type=="input"){player.Buttons=p.Buttons&31;player.GrabCount=p.Grip;player.BoostCount=p.Boost;player.GlueCount=p.Glue;player.FastCount=p.Fast;player.FlashCount=p.Flash;if(!float.IsNaN(p.LightAngle)&&!float.IsInfinity(p.LightAngle))player.LightAngle=(float)Math.Atan2(Math.Sin(p.LightAngle),Math.Cos(p.LightAngle));player.Seen=clock;player.Connected=true;}
// Outside a round the player is removed outright; during play the slot stays so it can rejoin with
// its token.
if(p.Type=="leave"){player.Connected=false;player.Held=-1;player.Buttons=0;if(World.Phase!="playing")World.Players.Remove(player);Broadcast();}
}
public void Tick(float dt){
if(Closed)return;clock+=dt;
if(SinglePlayer){SetLocalInput();World.Step(dt);return;}
Packet p;int n=0;while(n++<100&&inbound.TryDequeue(out p))Handle(p);
// While offline, a reconnect is attempted at most every 8 seconds, or 4 after a failed attempt.
if(!Online){if(!Connecting&&clock>=retryAt){Reconnects++;retryAt=clock+8;Connect();}Status="Kapcsolat helyreállítása…";return;}
// createAt stays 0 until the first connection, so hosting only begins after a quiet wait.
if(creating&&clock>=createAt&&createAt>0){creating=false;HostId=Id;Joined=true;tokens[Id]=token;World.AddPlayer(Id,Name);Status="Lobby létrehozva";Broadcast();}
if(IsHost&&Joined){
SetLocalInput();
// Silent players lose their buttons after 2.5 seconds; after 7 they are marked disconnected, drop
// what they hold and leave hiding, restoring their return position when Floor is 100 or more.
foreach(var p2 in World.Players.Where(a=>a.Id!=Id)){if(clock-p2.Seen>2.5d)p2.Buttons=0;if(clock-p2.Seen>7d){p2.Connected=false;p2.Held=-1;if(p2.Hidden){if(p2.Floor>=100){p2.Floor=p2.ReturnFloor;p2.X=p2.ReturnX;p2.Y=p2.ReturnY;}p2.Hidden=false;p2.HideId=-1;}}}
if(World.Phase!="playing")World.Players.RemoveAll(a=>a.Id!=Id&&!a.Connected&&clock-a.Seen>20d);
// Broadcasts eight times a second during play and about once a second otherwise.
World.Step(dt);if(clock-sent>(World.Phase=="playing"?.125f:.8f))Broadcast();
}
else{
if(!Joined&&clock-joinAt>1.2f){Send(new Packet{Type="join"});joinAt=clock;}
// Input goes out every 50 ms while the aim has moved more than 0.003 radians since the last send,
// otherwise every 200 ms.
if(Joined&&(clock-inputAt>(Math.Abs(LightAngle-sentAim)>.003f?.050f:.200f)))PushInput();
if(clock-LastHeard>8)Error=Joined?"A házigazda kapcsolata megszakadt. Várunk az újracsatlakozásra…":"Nem található ez a lobby. Ellenőrizd az 5 betűs kódot.";
}
}
public void SetAim(float angle){
if(float.IsNaN(angle)||float.IsInfinity(angle))return;
LightAngle=(float)Math.Atan2(Math.Sin(angle),Math.Cos(angle));
var local=World.Players.FirstOrDefault(a=>a.Id==Id);if(local!=null)local.LightAngle=LightAngle;
}
/// <summary>
/// Requires the local player in World; First throws otherwise.
/// </summary>
void SetLocalInput(){var p=World.Players.First(a=>a.Id==Id);p.Seen=clock;p.Buttons=Buttons;p.GrabCount=Grip;p.BoostCount=Boost;p.GlueCount=Glue;p.FastCount=Fast;p.FlashCount=Flash;p.LightAngle=LightAngle;p.Connected=true;}
public void PushInput(){if(!Joined||IsHost||Closed)return;Send(new Packet{Type="input",Buttons=Buttons,Grip=Grip,Boost=Boost,Glue=Glue,Fast=Fast,Flash=Flash,LightAngle=LightAngle});inputAt=clock;sentAim=LightAngle;}
public bool Start(){if(!IsHost||!Online)return false;var result=World.Start();if(result)Broadcast();return result;}
public void Dispose(){
if(Closed){if(wire!=null)wire.Dispose();return;}
// The old wire is disposed after 120 ms, giving WriteLoop, which wakes at least every 60 ms, time
// to send the goodbye.
Send(new Packet{Type=IsHost?"closed":"leave"});Closed=true;var old=wire;Task.Run(delegate{Thread.Sleep(120);if(old!=null)old.Dispose();});
}
}
}
