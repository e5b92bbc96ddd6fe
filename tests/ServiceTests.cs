/*
 * Calls the started program over HTTP as the console and a browser do, one test a job, and reads
 * the ArtDmx packets it sends to 127.0.0.1:6454.
 */
using System.Net;
using System.Text.Json;

namespace ZendaVia.Light.Output.Tests;

/// <summary>
/// Every test in the collection shares one running program and one UDP receiver, and xUnit runs
/// them one at a time. Tests that arm output disarm at the end.
/// </summary>
[Collection("service")]
public sealed class ServiceTests(Service service)
{
  const string Lighting = "/api/v1/lighting/";

  [Fact]
  public void A_second_instance_exits_and_an_invalid_receiver_refuses_to_start()
  {
    // A second start with the first still running exits with code 0 and explains why.
    var (exitCode, error) = Service.Run("--no-browser");
    Assert.Equal(0, exitCode);
    Assert.Contains("already running on port 9476", error);
    // The fixture took this result before the main instance held the mutex.
    Assert.NotEqual(0, service.InvalidTarget.ExitCode);
    Assert.Contains("Use one explicit unicast IPv4 Art-Net receiver address.", service.InvalidTarget.Error);
  }

  [Fact]
  public async Task Serves_the_console_and_each_listed_file_with_its_content_type()
  {
    var root = await service.Http.GetAsync("/");
    Assert.Equal("text/html", root.Content.Headers.ContentType!.MediaType);
    Assert.Contains("src/console.mjs", await root.Content.ReadAsStringAsync());
    // The asset list is read from the build output. The list file itself must answer 404.
    var listed = JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "console", "public-assets.json")))!;
    Assert.Contains("src/console.mjs", listed);
    var types = new Dictionary<string, string> { [".html"] = "text/html", [".mjs"] = "text/javascript", [".json"] = "application/json" };
    foreach (var file in listed.Append("public-assets.json"))
    {
      var response = await service.Http.GetAsync("/" + file);
      Assert.Equal(file == "public-assets.json" ? HttpStatusCode.NotFound : HttpStatusCode.OK, response.StatusCode);
      if (response.IsSuccessStatusCode) Assert.Equal(types[Path.GetExtension(file)], response.Content.Headers.ContentType!.MediaType);
    }
  }

  [Fact]
  public async Task Middleware_sets_security_headers_and_guards_host_origin_and_preflight()
  {
    var wrongHost = new HttpRequestMessage(HttpMethod.Get, "/health");
    // The right socket but a different Host header is refused. The security headers still come
    // with the refusal.
    wrongHost.Headers.Host = "localhost:9476";
    var refused = await service.Http.SendAsync(wrongHost);
    Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    Assert.Equal("nosniff", refused.Headers.GetValues("X-Content-Type-Options").Single());
    Assert.Equal("no-referrer", refused.Headers.GetValues("Referrer-Policy").Single());
    Assert.Contains("frame-ancestors 'none'", refused.Headers.GetValues("Content-Security-Policy").Single());
    // A foreign origin and a missing Origin header are both forbidden.
    Assert.Equal(HttpStatusCode.Forbidden, (await service.Send(Lighting + "status", origin: "https://elsewhere.example")).StatusCode);
    Assert.Equal(HttpStatusCode.Forbidden, (await service.Send(Lighting + "status", origin: null)).StatusCode);
    // The preflight from the standalone origin gets 204 and the CORS grants.
    var preflight = new HttpRequestMessage(HttpMethod.Options, Lighting + "frames");
    preflight.Headers.Add("Origin", LightingOutput.StandaloneOrigin);
    var answer = await service.Http.SendAsync(preflight);
    Assert.Equal(HttpStatusCode.NoContent, answer.StatusCode);
    Assert.Equal(LightingOutput.StandaloneOrigin, answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
    Assert.Equal("GET, POST", answer.Headers.GetValues("Access-Control-Allow-Methods").Single());
    Assert.Equal("Content-Type, Authorization", answer.Headers.GetValues("Access-Control-Allow-Headers").Single());
  }

  [Fact]
  public async Task Health_names_the_product_and_its_origin()
  {
    var health = JsonDocument.Parse(await service.Http.GetStringAsync("/health")).RootElement;
    Assert.Equal("ZendaVia Light Output", health.GetProperty("product").GetString());
    Assert.Equal(Service.Console, health.GetProperty("origin").GetString());
  }

  [Fact]
  public async Task Lighting_setup_shows_the_code_or_an_approval_and_refuses_bad_requests()
  {
    // The page shown without query parameters carries the eight-digit code.
    Assert.Matches("^\\d{8}$", await service.Code());
    var request = Guid.NewGuid();
    var approval = await service.Http.GetStringAsync($"/lighting-setup?origin={Uri.EscapeDataString(Service.Console)}&request={request}&show=Main%20Show");
    Assert.Contains("Allow <strong>http://127.0.0.1:9476</strong>", approval);
    Assert.Contains("Main Show", approval);
    Assert.Contains($"\"type\":\"zendavia-light-authorize\",\"request\":\"{request}\"", approval);
    // A request value that is not a GUID gets 400.
    Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.GetAsync("/lighting-setup?origin=http%3A%2F%2F127.0.0.1%3A9476&request=nope&show=S")).StatusCode);
    // Service.Send adds the console Origin header by default. With it the setup page is forbidden,
    // while the plain GetAsync calls above send no Origin header.
    Assert.Equal(HttpStatusCode.Forbidden, (await service.Send("/lighting-setup")).StatusCode);
  }

  [Fact]
  public async Task Pairing_shows_the_session_only_to_its_own_origin()
  {
    var session = await service.Pair();
    var status = await service.Json(Lighting + "status");
    Assert.True(status.GetProperty("paired").GetBoolean());
    Assert.Equal(session.CoreSessionId, status.GetProperty("coreSessionId").GetString());
    // Another local origin sees no pairing, though the console origin's session is live.
    var other = await service.Send(Lighting + "status", origin: "http://127.0.0.1:3240");
    Assert.False(JsonDocument.Parse(await other.Content.ReadAsStringAsync()).RootElement.GetProperty("paired").GetBoolean());
  }

  [Fact]
  public async Task Armed_frames_arrive_as_ArtDmx_and_a_universe_left_out_gets_zeros()
  {
    // Armed already took the revision-1 packet "1:1,0,0", so the next batch uses revision 2.
    var session = await service.Armed(1, 1);
    var status = await service.Json(Lighting + "frames", Service.Batch(session, 2, Service.Frame(1, 255, 128, 7), Service.Frame(2, 9)), session.Token);
    Assert.Equal("1:255,128,7", service.Packet());
    Assert.Equal("2:9,0,0", service.Packet());
    Assert.Equal("Sending resolved Program frames", status.GetProperty("reason").GetString());
    // Universe 1 is left out, so its zeros go first and then universe 2.
    await service.Json(Lighting + "frames", Service.Batch(session, 3, Service.Frame(2, 10)), session.Token);
    Assert.Equal("1:0,0,0", service.Packet());
    Assert.Equal("2:10,0,0", service.Packet());
    // The Paired record is the body, and its Token is sent as a bearer as well.
    await service.Json(Lighting + "disarm", session, session.Token);
  }

  [Fact]
  public async Task Blackout_zeroes_the_last_frames_and_release_resends_them()
  {
    var session = await service.Armed(3, 200);
    var on = await service.Json(Lighting + "blackout", new { session.Epoch, session.ShowId, session.CoreSessionId, Value = true }, session.Token);
    Assert.True(on.GetProperty("blackout").GetBoolean());
    // Blackout zeroes universe 3 at once, and release resends level 200.
    Assert.Equal("3:0,0,0", service.Packet());
    await service.Json(Lighting + "blackout", new { session.Epoch, session.ShowId, session.CoreSessionId, Value = false }, session.Token);
    Assert.Equal("3:200,0,0", service.Packet());
    await service.Json(Lighting + "disarm", session, session.Token);
  }

  [Fact]
  public async Task Disarm_sends_zeros_and_renew_keeps_the_session()
  {
    var session = await service.Armed(4, 50);
    var disarmed = await service.Json(Lighting + "disarm", session, session.Token);
    Assert.False(disarmed.GetProperty("armed").GetBoolean());
    Assert.Equal("4:0,0,0", service.Packet());
    // Renew after disarm still reports the session as paired.
    var renewed = await service.Json(Lighting + "renew", session, session.Token);
    Assert.True(renewed.GetProperty("paired").GetBoolean());
  }

  [Fact]
  public async Task Node_preview_builds_packets_for_output_ports_only_and_sends_none()
  {
    var session = await service.Pair();
    object Port(int port, string direction, string protocol, int wire) =>
      new { port, direction, protocol, sourceUniverse = 1, wireUniverse = wire, priority = 100 };
    var plan = new
    {
      schema = "zendavia-light.node-plan/1",
      showId = session.ShowId,
      nodes = new[] { new { id = "n1", name = "Truss", ip = "192.0.2.20", ports = new[] { Port(1, "output", "artnet", 0), Port(2, "output", "sacn", 1), Port(3, "disabled", "artnet", 2), Port(4, "input", "artnet", 3) } } },
    };
    // Only the two output ports yield packets: Art-Net at 530 bytes on 6454 and sACN at 638 on
    // 5568.
    var preview = await service.Json(Lighting + "nodes/preview", new { session.Epoch, session.ShowId, session.CoreSessionId, Plan = plan, Frames = new[] { Service.Frame(1, 77) } }, session.Token);
    Assert.Equal(0, preview.GetProperty("udpSent").GetInt32());
    var packets = preview.GetProperty("packets").EnumerateArray().ToArray();
    Assert.Equal(["artnet:6454:530", "sacn:5568:638"], packets.Select(p => $"{p.GetProperty("protocol")}:{p.GetProperty("udpPort")}:{p.GetProperty("data").GetBytesFromBase64().Length}"));
    // Pair emptied the receiver first, so an empty socket shows the preview sent nothing.
    Assert.Equal(0, service.Udp.Available);
  }

  [Fact]
  public async Task Rejections_answer_409_with_an_error_and_count_as_rejected()
  {
    // The counter is read first because other tests on the shared program may already have raised
    // it.
    var before = (await service.Json(Lighting + "status")).GetProperty("rejected").GetInt64();
    await service.Code();
    var wrongCode = await service.Send(Lighting + "pair", new { code = "00000000", showId = "Show", coreSessionId = Guid.NewGuid().ToString() });
    var session = await service.Armed(1, 0);
    var wrongToken = await service.Send(Lighting + "renew", session, "0000");
    // Revision 1 again is stale, since Armed already used it.
    var stale = await service.Send(Lighting + "frames", Service.Batch(session, 1, Service.Frame(1)), session.Token);
    foreach (var (response, error) in new[] { (wrongCode, "Pairing code is invalid or expired."), (wrongToken, "Controller is unpaired"), (stale, "stale frame revision") })
    {
      Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
      Assert.Contains(error, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }
    // Wrong code, wrong token and stale revision add exactly three.
    Assert.Equal(before + 3, (await service.Json(Lighting + "status")).GetProperty("rejected").GetInt64());
    await service.Json(Lighting + "disarm", session, session.Token);
  }
}
