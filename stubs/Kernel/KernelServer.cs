// Stand-in for the StoreHelper.Kernel server (the shop's server, which can't be had here):
// serves only the /api/helper endpoints that KernelClient calls, from a JSON data file, on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreHelper.KernelStandIn;

public sealed class KernelServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JObject _data;
    private readonly ConcurrentDictionary<string, JObject> _tokens = new();

    public KernelServer(int port, string dataFile)
    {
        _data = JObject.Parse(File.ReadAllText(dataFile));
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Task.Run(Loop);
    }

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 4750;
        var file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kernel-data.json");
        using var server = new KernelServer(port, file);
        Console.WriteLine($"Kernel stand-in: http://127.0.0.1:{port} ({file})");
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Handle(context); }
            catch (Exception ex) { Reply(context, 500, new JObject { ["message"] = ex.Message }); }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath;
        if (request.HttpMethod == "POST" && path == "/api/helper/login")
        {
            var body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
            var user = _data["users"]!.Cast<JObject>().FirstOrDefault(u =>
                (string?)u["username"] == (string?)body["username"] && (string?)u["password"] == (string?)body["password"]);
            if (user == null) { Reply(context, 401, new JObject { ["message"] = "Kullanıcı adı veya şifre hatalı." }); return; }
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = user;
            Reply(context, 200, new JObject { ["token"] = token, ["user"] = UserInfo(user), ["company"] = _data["company"] });
            return;
        }
        if (request.HttpMethod != "GET" || (path != "/api/helper/me" && path != "/api/helper/items"))
        {
            Reply(context, 404, new JObject { ["message"] = "Bulunamadı: " + path });
            return;
        }
        var auth = request.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth.Substring(7), out var current))
        {
            Reply(context, 401, new JObject { ["message"] = "Oturum geçersiz; yeniden giriş yapın." });
            return;
        }
        if (path == "/api/helper/me")
        {
            var me = UserInfo(current);
            me["company"] = _data["company"];
            Reply(context, 200, me);
            return;
        }
        var items = (JArray)_data["items"]!;
        int page = int.TryParse(request.QueryString["page"], out var p) ? p : 0;
        int size = int.TryParse(request.QueryString["pageSize"], out var s) && s > 0 ? s : 100;
        Reply(context, 200, new JObject { ["items"] = new JArray(items.Skip(page * size).Take(size)), ["total"] = items.Count });
    }

    private static JObject UserInfo(JObject user) =>
        new() { ["username"] = user["username"], ["fullName"] = user["fullName"], ["role"] = user["role"] };

    private static void Reply(HttpListenerContext context, int status, JObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
