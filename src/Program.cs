/*
 * Runs a single-instance HTTP service on loopback port 9476 that serves the offline console files
 * and the lighting API, and sends lighting packets over UDP. Startup builds one LightingOutput
 * with a UDP sender, a millisecond clock and a destination list, and a 100 ms timer drives its
 * Tick. Every request first passes a middleware that sets security headers, refuses non-loopback
 * callers and a wrong Host, and checks the origin of lighting API calls. Each endpoint passes the
 * origin, bearer token and session fields to LightingOutput, and Guard turns its rejections into
 * 409 responses.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ZendaVia.Light.Output;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
Start(args).GetAwaiter().GetResult();
async Task Start(string[] args)
{
  // The named mutex keeps a second process from starting; when another instance holds it,
  // `created` is false and Start returns before anything binds the port.
  using var single=new Mutex(true,"ZendaVia.Light.Output.9476",out bool created);if(!created){Console.Error.WriteLine("ZendaVia Light Output is already running on port 9476.");return;}
  // The result is null when no receiver is given; otherwise it is added to every destination list
  // below.
  string? remoteTarget=ReceiverOption.Parse(args);
  if(remoteTarget!=null)Console.WriteLine("Optional Art-Net receiver: "+remoteTarget+". Output remains stopped until authorized and enabled.");
  var builder=WebApplication.CreateBuilder(args);
  builder.Logging.ClearProviders();builder.WebHost.UseUrls("http://127.0.0.1:9476");
  // Kestrel refuses request bodies over 40,000 bytes before model binding runs.
  builder.WebHost.ConfigureKestrel(o=>o.Limits.MaxRequestBodySize=40_000);
  var app=builder.Build();
  using var udp=new UdpClient(AddressFamily.InterNetwork);
  // All sends share one socket and go to port 6454. The clock turns Stopwatch ticks into
  // milliseconds, e.g. 25,000,000 ticks at a frequency of 10,000,000 gives 2500 ms. The
  // destination delegate reads the interfaces again on every call and removes duplicates.
  using var output=new LightingOutput((packet,address)=>udp.Send(packet,new IPEndPoint(address,6454)),()=>Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency,()=>Interfaces().Concat(remoteTarget==null?[]:new[]{remoteTarget}).Distinct().ToArray());
  // The timer runs on thread-pool threads, so Tick can run at the same time as request handlers.
  using var timer=new Timer(_=>output.Tick(),null,100,100);
  // Output is disposed when the host starts stopping, and again by its `using` when Start returns.
  app.Lifetime.ApplicationStopping.Register(output.Dispose);
  app.Use(async(c,next)=>{
    // These headers are set before the checks below, so 403 responses carry them too.
    c.Response.Headers.CacheControl="no-store";c.Response.Headers.XContentTypeOptions="nosniff";c.Response.Headers["Referrer-Policy"]="no-referrer";
    c.Response.Headers.ContentSecurityPolicy="default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; connect-src 'self' http://127.0.0.1:9475; img-src 'self' data:; object-src 'none'; base-uri 'none'; frame-ancestors 'none'";
    if (c.Request.Host.Value!="127.0.0.1:9476"||c.Connection.RemoteIpAddress==null||!IPAddress.IsLoopback(c.Connection.RemoteIpAddress)){c.Response.StatusCode=403;return;}
    // The accepted origin is echoed back with Vary: Origin. OPTIONS preflights end here with 204
    // and never reach the endpoints.
    if(c.Request.Path.StartsWithSegments("/api/v1/lighting")){var origin=Origin(c);if(!LightingOutput.AllowedOrigin(origin)){c.Response.StatusCode=403;return;}c.Response.Headers.AccessControlAllowOrigin=origin;c.Response.Headers.Vary="Origin";if(c.Request.Method=="OPTIONS"){c.Response.Headers.AccessControlAllowMethods="GET, POST";c.Response.Headers.AccessControlAllowHeaders="Content-Type, Authorization";c.Response.Headers["Access-Control-Allow-Private-Network"]="true";c.Response.StatusCode=204;return;}}
    await next();
  });
  app.MapGet("/health",()=>Results.Json(new{product="ZendaVia Light Output",version=LightingOutput.Version,buildId=LightingOutput.Build,origin=LightingOutput.LocalOrigin,desktopRequired=false,receiverVerified=false}));
  app.MapGet("/api/v1/lighting/status",(HttpContext c)=>Results.Json(output.Status(Origin(c))));
  // The response always reports udpSent as 0 and returns only what PreviewNodes builds.
  app.MapPost("/api/v1/lighting/nodes/preview",(HttpContext c,NodePreviewRequest r)=>Guard(()=>Results.Json(new{mode="simulator-only",udpSent=0,packets=output.PreviewNodes(Origin(c),Token(c),r.Epoch,r.ShowId,r.CoreSessionId,r.Plan,r.Frames)})));
  // Pairing takes the code from the body and no bearer token; the later calls need the token plus
  // epoch, show and session, and answer with the current status.
  app.MapPost("/api/v1/lighting/pair",(HttpContext c,PairRequest r)=>Guard(()=>Results.Json(output.Pair(Origin(c),r.Code,r.ShowId,r.CoreSessionId))));
  app.MapPost("/api/v1/lighting/arm",(HttpContext c,ArmRequest r)=>Guard(()=>{output.Arm(Origin(c),Token(c),r.Epoch,r.ShowId,r.CoreSessionId,r.Destination,r.ReceiverConfigured);return Results.Json(output.Status(Origin(c)));}));
  app.MapPost("/api/v1/lighting/frames",(HttpContext c,FrameRequest r)=>Guard(()=>{output.Frames(Origin(c),Token(c),r.Epoch,r.ShowId,r.CoreSessionId,r.Revision,r.Frames);return Results.Json(output.Status(Origin(c)));}));
  app.MapPost("/api/v1/lighting/blackout",(HttpContext c,BlackoutRequest r)=>Guard(()=>{output.SetBlackout(Origin(c),Token(c),r.Epoch,r.ShowId,r.CoreSessionId,r.Value);return Results.Json(output.Status(Origin(c)));}));
  app.MapPost("/api/v1/lighting/disarm",(HttpContext c,SessionRequest r)=>Guard(()=>{output.Disarm(Origin(c),Token(c),r.Epoch,r.ShowId,r.CoreSessionId);return Results.Json(output.Status(Origin(c)));}));
  app.MapPost("/api/v1/lighting/renew",(HttpContext c,SessionRequest r)=>Guard(()=>{output.Renew(Origin(c),Token(c),r.Epoch,r.ShowId,r.CoreSessionId);return Results.Json(output.Status(Origin(c)));}));
  app.MapGet("/lighting-setup",(HttpContext c)=>{
    // Refuses requests that carry an Origin header and cross-site requests that are not top-level
    // document loads; a plain navigation without Sec-Fetch headers passes.
    if(!string.IsNullOrEmpty(c.Request.Headers.Origin)||(c.Request.Headers["Sec-Fetch-Site"]=="cross-site" && c.Request.Headers["Sec-Fetch-Dest"]!="document"))return Results.StatusCode(403);
    var origin=c.Request.Query["origin"].ToString();var request=c.Request.Query["request"].ToString();var show=c.Request.Query["show"].ToString();
    // Without an origin query the page only shows the pairing code; with one it becomes an
    // approval page and all three parameters are checked.
    bool authorizing=origin.Length>0;
    if(authorizing&&(!LightingOutput.AllowedOrigin(origin)||!Guid.TryParse(request,out _)||string.IsNullOrWhiteSpace(show)||show.Length>80))return Results.StatusCode(400);
    // A new nonce per response; this CSP replaces the middleware's, so only the inline script
    // carrying this nonce can run.
    var nonce=Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
    c.Response.Headers.ContentSecurityPolicy="default-src 'none'; script-src 'nonce-"+nonce+"'; style-src 'unsafe-inline'; frame-ancestors 'none'; base-uri 'none'";
    var code=output.LocalPairingCode();
    // Origin and show are HTML-encoded, while the message and target origin are JSON-serialized
    // into the script. postMessage targets the requested origin, so only an opener at that origin
    // receives the code. Doubled braces are literal braces in the interpolated string.
    var body=authorizing
      ?$"<p>Allow <strong>{HtmlEncoder.Default.Encode(origin)}</strong> to control this Show?</p><p class='muted'>{HtmlEncoder.Default.Encode(show)}</p><button id='approve'>Authorize this console</button><p id='result'>Output will remain stopped. Return to the console to Enable output.</p><script nonce='{nonce}'>document.getElementById('approve').onclick=()=>{{if(!window.opener){{document.getElementById('result').textContent='Open authorization from the console again.';return;}}window.opener.postMessage({JsonSerializer.Serialize(new{type="zendavia-light-authorize",request,code}) },{JsonSerializer.Serialize(origin)});document.getElementById('approve').disabled=true;document.getElementById('result').textContent='Approval sent. Return to the console.';setTimeout(()=>window.close(),300);}};</script>"
      :"<p>Enter this code in the console:</p><code id='pair-code'>"+code+"</code><p>Valid for two minutes. Authorization permits one origin, Show and controller session.</p>";
    return Results.Content("<!doctype html><html><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'><title>Authorize ZendaVia Light</title><style>body{background:#0d131c;color:#e5edf6;font:16px system-ui;margin:32px;line-height:1.6}h1{color:#51d6f7}button{background:#51d6f7;border:0;border-radius:6px;padding:14px;font:inherit;font-weight:600;cursor:pointer}code{font-size:36px;color:#51d6f7}.muted{color:#9cabbc;font-size:12px}button:disabled{opacity:.5}</style><h1>ZendaVia Light Output</h1>"+body+"</html>","text/html");
  });
  string manifestPath=Path.Combine(AppContext.BaseDirectory,"console","public-assets.json");
  // A missing manifest gives an empty list, which fails the check below and stops startup.
  string[] files=File.Exists(manifestPath)?JsonSerializer.Deserialize<string[]>(File.ReadAllText(manifestPath))!:Array.Empty<string>();
  // Entries must number 1 to 150, be unique and relative with no "..", backslash or leading slash,
  // sit under src/ or public/ or be one of three root files, and use one of five extensions.
  if(files.Length==0||files.Length>150||files.Distinct().Count()!=files.Length||files.Any(f=>string.IsNullOrEmpty(f)||f.Contains("..")||f.StartsWith('/')||f.Contains('\\')||!(f.StartsWith("src/")||f.StartsWith("public/")||f=="index.html"||f=="health.json"||f=="release.json")||!(f.EndsWith(".html")||f.EndsWith(".mjs")||f.EndsWith(".css")||f.EndsWith(".json")||f.EndsWith(".txt"))))throw new InvalidOperationException("Missing or unsafe offline asset manifest. Use a complete ZendaVia Light download.");
  foreach(var file in files)
  {
    string mime=file.EndsWith(".html")?"text/html":file.EndsWith(".css")?"text/css":file.EndsWith(".mjs")?"text/javascript":file.EndsWith(".txt")?"text/plain":"application/json";
    // Only listed paths get a route, so other files under the console folder are never served.
    app.MapGet("/"+file,()=>Results.File(Path.Combine(AppContext.BaseDirectory,"console",file),mime));
  }
  app.MapGet("/",()=>Results.File(Path.Combine(AppContext.BaseDirectory,"console/index.html"),"text/html"));
  await app.StartAsync();
  Console.WriteLine("ZendaVia Light Output "+LightingOutput.Version+" — http://127.0.0.1:9476\nOutput starts stopped. Close this window or press Ctrl+C to stop the service.");
  if(!args.Contains("--no-browser"))Process.Start(new ProcessStartInfo(LightingOutput.LocalOrigin){UseShellExecute=true});
  // Any value other than an integer from 10 to 3600 after the flag throws; "--lifetime-seconds 60"
  // stops the host after 60 seconds.
  int life=Array.IndexOf(args,"--lifetime-seconds");if(life>=0){if(life+1>=args.Length||!int.TryParse(args[life+1],out int seconds)||seconds<10||seconds>3600)throw new ArgumentException("Invalid bounded test lifetime");_=Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_=>app.Lifetime.StopApplication());}
  await app.WaitForShutdownAsync();
  // Only these three exception types become a 409 with their message and a call to Rejected();
  // other exceptions are not caught.
  IResult Guard(Func<IResult> f){try{return f();}catch(Exception e) when(e is InvalidOperationException||e is ArgumentException||e is SocketException){output.Rejected();return Results.Json(new{error=e.Message},statusCode:409);}}
}
record PairRequest(string Code,string ShowId,string CoreSessionId);
partial class Program
{
 /// <summary>
 /// A request without an Origin header counts as the service's own origin only when Sec-Fetch-Site
 /// is same-origin; otherwise the result is an empty string.
 /// </summary>
 static string Origin(HttpContext c){var v=c.Request.Headers.Origin.ToString();return string.IsNullOrEmpty(v)&&c.Request.Headers["Sec-Fetch-Site"]=="same-origin"?LightingOutput.LocalOrigin:v;}
 /// <summary>
 /// The prefix check is case-sensitive; "Bearer abc" yields "abc", and any other header yields an
 /// empty token.
 /// </summary>
 static string Token(HttpContext c)=>c.Request.Headers.Authorization.ToString().StartsWith("Bearer ",StringComparison.Ordinal)?c.Request.Headers.Authorization.ToString()[7..]:"";
 /// <summary>
 /// Takes the IPv4 unicast addresses of interfaces that are up, and always appends 127.0.0.1.
 /// </summary>
 static IReadOnlyList<string> Interfaces()=>NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork).Select(a=>a.Address.ToString()).Append("127.0.0.1").Distinct().ToArray();
}
