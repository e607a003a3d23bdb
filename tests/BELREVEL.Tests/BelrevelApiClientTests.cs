using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BELREVEL.Models;
using BELREVEL.Services;
using Xunit;

namespace BELREVEL.Tests;

// These tests set BELREVEL_API_URL for the whole process; the tests run one at a time (SettingsTests.cs).
public sealed class BelrevelApiClientTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own settings folder, deleted in Dispose.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "belrevel-tests-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener _listener = new();
    private readonly List<string> _requests = new();
    /// <summary>
    /// Answers 404 until a test sets its own handler.
    /// </summary>
    private Func<string, (int Status, string Body)> _answer = _ => (404, "");

    public BelrevelApiClientTests()
    {
        // The OS picks an unused loopback port. It is released and then bound again by the
        // listener.
        var port = FreePort();
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _listener.Start();
        // The responder loop ends when Dispose closes the listener and GetContextAsync throws.
        _ = RespondAsync();
        Environment.SetEnvironmentVariable("BELREVEL_API_URL", "http://127.0.0.1:" + port);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BELREVEL_API_URL", null);
        _listener.Close();
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task RefusedRedeemIsShownAndStoresNoToken()
    {
        _answer = _ => (403, "{\"error\":\"Card unavailable\"}");
        var settings = new AppSettings();
        var api = NewClient(settings);

        // The spaces around the code are trimmed before sending, as the recorded body shows.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.RedeemAsync("  CARD-0001 "));

        Assert.Equal("服务器拒绝请求：卡密不可用、已使用或已被停用。", error.Message);
        Assert.False(api.HasToken);
        Assert.Null(settings.ProtectedAccessToken);
        // There are two spaces after the path because redeem sends no Authorization header, so
        // that slot is empty.
        Assert.Equal("POST /v1/redeem  {\"code\":\"CARD-0001\",\"device_id\":\"" + settings.DeviceId + "\"}", Assert.Single(_requests));
    }

    [Fact]
    public async Task CallsBehindTheLicenceSendTheTokenAndReadTheAnswers()
    {
        // The token is stored DPAPI-protected for the current Windows user. The client must
        // unprotect it to send "Bearer token-0815".
        var settings = new AppSettings { ProtectedAccessToken = Protect("token-0815") };
        _answer = path => path switch
        {
            "/v1/me" => (200, "{\"plan\":\"trial\",\"expires_at\":1700000000,\"active\":true,\"remaining_seconds\":3600}"),
            "/v1/routes" => (200, "{\"routes\":[{\"id\":\"jp\",\"name\":\"日本\",\"available\":true,\"region\":\"jp\",\"multiplier\":1.5}]}"),
            "/v1/sessions" => (200, "{\"session_id\":\"s-1\",\"ticket\":\"t-1\",\"lease_until\":5,\"node\":\"东京 01\",\"region\":\"jp\",\"multiplier\":1.5}"),
            "/v1/config" => (200, "{\"config\":\"mode: rule\",\"controller_secret\":\"c-1\"}"),
            "/v1/sessions/s-1/heartbeat" => (200, "{\"lease_until\":6}"),
            "/v1/sessions/s-1/end" => (200, "{\"lease_until\":7}"),
            _ => (404, "{\"error\":\"Not found\"}")
        };
        var api = NewClient(settings);

        var me = await api.MeAsync();
        var route = Assert.Single((await api.RoutesAsync()).Routes);
        var session = await api.BeginSessionAsync("jp");
        var config = await api.GetConfigAsync(session.Ticket);
        var heartbeat = await api.HeartbeatAsync(session.SessionId, 10, 20);
        var end = await api.EndSessionAsync(session.SessionId, 30, 40);

        Assert.Equal(("trial", 1700000000L, true, 3600L), (me.Plan, me.ExpiresAt, me.Active, me.RemainingSeconds));
        Assert.Equal(("jp", "日本", true, 1.5), (route.Id, route.DisplayName, route.Available, route.Multiplier));
        Assert.Equal(("s-1", "t-1", "东京 01", "jp"), (session.SessionId, session.Ticket, session.Node, session.Region));
        Assert.Equal(("mode: rule", "c-1"), (config.Config, config.ControllerSecret));
        Assert.Equal((6L, 7L), (heartbeat.LeaseUntil, end.LeaseUntil));
        // The GET lines end in a space because their body is empty. The order is the order of the
        // calls above.
        Assert.Equal(new[]
        {
            "GET /v1/me Bearer token-0815 ",
            "GET /v1/routes Bearer token-0815 ",
            "POST /v1/sessions Bearer token-0815 {\"region\":\"jp\"}",
            "POST /v1/config Bearer token-0815 {\"ticket\":\"t-1\"}",
            "POST /v1/sessions/s-1/heartbeat Bearer token-0815 {\"downloaded\":20,\"uploaded\":10}",
            "POST /v1/sessions/s-1/end Bearer token-0815 {\"downloaded\":40,\"uploaded\":30}"
        }, _requests);
    }

    [Fact]
    public async Task ErrorsBecomeTheClientsMessages()
    {
        _answer = _ => (500, "{\"error\":\"Database offline\"}");
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => NewClient(new AppSettings()).RedeemAsync("CARD"));
        Assert.Equal("服务器拒绝请求：服务器暂时无法处理请求，请稍后重试。", unknown.Message);

        // These bytes are not valid protected data. Unprotecting fails before any request is sent.
        var broken = NewClient(new AppSettings { ProtectedAccessToken = Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }) });
        var invalid = await Assert.ThrowsAsync<InvalidOperationException>(() => broken.MeAsync());
        Assert.Equal("本机授权已失效，请重新兑换卡密。", invalid.Message);

        // Nothing listens on the new port, so the connection fails. Dispose still clears the
        // variable.
        Environment.SetEnvironmentVariable("BELREVEL_API_URL", "http://127.0.0.1:" + FreePort());
        var unreachable = await Assert.ThrowsAsync<InvalidOperationException>(() => NewClient(new AppSettings()).RedeemAsync("CARD"));
        Assert.Equal("无法安全连接 BELREVEL 授权服务，请检查网络或服务器证书。", unreachable.Message);
        // Only the first redeem reached the listener.
        Assert.Single(_requests);
    }

    private BelrevelApiClient NewClient(AppSettings settings) =>
        new(settings, new JsonSettingsStore(Path.Combine(_directory, "settings.json")));

    private static string Protect(string token) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task RespondAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var path = context.Request.Url.AbsolutePath;
            // Record format: method, path, Authorization header, body, separated by spaces.
            lock (_requests) _requests.Add(context.Request.HttpMethod + " " + path + " " + context.Request.Headers["Authorization"] + " " + body);
            var (status, answer) = _answer(path);
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
