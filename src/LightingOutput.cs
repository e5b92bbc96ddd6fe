/*
 * Lets one paired controller turn its checked universe frames into ArtDmx packets sent over UDP. A
 * one-time pairing code yields a session token, and every later call is matched against that
 * token, epoch, origin, show and core session under one lock. Arm fixes the receiver, Frames sends
 * and remembers the last batch, and Stop sends zeros to those universes. Time comes from the
 * injected clock, so Tick or any call can let the session or frame lease lapse.
 */
using System.Net; using System.Security.Cryptography; using System.Text; namespace ZendaVia.Light.Output;
sealed class LightingOutput:IDisposable{
public const string Version="0.5.0-review.1";public const string Build="light-output-packaging-20261022.1";public const string LocalOrigin="http://127.0.0.1:9476";public const string StandaloneOrigin="https://show-controller.example";
/// <summary>
/// All mutable state here is read and written only inside lock(gate), and deadlines are in now()
/// units, the same units as the 2000 frame lease.
/// </summary>
readonly object gate=new();readonly string epoch=Guid.NewGuid().ToString("N");readonly Action<byte[],IPAddress> send;readonly Func<double> now;readonly Func<IReadOnlyList<string>> addresses;string destination="127.0.0.1";string? code;double codeExpires;int pairAttempts;LightingSession? session;double sessionExpires;bool armed,disposed,blackout;double lastFrameAt;long revision,sent,rejected;byte sequence;string[] armAddresses=Array.Empty<string>();string reason="Disarmed";
UniverseFrame[] lastFrames=Array.Empty<UniverseFrame>();
public LightingOutput(Action<byte[],IPAddress> send,Func<double> now,Func<IReadOnlyList<string>> addresses){this.send=send;this.now=now;this.addresses=addresses;}
public static bool AllowedOrigin(string origin)=>origin is StandaloneOrigin or LocalOrigin or "http://127.0.0.1:3240";
/// <summary>
/// The current code is reused until it lapses. A new code has eight digits because the upper bound
/// is exclusive, lasts 120000 units and resets the attempt counter.
/// </summary>
public string LocalPairingCode(){lock(gate){Check();if(code is null||now()>=codeExpires){code=RandomNumberGenerator.GetInt32(10000000,100000000).ToString();codeExpires=now()+120000;pairAttempts=0;}return code;}}
/// <summary>
/// The attempt counter rises before the comparison, so a sixth try fails even with the right code.
/// Clearing code makes each code single-use, and a new session starts at revision 0 with no
/// remembered frames.
/// </summary>
public LightingSession Pair(string origin,string pairingCode,string showId,string coreSessionId){lock(gate){Check();if(!AllowedOrigin(origin)||string.IsNullOrWhiteSpace(showId)||showId.Length>80||!Guid.TryParse(coreSessionId,out _))throw new InvalidOperationException("Invalid controller identity/origin.");if(code is null||now()>=codeExpires||++pairAttempts>5||!Same(code,pairingCode))throw new InvalidOperationException("Pairing code is invalid or expired. Refresh local Bridge setup.");if(armed)throw new InvalidOperationException("Disarm the current writer before pairing another controller.");code=null;session=new(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),epoch,origin,showId,coreSessionId);sessionExpires=now()+1800000;revision=0;lastFrames=Array.Empty<UniverseFrame>();blackout=false;reason="Paired; disarmed";return session;}}
/// <summary>
/// The address list is copied so Status shows the same choices while armed. Setting lastFrameAt
/// starts the 2000 lease, so frames must arrive soon after arming.
/// </summary>
public void Arm(string origin,string token,string sessionEpoch,string showId,string coreSessionId,string receiver,bool receiverConfigured){lock(gate){Authorize(origin,token,sessionEpoch,showId,coreSessionId);if(!receiverConfigured)throw new InvalidOperationException("Select a configured Art-Net receiver and confirm its universe.");var addrs=addresses().ToArray();if(!addrs.Contains(receiver))throw new InvalidOperationException("Select a configured Art-Net receiver and confirm its universe.");if(armed)throw new InvalidOperationException("Output is already armed.");armAddresses=addrs;destination=receiver;armed=true;blackout=false;revision=0;lastFrames=Array.Empty<UniverseFrame>();lastFrameAt=now();reason="Armed; awaiting fresh Core frames";}}
/// <summary>
/// Revisions must rise strictly, and a batch holds 1 to 15 distinct universes. Encoding each frame
/// with sequence 1 checks every frame before any is sent, and the cloned channels keep later caller
/// edits out of lastFrames.
/// </summary>
public void Frames(string origin,string token,string sessionEpoch,string showId,string coreSessionId,long frameRevision,UniverseFrame[] frames){lock(gate){Authorize(origin,token,sessionEpoch,showId,coreSessionId);if(!armed||frameRevision<=revision)throw new InvalidOperationException("Output disarmed or stale frame revision.");if(frames is null||frames.Length<1||frames.Length>15||frames.Any(f=>f is null)||frames.Select(f=>f.Universe).Distinct().Count()!=frames.Length)throw new InvalidOperationException("Invalid universe batch.");foreach(var f in frames)Encode(f,1);var owned=frames.Select(f=>new UniverseFrame(f.Universe,(int[])f.Channels.Clone())).ToArray();
// Universes sent last time but missing now are zeroed first: with last {1,2} and new {2,3},
// universe 1 is zeroed, then 2 and 3 are sent. If a send fails, the merge keeps the newest frame
// per universe so Stop zeroes every universe that may be lit.
try{foreach(var f in lastFrames.Where(f=>!owned.Any(n=>n.Universe==f.Universe)))Send(f,true);foreach(var f in owned)Send(f,blackout);lastFrames=owned;revision=frameRevision;lastFrameAt=now();sessionExpires=now()+1800000;reason=blackout?"Blackout":"Sending resolved Program frames";}catch{lastFrames=lastFrames.Concat(owned).GroupBy(f=>f.Universe).Select(g=>g.Last()).ToArray();Stop("UDP send failed; re-pair required",true);throw;}}}
public void SetBlackout(string origin,string token,string sessionEpoch,string showId,string coreSessionId,bool value){lock(gate){Authorize(origin,token,sessionEpoch,showId,coreSessionId);if(!armed)throw new InvalidOperationException("Output is disarmed.");blackout=value;
// Remembered frames are resent at once, zeroed or restored, instead of waiting for the next batch.
try{foreach(var f in lastFrames)Send(f,blackout);reason=value?"Blackout":"Blackout released";}catch{Stop("UDP send failed; re-pair required",true);throw;}}}
public void Disarm(string origin,string token,string sessionEpoch,string showId,string coreSessionId){lock(gate){Authorize(origin,token,sessionEpoch,showId,coreSessionId);Stop("Disarmed; last universes sent zero",false);}}
public void Renew(string origin,string token,string sessionEpoch,string showId,string coreSessionId){lock(gate){Authorize(origin,token,sessionEpoch,showId,coreSessionId);sessionExpires=now()+1800000;}}
/// <summary>
/// Pairing details appear only for the origin that owns the session. While armed, the destinations
/// come from the copy taken at Arm.
/// </summary>
public object Status(string? origin=null){lock(gate){Check();Expire();return new{product="ZendaVia Light Output",version=Version,buildId=Build,apiVersion="zendavia-lighting-output/1",capabilities=new[]{"local-approval","session-renewal"},epoch,armed,blackout,destination,port=6454,allowedDestinations=armed?armAddresses:addresses(),sent,rejected,reason,leaseMs=2000,receiverConfirmed=false,paired=session is not null&&session.Origin==origin,showId=session is not null&&session.Origin==origin? session.ShowId:null,coreSessionId=session is not null&&session.Origin==origin? session.CoreSessionId:null};}}
public void Tick(){lock(gate){if(!disposed)Expire();}}
public SimulatedNodePacket[] PreviewNodes(string origin,string token,string sessionEpoch,string showId,string coreSessionId,NodePlan plan,UniverseFrame[] frames){lock(gate){Authorize(origin,token,sessionEpoch,showId,coreSessionId);if(armed)throw new InvalidOperationException("Stop live output before node simulation.");return NodePacketSimulator.Preview(plan,showId,frames);}}
public void Rejected(){lock(gate)rejected++;}
void Authorize(string origin,string token,string sessionEpoch,string showId,string coreSessionId){Check();Expire();if(session is null||now()>=sessionExpires||!Same(session.Token,token)||session.Epoch!=sessionEpoch||session.Origin!=origin||session.ShowId!=showId||session.CoreSessionId!=coreSessionId)throw new InvalidOperationException("Controller is unpaired, expired or belongs to another Show/session.");}
/// <summary>
/// Both session expiry and a frame gap over 2000 stop output and revoke the session, so the
/// controller must pair again.
/// </summary>
void Expire(){if(session is not null&&now()>=sessionExpires){Stop("Pairing expired; explicit reconnect required",true);return;}if(armed&&now()-lastFrameAt>2000)Stop("Core frame lease expired; last universes sent zero; re-pair required",true);}
/// <summary>
/// Zero packets go out only while armed. A failed send replaces the message, but the loop goes on,
/// so the other universes still get zeros.
/// </summary>
void Stop(string message,bool revoke){if(armed)foreach(var f in lastFrames)
{try{Send(f,true);}catch{message="Output lost; zero send unverified";}}armed=false;blackout=false;lastFrames=Array.Empty<UniverseFrame>();reason=message;if(revoke)session=null;}
/// <summary>
/// The sequence cycles 1..255 and skips 0, which Encode rejects, so 255 is followed by 1. Zeroing
/// clears the 512 data bytes that follow the 18-byte header.
/// </summary>
void Send(UniverseFrame frame,bool zero){sequence=sequence==255?(byte)1:(byte)(sequence+1);var p=Encode(frame,sequence);if(zero)Array.Clear(p,18,512);send(p,IPAddress.Parse(destination));sent++;}
void Check(){if(disposed)throw new ObjectDisposedException(nameof(LightingOutput));}
/// <summary>
/// Compares the UTF-8 bytes in fixed time, and a null candidate never matches.
/// </summary>
static bool Same(string? a,string? b)=>b is not null&&CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a!),Encoding.UTF8.GetBytes(b));
/// <summary>
/// Builds a 530-byte ArtDmx packet: the Art-Net ID, opcode 0x5000 low byte first, protocol version
/// 14, the sequence, then the zero-based universe low byte first and the length 512 high byte
/// first. For example, universe 257 becomes 256, which gives byte 14 = 0 and byte 15 = 1.
/// </summary>
public static byte[] Encode(UniverseFrame frame,byte sequence)
{if(frame is null||frame.Universe<1||frame.Universe>32768||sequence==0||frame.Channels is null||frame.Channels.Length!=512||frame.Channels.Any(v=>v<0||v>255))throw new InvalidOperationException("Invalid ArtDmx frame.");var p=new byte[530];Encoding.ASCII.GetBytes("Art-Net\0").CopyTo(p,0);p[8]=0;p[9]=0x50;p[10]=0;p[11]=14;p[12]=sequence;p[14]=(byte)((frame.Universe-1)&0xff);p[15]=(byte)((frame.Universe-1)>>8);p[16]=2;p[17]=0;for(int i=0;i<512;i++)p[18+i]=(byte)frame.Channels[i];return p;}
/// <summary>
/// Stops output once, then sets disposed so Check rejects every later call and Tick does nothing.
/// </summary>
public void Dispose(){lock(gate){if(!disposed){Stop("Bridge stopped",true);disposed=true;}}}
}
