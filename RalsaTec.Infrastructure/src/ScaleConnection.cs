using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using RalsaTec.Core;
namespace RalsaTec.Infrastructure;
/// <summary>
/// One live scale link at a time (simulator, serial COM or TCP). Every frame goes through the
/// profile's LineFrameDecoder and ScaleProtocol; readings and Disconnected are raised from a
/// background thread, and never for a connection that has ended.
/// </summary>
public sealed class ScaleConnection : IDisposable
{ private sealed class Session(ScaleProfile profile){public string Id{get;}=Guid.NewGuid().ToString("N");public ScaleProtocol Protocol{get;}=new(profile);public LineFrameDecoder Decoder{get;}=new(profile.FrameTerminator);public CancellationTokenSource Stop{get;}=new();public IDisposable? Link{get;set;}}
 private readonly object _gate=new();private Session? _session;
 public bool IsConnected=>_session is not null; public string ConnectionId{get;private set;}="";
 public event Action<ScaleReading>? ReadingReceived; public event Action<string>? Disconnected;
 /// <summary>
 /// Ends the current connection, then checks the profile before any port is opened.
 /// </summary>
 Session Begin(ScaleProfile profile){Disconnect();return new(profile);}
 void Run(Session s,IDisposable? link){s.Link=link;lock(_gate){_session=s;ConnectionId=s.Id;}}
 void Publish(Session s,string chunk){lock(_gate){if(_session!=s)return;foreach(var frame in s.Decoder.Feed(chunk))ReadingReceived?.Invoke(s.Protocol.Parse(frame,s.Id));}}
 void Lost(Session s,string reason){lock(_gate){if(_session!=s)return;_session=null;}End(s);Disconnected?.Invoke(reason);}
 static void End(Session s){s.Stop.Cancel();s.Link?.Dispose();}
 /// <summary>
 /// A read of 0 bytes or a failed read ends the link as lost; a read ended by Disconnect raises nothing.
 /// </summary>
 void Pump(Session s,Stream stream)=>_=Task.Run(async()=>{var buffer=new byte[4096];string reason;try{int n;while((n=await stream.ReadAsync(buffer,s.Stop.Token))>0)Publish(s,Encoding.ASCII.GetString(buffer,0,n));reason="The device closed the connection.";}catch(Exception ex){reason=ex.Message;}Lost(s,reason);});
 /// <summary>
 /// Emits "ST,GS,value unit" and the terminator four times a second, as a continuous ASCII scale would.
 /// </summary>
 public void StartSimulator(ScaleProfile profile,Func<string> value,Func<string> unit){var s=Begin(profile);var terminator=profile.FrameTerminator;Run(s,null);_=Task.Run(async()=>{using var timer=new PeriodicTimer(TimeSpan.FromMilliseconds(250));try{do Publish(s,"ST,GS,"+value()+" "+unit()+terminator);while(await timer.WaitForNextTickAsync(s.Stop.Token));}catch(OperationCanceledException){}});}
 public void ConnectSerial(ScaleProfile profile){var s=Begin(profile);var port=new SerialPort(profile.PortName,profile.BaudRate,Enum.Parse<Parity>(profile.Parity),profile.DataBits,Enum.Parse<StopBits>(profile.StopBits)){Handshake=Enum.Parse<Handshake>(profile.Handshake),DtrEnable=profile.DtrEnable,RtsEnable=profile.RtsEnable,Encoding=Encoding.ASCII};try{port.Open();}catch{port.Dispose();throw;}Run(s,port);Pump(s,port.BaseStream);}
 public async Task ConnectTcpAsync(string host,int port,ScaleProfile profile){var s=Begin(profile);var client=new TcpClient();try{using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(5));await client.ConnectAsync(host,port,timeout.Token);}catch{client.Dispose();throw;}Run(s,client);Pump(s,client.GetStream());}
 /// <summary>
 /// Ends the link without raising Disconnected.
 /// </summary>
 public void Disconnect(){Session? s;lock(_gate){s=_session;_session=null;}if(s is not null)End(s);}
 public void Dispose()=>Disconnect();
}
