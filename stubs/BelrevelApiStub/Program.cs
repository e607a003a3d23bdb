// Stand-in for the BELREVEL API server, the maker's licence server (card codes, trial, expiry),
// which cannot be had here. It always refuses, in the server's error form that the client reads:
// POST /v1/redeem answers 403 "Card unavailable", every other /v1/ request 401 "Authorization invalid".
// Start: dotnet run --project stubs/BelrevelApiStub [port], then BELREVEL_API_URL=http://127.0.0.1:PORT
using System;
using System.Net;
using System.Text;

var port = args.Length > 0 ? int.Parse(args[0]) : 8443;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"BELREVEL API 替身（始终拒绝）监听 http://127.0.0.1:{port}/");
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var path = request.Url!.AbsolutePath;
    var (status, error) = !path.StartsWith("/v1/") ? (404, "Not found")
        : request.HttpMethod == "POST" && path == "/v1/redeem" ? (403, "Card unavailable")
        : (401, "Authorization invalid");
    Console.WriteLine($"{request.HttpMethod} {path} -> {status}");
    var body = Encoding.UTF8.GetBytes("{\"error\":\"" + error + "\"}");
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = body.Length;
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
