/*
 * Holds small, mostly independent pieces of multiplayer state and wire handling. Incoming room
 * lighting frames and position samples are filtered by wraparound sequence numbers and arrival
 * time, then read back within short freshness or extrapolation windows. A fixed binary layout
 * carries a twenty-vertex scarf mesh, and callers validate it before using the raw reader. The
 * remaining types cache asset lookups with a retry delay, run an enumerator under a temporarily
 * swapped ambient value, decide settlement screen flow, and serialize per-run shrine bookkeeping
 * in strictly ordered binary form.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer {
/// <summary>
/// Keeps only the newest accepted lighting frame for one room: Accept filters and stores it, and
/// TryGet returns it while it is under two seconds old.
/// </summary>
public sealed class RoomLightingStream{
public readonly int RoomX;
public readonly int RoomY;
/// <summary>
/// A sequence of zero means nothing has been accepted yet, so the first valid frame for this room
/// is taken regardless of its number.
/// </summary>
private uint sequence;private float receivedAt;private byte[] frame;
public RoomLightingStream(int roomX,int roomY){RoomX=roomX;RoomY=roomY;}
public bool Accept(byte[] data,byte revision,float now){
// Besides the wire check, the frame must name this room: the int at byte 12 must equal RoomX and
// the int at byte 16 must equal RoomY. A non-finite or negative clock is refused.
if(float.IsNaN(now)||float.IsInfinity(now)||now<0f||!RoomLightingWire.Valid(data,revision)||BitConverter.ToInt32(data,12)!=RoomX||BitConverter.ToInt32(data,16)!=RoomY)return false;
uint next=BitConverter.ToUInt32(data,8);
// The difference is cast to int so wraparound still counts as newer: with sequence 4294967295 and
// next 2, next-sequence is 3. Equal or older sequences, or a clock earlier than the last receipt,
// are dropped.
if(sequence!=0u&&((int)(next-sequence)<=0||now<receivedAt))return false;
// Cloning means later reuse of the caller's array cannot change the stored frame.
sequence=next;receivedAt=now;frame=(byte[])data.Clone();return true;}
public bool TryGet(float now,out byte[] snapshot){
snapshot=null;
// A frame is stale two seconds after it was accepted. A clock earlier than the receipt time also
// yields nothing.
if(frame==null||float.IsNaN(now)||float.IsInfinity(now)||now<receivedAt||now-receivedAt>=2f)return false;
snapshot=frame;return true;}}
/// <summary>
/// Ring buffer of the last three samples: first indexes the oldest, and (first+count-1)%Capacity
/// indexes the newest.
/// </summary>
public sealed class PositionSampleHistory{
public const int Capacity=3;
private const float MaxExtrapolationSeconds=0.25f;
/// <summary>
/// This is the squared limit, so neighbouring samples up to 8 units apart still count as continuous
/// motion.
/// </summary>
private const float MaxContinuousStepSquared=64f;
private int count;private int first;
private readonly float minSampleInterval;
private readonly float[] x=new float[Capacity];
private readonly float[] y=new float[Capacity];
private readonly float[] time=new float[Capacity];
private readonly uint[] seq=new uint[Capacity];
/// <summary>
/// The floor of one millisecond guarantees that the time bump in Add always moves forward.
/// </summary>
public PositionSampleHistory(float minSampleIntervalSeconds){minSampleInterval=Math.Max(0.001f,minSampleIntervalSeconds);}
public PositionSampleHistory():this(0.05f){}
public int Count{get{return count;}}
/// <summary>
/// The difference is read as signed, so a value up to 2^31-1 ahead counts as newer and an equal
/// value never does.
/// </summary>
public static bool IsSeqNewer(uint candidate,uint reference){return candidate!=reference&&(int)(candidate-reference)>0;}
public void Clear(){count=0;first=0;}
/// <summary>
/// Returns the newest position with zero velocity unless all three held samples show steady motion.
/// Only then does it extrapolate age seconds past the newest sample through TrySample.
/// </summary>
public bool TrySampleFromAge(float age,out float positionX,out float positionY,out float velocityX,out float velocityY){
positionX=positionY=velocityX=velocityY=0f;
if(count==0)return false;
int last=(first+count-1)%Capacity;
positionX=x[last];positionY=y[last];
if(count<Capacity)return true;
// A neighbouring step over 8 units is treated as a teleport and stops extrapolation. So is a NaN
// distance, which fails the comparison.
for(int i=1;i<count;i++){
int prev=(first+i-1)%Capacity,cur=(first+i)%Capacity;
float dx=x[cur]-x[prev],dy=y[cur]-y[prev];
if(!(dx*dx+dy*dy<=MaxContinuousStepSquared))return true;}
int mid=(last-1+Capacity)%Capacity,oldest=(last-2+Capacity)%Capacity;
float dtNew=Math.Max(0.0001f,time[last]-time[mid]);
float dtOld=Math.Max(0.0001f,time[mid]-time[oldest]);
float vxNew=(x[last]-x[mid])/dtNew,vyNew=(y[last]-y[mid])/dtNew;
float vxOld=(x[mid]-x[oldest])/dtOld,vyOld=(y[mid]-y[oldest])/dtOld;
float ax=vxNew-vxOld,ay=vyNew-vyOld;
// Motion counts as steady when the change between the two segment velocities is no larger than the
// slower one. Samples 0.05 s apart at x=0, 0.5, 1.0 give velocities 10 and 10, so it extrapolates.
// At x=0, 0.5, 1.75 they are 10 and 25, and 15 squared (225) exceeds 100, so only the newest point
// is returned.
float minSpeedSq=Math.Min(vxNew*vxNew+vyNew*vyNew,vxOld*vxOld+vyOld*vyOld);
if(ax*ax+ay*ay>minSpeedSq*1.0001f+1e-06f)return true;
if(float.IsNaN(age)||float.IsInfinity(age))age=0f;
age=Math.Max(0f,Math.Min(age,MaxExtrapolationSeconds));
return TrySample(time[last]+age,out positionX,out positionY,out velocityX,out velocityY);}
/// <summary>
/// Returns false only for a sequence older than the newest one. An equal sequence refreshes the
/// newest position in place without touching its time or the count.
/// </summary>
public bool Add(float sampleX,float sampleY,float sampleTime,uint sampleSeq){
if(count>0){
int last=(first+count-1)%Capacity;
if(sampleSeq==seq[last]){x[last]=sampleX;y[last]=sampleY;return true;}
if(!IsSeqNewer(sampleSeq,seq[last]))return false;
// A sample that is newer by sequence but not by time is placed minSampleInterval after the newest,
// so times keep rising and velocity divisors stay positive.
if(sampleTime<=time[last])sampleTime=time[last]+minSampleInterval;}
if(count<Capacity){
int slot=(first+count)%Capacity;
x[slot]=sampleX;y[slot]=sampleY;time[slot]=sampleTime;seq[slot]=sampleSeq;count++;return true;}
// When the buffer is full, the oldest slot is overwritten and first advances past it.
x[first]=sampleX;y[first]=sampleY;time[first]=sampleTime;seq[first]=sampleSeq;
first=(first+1)%Capacity;return true;}
/// <summary>
/// Velocity comes from the newest two samples, averaged with the older pair when three are held and
/// that gap exceeds 0.0001 s. The position then moves along that velocity for now minus the newest
/// time, capped at 0.25 s. A time at or before the newest sample returns that sample unmoved.
/// </summary>
public bool TrySample(float now,out float positionX,out float positionY,out float velocityX,out float velocityY){
positionX=0f;positionY=0f;velocityX=0f;velocityY=0f;
if(count==0)return false;
int last=(first+count-1)%Capacity;
if(count==1){positionX=x[last];positionY=y[last];return true;}
int mid=(last-1+Capacity)%Capacity;
float dt=time[last]-time[mid];
if(dt<=0.0001f)dt=0.0001f;
float vx=(x[last]-x[mid])/dt,vy=(y[last]-y[mid])/dt;
if(count>=3){
int oldest=(last-2+Capacity)%Capacity;
float dtOld=time[mid]-time[oldest];
if(dtOld>0.0001f){vx=0.5f*(vx+(x[mid]-x[oldest])/dtOld);vy=0.5f*(vy+(y[mid]-y[oldest])/dtOld);}}
float ahead=now-time[last];
if(ahead<=0f){positionX=x[last];positionY=y[last];velocityX=vx;velocityY=vy;return true;}
float step=Math.Min(ahead,MaxExtrapolationSeconds);
positionX=x[last]+vx*step;positionY=y[last]+vy*step;velocityX=vx;velocityY=vy;return true;}}
/// <summary>
/// Layout: a 16-byte header holding magic, message id, vertex count, owner slot, revision, item id,
/// flags, layer and sequence, followed by either zero or exactly twenty xyz float vertices.
/// </summary>
public static class ScarfMeshWire{
public const byte Message=219;
public const int HeaderSize=16;
public const int VertexSize=12;
public const int MaxOwnerSlot=3;
public const int VertexCount=20;
public const int AbsentCount=0;
public const int ItemId=436;
public const int MaxLayer=31;
public const byte FlagVisible=1;
public const byte KnownFlags=1;
/// <summary>
/// A full packet is 16 header bytes plus 20 vertices of 12 bytes each: 16+240=256.
/// </summary>
public const int PacketSize=256;
private const uint Magic=0x4D475445u;
public static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
/// <summary>
/// Returns null rather than throwing for any field the validator would reject, so a built packet
/// passes Validate for the same revision. A count of 0 gives a header-only 16-byte packet.
/// </summary>
public static byte[] Build(byte ownerSlot,ushort itemId,byte flags,byte layer,uint seq,float[] vertices,int count,byte revision){
if(ownerSlot>MaxOwnerSlot||itemId!=ItemId||layer>MaxLayer||seq==0u)return null;
if((flags&~KnownFlags)!=0)return null;
if(count!=AbsentCount&&count!=VertexCount)return null;
// Vertices are read as consecutive x,y,z triples, so a full mesh needs at least 60 floats.
if(count==VertexCount&&(vertices==null||vertices.Length<VertexCount*3))return null;
byte[] packet=new byte[HeaderSize+count*VertexSize];
Array.Copy(BitConverter.GetBytes(Magic),0,packet,0,4);
packet[4]=Message;packet[5]=(byte)count;packet[6]=ownerSlot;packet[7]=revision;
// The item id is stored low byte first, matching how the validator reassembles it.
packet[8]=(byte)itemId;packet[9]=(byte)(itemId>>8);packet[10]=flags;packet[11]=layer;
Array.Copy(BitConverter.GetBytes(seq),0,packet,12,4);
if(count==0)return packet;
for(int i=0;i<count;i++){
float vx=vertices[i*3],vy=vertices[i*3+1],vz=vertices[i*3+2];
// One non-finite coordinate discards the whole packet instead of sending part of a mesh.
if(!Finite(vx)||!Finite(vy)||!Finite(vz))return null;
int at=HeaderSize+i*VertexSize;
Array.Copy(BitConverter.GetBytes(vx),0,packet,at,4);
Array.Copy(BitConverter.GetBytes(vy),0,packet,at+4,4);
Array.Copy(BitConverter.GetBytes(vz),0,packet,at+8,4);}
return packet;}
public static bool Validate(byte[] data,byte revision){return ValidateRange(data,0,data==null?0:data.Length,revision);}
/// <summary>
/// Checks a packet at packetOffset inside a larger buffer. Its length must match the header's
/// vertex count exactly: 16 bytes for an empty mesh, 256 for a full one.
/// </summary>
internal static bool ValidateRange(byte[] data,int packetOffset,int packetLength,byte revision){
if(data==null||packetLength<HeaderSize)return false;
if(BitConverter.ToUInt32(data,packetOffset)!=Magic||data[packetOffset+4]!=Message)return false;
if(data[packetOffset+7]!=revision||data[packetOffset+6]>MaxOwnerSlot)return false;
int vertexCount=data[packetOffset+5];
if(vertexCount!=AbsentCount&&vertexCount!=VertexCount)return false;
if(packetLength!=HeaderSize+vertexCount*VertexSize)return false;
if((data[packetOffset+8]|data[packetOffset+9]<<8)!=ItemId)return false;
if((data[packetOffset+10]&~KnownFlags)!=0||data[packetOffset+11]>MaxLayer)return false;
if(BitConverter.ToUInt32(data,packetOffset+12)==0u)return false;
for(int i=0;i<vertexCount*3;i++)
if(!Finite(BitConverter.ToSingle(data,packetOffset+HeaderSize+i*4)))return false;
return true;}
/// <summary>
/// Reads from offset 0 without checks, so it must only follow a successful Validate of the same
/// array. A vertex count of zero yields null vertices.
/// </summary>
public static void ReadValidated(byte[] data,out byte ownerSlot,out ushort itemId,out byte flags,out byte layer,out uint seq,out float[] vertices){
ownerSlot=data[6];itemId=(ushort)(data[8]|data[9]<<8);flags=data[10];layer=data[11];
seq=BitConverter.ToUInt32(data,12);
int vertexCount=data[5];
vertices=vertexCount==0?null:new float[vertexCount*3];
for(int i=0;i<vertexCount*3;i++)vertices[i]=BitConverter.ToSingle(data,HeaderSize+i*4);}
public static bool TryRead(byte[] data,byte revision,out byte ownerSlot,out ushort itemId,out byte flags,out byte layer,out uint seq,out float[] vertices){
ownerSlot=0;itemId=0;flags=0;layer=0;seq=0u;vertices=null;
if(!Validate(data,revision))return false;
ReadValidated(data,out ownerSlot,out itemId,out flags,out layer,out seq,out vertices);return true;}}
/// <summary>
/// Caches lookups per key, including failures: a miss is remembered for two seconds so callers do
/// not repeat the lookup every frame.
/// </summary>
internal sealed class SceneAssetCache<TKey,TAsset> where TAsset:UnityEngine.Object{
private struct Entry{public TAsset Asset;public float RetryAt;}
private readonly Dictionary<TKey,Entry> entries=new Dictionary<TKey,Entry>();
/// <summary>
/// Returns true with the asset on a hit, and true with null while a recorded miss is inside its
/// retry window. False tells the caller to look the asset up again and Record the outcome.
/// </summary>
public bool TryGet(TKey key,float now,out TAsset asset){
Entry entry;
if(entries.TryGetValue(key,out entry)){
// TAsset is constrained to UnityEngine.Object, so this uses Unity's null check and a destroyed
// asset counts as missing. Its RetryAt of 0 then normally allows a reload.
if(entry.Asset!=null){asset=entry.Asset;return true;}
if(now<entry.RetryAt){asset=default(TAsset);return true;}}
asset=default(TAsset);return false;}
public void Record(TKey key,TAsset asset,float now){
// Only misses get a retry time (now plus two seconds); found assets store 0.
entries[key]=new Entry{Asset=asset,RetryAt=asset==null?now+2f:0f};}
public void Clear(){entries.Clear();}}
/// <summary>
/// Wraps an enumerator so each step and the final disposal run with an ambient value swapped to
/// scope through get and set, then put back.
/// </summary>
internal sealed class ScopedNativeIterator<T>:System.Collections.IEnumerator,IDisposable where T:class{
private readonly System.Collections.IEnumerator inner;
private readonly T scope;
private readonly Func<T> get;
private readonly Action<T> set;
private readonly Action<T> after;
public ScopedNativeIterator(System.Collections.IEnumerator inner,T scope,Func<T> get,Action<T> set,Action<T> after=null){
if(inner==null||get==null||set==null)throw new ArgumentNullException();
this.inner=inner;this.scope=scope;this.get=get;this.set=set;this.after=after;}
public object Current{get{return inner.Current;}}
public bool MoveNext(){
// The prior value is saved before the swap and restored in finally, so it comes back even when the
// step throws.
T saved=get();set(scope);
// after runs while scope is still installed, and only if the step did not throw.
try{bool moved=inner.MoveNext();if(after!=null)after(scope);return moved;}
finally{set(saved);}}
public void Reset(){throw new NotSupportedException();}
public void Dispose(){
IDisposable disposable=inner as IDisposable;
if(disposable==null)return;
T saved=get();set(scope);
try{disposable.Dispose();}
finally{set(saved);}}}
/// <summary>
/// Settlement screen decisions that depend only on their arguments.
/// </summary>
internal static class SettlementFlowRules{
/// <summary>
/// The host, and a client without a positive slot, both map to slot 0.
/// </summary>
internal static int ResolveLocalSlot(bool isClient,int mySlot){return !isClient||mySlot<=0?0:mySlot;}
/// <summary>
/// Prefers the slot already shown, then the local slot, then the first listed. -1 means there is
/// nothing to show.
/// </summary>
internal static int ResolveDefaultSummarySlot(IList<int> slots,int currentSlot,int localSlot){
if(slots==null||slots.Count==0)return -1;
if(currentSlot>=0&&slots.Contains(currentSlot))return currentSlot;
if(localSlot>=0&&slots.Contains(localSlot))return localSlot;
return slots[0];}
/// <summary>
/// Cycles through the listed slots with wraparound. A current slot that is not in the list is
/// treated as the first entry.
/// </summary>
internal static int ComputeNextSummarySlot(IList<int> slots,int currentSlot,int direction){
if(slots==null||slots.Count==0)return -1;
if(slots.Count==1)return slots[0];
int index=slots.IndexOf(currentSlot);
if(index<0)index=0;
int step=direction<0?-1:1;
// The double modulo keeps a backward step in range: slots [0,2,3] at index 0 stepping -1 give
// ((0-1)%3+3)%3=2, which is slot 3.
int next=((index+step)%slots.Count+slots.Count)%slots.Count;
return slots[next];}
internal static bool ShouldInterceptResultMainMenu(bool sessionStarted,bool hasManualPeer,bool hosting){return sessionStarted||hasManualPeer||hosting;}
internal static bool ShouldOverrideSuperBossRushQuickRestart(bool sessionStarted,bool coordinatedRestart,bool isClient,bool isSuperBossRush){return sessionStarted&&!coordinatedRestart&&!isClient&&isSuperBossRush;}
internal static bool ShouldShowSuperBossRushQuickRestartButton(bool sessionStarted,bool coordinatedRestart,bool isSuperBossRush){return sessionStarted&&!coordinatedRestart&&isSuperBossRush;}
internal static bool IsCoordinatedFoyerRestart(bool coordinatedRestart,int targetQuickRestartLevel){return coordinatedRestart&&targetQuickRestartLevel==0;}
internal static string ResultMainMenuLabel(bool hosting,bool isClient){
// English is used only when the ETGM_UI_EN app-domain value is set; otherwise the labels are in
// Chinese.
bool english=AppDomain.CurrentDomain.GetData("ETGM_UI_EN")!=null;
if(!hosting||isClient)return english?"Leave Room":"退出房间";
return english?"Disband Room":"解散房间";}
internal static string ResultQuickRestartLabel(bool isClient){
bool english=AppDomain.CurrentDomain.GetData("ETGM_UI_EN")!=null;
if(!isClient)return english?"Return to Foyer":"返回集结前厅";
return english?"Waiting for Host":"等待主机返回集结前厅";}
internal static bool ShouldApplyClientCoopPastDuelSettlement(bool isClient,byte reason){return isClient&&reason==3;}
internal static bool ShouldWaitForClientEndingReplay(bool isClient,bool hasReplayLease,bool sceneRequiresReplay,bool replayAborted){
return isClient&&!replayAborted&&(hasReplayLease||sceneRequiresReplay);}
internal static bool ShouldIncludeSummarySlot(bool connected,bool hasRunStats,bool settlementFinalized,bool hasSettlementStats){
if(connected&&hasRunStats)return true;
return settlementFinalized&&hasSettlementStats;}
internal static bool ShouldRefreshMissingEquipment(bool hasRenderer,bool pageMatches,bool hasStats,bool hasItems,bool hasExistingCells){
return hasRenderer&&pageMatches&&hasStats&&hasItems&&!hasExistingCells;}
internal static bool ShouldForceCustomSettlementSystemCursor(bool settlementVisible,bool settlementPending,bool settlementFinalized,bool hasNativeDeathPage){
return settlementVisible&&(settlementPending||settlementFinalized)&&!hasNativeDeathPage;}}
internal sealed class ShooterContactCue{
private UnityEngine.Vector2 point;private float expiresAt;
/// <summary>
/// The point stays current for 0.12 seconds after Show.
/// </summary>
internal void Show(UnityEngine.Vector2 contact,float now){point=contact;expiresAt=now+0.12f;}
/// <summary>
/// The last point is always written out; only the return value says whether it is still current.
/// </summary>
internal bool TryGetPoint(float now,out UnityEngine.Vector2 contact){contact=point;return now<expiresAt;}
internal void Clear(){expiresAt=0f;}}
/// <summary>
/// Per-run shrine bookkeeping: which of six slots donated, saturating use counts per shrine id, and
/// a capped set of cleansed room hashes.
/// </summary>
public sealed class ShrineMeta {
public const byte DonationMaskAll = 0x3F;
public const int MaxUseEntries = 4096, MaxCleanseRooms = 4096;
public const int MaxUseCount = 255;
public byte beholsterDonationMask;
public readonly SortedDictionary<int,byte> usesByShrine=new SortedDictionary<int,byte>();
public readonly SortedList<int,byte> cleanseRooms=new SortedList<int,byte>();
/// <summary>
/// Slots 1 to 6 map to bits 0 to 5. Returns true only the first time a slot donates; repeats and
/// out-of-range slots change nothing.
/// </summary>
public bool NoteDonation(int slot){
if(slot<1||slot>6)return false;
byte bit=(byte)(1<<(slot-1));
if((beholsterDonationMask&bit)!=0)return false;
beholsterDonationMask|=bit;return true;}
public int DonationCount(){int n=0;for(int i=0;i<6;i++)if((beholsterDonationMask&(1<<i))!=0)n++;return n;}
public bool AllDonationsIn(){return beholsterDonationMask==DonationMaskAll;}
public int UseCountOf(int shrineId){
byte v;return usesByShrine.TryGetValue(shrineId,out v)?v:0;}
/// <summary>
/// Ids at or below zero are ignored and report 0. Counts stop at 255 so they fit the stored byte.
/// </summary>
public int NoteUse(int shrineId){
if(shrineId<=0)return 0;
int next=UseCountOf(shrineId)+1;
if(next>MaxUseCount)next=MaxUseCount;
usesByShrine[shrineId]=(byte)next;return next;}
/// <summary>
/// Hash 0 is rejected, and duplicates and rooms beyond the 4096 cap are dropped silently.
/// </summary>
public void NoteCleanseRoom(int roomHash){
if(roomHash==0)return;
if(cleanseRooms.ContainsKey(roomHash))return;
if(cleanseRooms.Count>=MaxCleanseRooms)return;
cleanseRooms[roomHash]=1;}
/// <summary>
/// Layout: a mask byte; a ushort count followed by an int id and a byte count per shrine; a ushort
/// count followed by an int hash per room. The sorted collections emit keys in ascending order,
/// which Read requires.
/// </summary>
public static void Write(System.IO.BinaryWriter writer, ShrineMeta meta){
if(writer==null)throw new System.IO.InvalidDataException("Missing shrine meta writer.");
if(meta==null)throw new System.IO.InvalidDataException("Missing shrine meta.");
if((meta.beholsterDonationMask&~DonationMaskAll)!=0)throw new System.IO.InvalidDataException("Invalid Beholster donation mask.");
if(meta.usesByShrine.Count>MaxUseEntries)throw new System.IO.InvalidDataException("Too many shrine use counters.");
if(meta.cleanseRooms.Count>MaxCleanseRooms)throw new System.IO.InvalidDataException("Too many cleansed rooms.");
writer.Write(meta.beholsterDonationMask);
writer.Write((ushort)meta.usesByShrine.Count);
foreach(KeyValuePair<int,byte> use in meta.usesByShrine){
if(use.Key<=0)throw new System.IO.InvalidDataException("Invalid shrine id.");
if(use.Value<1||use.Value>MaxUseCount)throw new System.IO.InvalidDataException("Invalid shrine use count.");
writer.Write(use.Key);writer.Write(use.Value);}
writer.Write((ushort)meta.cleanseRooms.Count);
foreach(KeyValuePair<int,byte> room in meta.cleanseRooms){
if(room.Key==0)throw new System.IO.InvalidDataException("Invalid cleansed room hash.");
writer.Write(room.Key);}}
/// <summary>
/// Mirrors Write, throwing InvalidDataException on an unknown mask bit, an over-limit row count, a
/// nonpositive or out-of-order shrine id, or a use count outside 1 to 255.
/// </summary>
public static ShrineMeta Read(System.IO.BinaryReader reader){
if(reader==null)throw new System.IO.InvalidDataException("Missing shrine meta reader.");
ShrineMeta meta=new ShrineMeta();
meta.beholsterDonationMask=reader.ReadByte();
if((meta.beholsterDonationMask&~DonationMaskAll)!=0)throw new System.IO.InvalidDataException("Invalid Beholster donation mask.");
int useRows=reader.ReadUInt16();
if(useRows>MaxUseEntries)throw new System.IO.InvalidDataException("Too many shrine use counters.");
int previous=0;
for(int i=0;i<useRows;i++){
int shrine=reader.ReadInt32();byte count=reader.ReadByte();
// previous starts at 0, so the first id must be positive and each later id strictly larger, which
// rules out duplicates.
if(shrine<=0||shrine<=previous)throw new System.IO.InvalidDataException("Invalid or unordered shrine id.");
if(count<1||count>MaxUseCount)throw new System.IO.InvalidDataException("Invalid shrine use count.");
meta.usesByShrine.Add(shrine,count);previous=shrine;}
int roomRows=reader.ReadUInt16();
if(roomRows>MaxCleanseRooms)throw new System.IO.InvalidDataException("Too many cleansed rooms.");
previous=0;
for(int i=0;i<roomRows;i++){
int room=reader.ReadInt32();
// Hashes must be nonzero and rise strictly, so every stored hash is unique. Negative hashes are allowed.
if(room==0||(i>0&&room<=previous))throw new System.IO.InvalidDataException("Invalid or unordered cleansed room hash.");
meta.cleanseRooms[room]=1;previous=room;}
if(reader.BaseStream.Position>reader.BaseStream.Length)throw new System.IO.InvalidDataException("Truncated shrine meta.");
return meta;}
/// <summary>
/// Log summary: the raw mask plus how many shrine counters and cleansed rooms are held.
/// </summary>
public string Describe(){
System.Text.StringBuilder s=new System.Text.StringBuilder();
s.Append("sh=[don=").Append(beholsterDonationMask).Append(":N").Append(usesByShrine.Count).Append(":rooms=").Append(cleanseRooms.Count).Append(']');
return s.ToString();}}
public sealed class ShrineRule{
public ShrineKind kind;public string name;public int costKind;public int[] benefitKinds;
public bool reusable;public bool hostAuthority;public bool worldObjectBenefit;
public bool hostExecutes;public bool hostOwnedCounter;public bool costIsDiscriminator;
public string evidence;
public ShrineRule(ShrineKind kind,string name,int costKind,int[] benefitKinds,bool reusable,bool hostAuthority,bool worldObjectBenefit,bool hostExecutes,bool hostOwnedCounter,bool costIsDiscriminator,string evidence){
this.kind=kind;this.name=name;this.costKind=costKind;this.benefitKinds=benefitKinds;this.reusable=reusable;this.hostAuthority=hostAuthority;
this.worldObjectBenefit=worldObjectBenefit;this.hostExecutes=hostExecutes;this.hostOwnedCounter=hostOwnedCounter;this.costIsDiscriminator=costIsDiscriminator;this.evidence=evidence;}}
public sealed class ShrineChestResult{
public const ushort Rainbow=1,Glitch=2,Mimic=4,Locked=8,LockBroken=16,Sealed=32,PreventFuse=64;
public byte prefab,lootKind,chestType,identifier,stateFlags;
public ushort flags;
public float x,y,z;}}
