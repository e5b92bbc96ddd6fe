/*
 * Starts the built program once for the HTTP tests, as a user starts it, and gives them a client
 * on 127.0.0.1:9476 and a UDP receiver on 127.0.0.1:6454 for the ArtDmx packets it sends. Before
 * that it starts the program with an invalid --artnet-target, while no instance holds the mutex.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZendaVia.Light.Output.Tests;

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<Service>;

public sealed record Paired(string Token, string Epoch, string ShowId, string CoreSessionId);

public sealed class Service : IDisposable
{
  public const string Console = "http://127.0.0.1:9476";
  public readonly HttpClient Http = new() { BaseAddress = new Uri(Console) };
  public readonly UdpClient Udp = new(new IPEndPoint(IPAddress.Loopback, 6454));
  public readonly (int ExitCode, string Error) InvalidTarget;
  readonly Process process;

  public Service()
  {
    InvalidTarget = Run("--no-browser --artnet-target 127.0.0.255");
    process = Start("--no-browser --lifetime-seconds 600");
    for (var i = 0; i < 150 && !Http.GetAsync("/health").ContinueWith(t => t.IsCompletedSuccessfully).Result; i++)
    {
      Thread.Sleep(200);
    }
    if (process.HasExited)
    {
      throw new InvalidOperationException("The program did not start: " + process.StandardError.ReadToEnd());
    }
  }

  public static Process Start(string args) => Process.Start(new ProcessStartInfo(
    Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
    $"\"{Path.Combine(AppContext.BaseDirectory, "ZendaVia.Light.Output.dll")}\" {args}")
  {
    RedirectStandardOutput = true,
    RedirectStandardError = true,
  })!;

  public static (int ExitCode, string Error) Run(string args)
  {
    using var p = Start(args);
    var error = p.StandardError.ReadToEndAsync();
    Assert.True(p.WaitForExit(30000));
    return (p.ExitCode, error.Result);
  }

  public async Task<HttpResponseMessage> Send(string path, object? body = null, string? token = null, string? origin = Console)
  {
    var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path);
    if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
    if (origin is not null) request.Headers.Add("Origin", origin);
    if (token is not null) request.Headers.Add("Authorization", "Bearer " + token);
    return await Http.SendAsync(request);
  }

  public async Task<JsonElement> Json(string path, object? body = null, string? token = null)
  {
    var response = await Send(path, body, token);
    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
  }

  public async Task<string> Code() =>
    Regex.Match(await Http.GetStringAsync("/lighting-setup"), "<code id='pair-code'>(\\d{8})</code>").Groups[1].Value;

  /// <summary>Empties the UDP receiver and pairs a new session with the code from /lighting-setup.</summary>
  public async Task<Paired> Pair()
  {
    while (Udp.Available > 0)
    {
      Udp.Client.Receive(new byte[1024]);
    }
    var core = Guid.NewGuid().ToString();
    var session = await Json("/api/v1/lighting/pair", new { code = await Code(), showId = "Show", coreSessionId = core });
    return new(session.GetProperty("token").GetString()!, session.GetProperty("epoch").GetString()!, "Show", core);
  }

  public static object Batch(Paired s, long revision, params object[] frames) =>
    new { s.Epoch, s.ShowId, s.CoreSessionId, Revision = revision, Frames = frames };

  /// <summary>Pairs a new session, arms output to 127.0.0.1 and sends one frame at revision 1, whose packet it takes.</summary>
  public async Task<Paired> Armed(int universe, int level)
  {
    var session = await Pair();
    await Json("/api/v1/lighting/arm", new { session.Epoch, session.ShowId, session.CoreSessionId, Destination = "127.0.0.1", ReceiverConfigured = true }, session.Token);
    await Json("/api/v1/lighting/frames", Batch(session, 1, Frame(universe, level)), session.Token);
    Assert.Equal($"{universe}:{level},0,0", Packet());
    return session;
  }

  public static object Frame(int universe, params int[] levels) =>
    new { universe, channels = levels.Concat(new int[512 - levels.Length]).ToArray() };

  /// <summary>An ArtDmx packet as its one-based universe and first three channels, e.g. "1:255,128,0".</summary>
  public static string Describe(byte[] p) => $"{p[14] + (p[15] << 8) + 1}:{string.Join(",", p[18..21])}";

  /// <summary>Receives the next ArtDmx packet, described as by Describe.</summary>
  public string Packet()
  {
    var receive = Udp.ReceiveAsync();
    Assert.True(receive.Wait(3000), "no ArtDmx packet arrived on 127.0.0.1:6454");
    return Describe(receive.Result.Buffer);
  }

  public void Dispose()
  {
    process.Kill();
    process.WaitForExit();
    process.Dispose();
    Udp.Dispose();
    Http.Dispose();
  }
}
