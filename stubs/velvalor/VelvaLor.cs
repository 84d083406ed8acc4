// Stand-in for the VelvaLor service, which pairs one computer to an account and sends it the
// account's AI requests. It serves just what the companion's Backend calls. Each line typed on its
// stdin is one request from a VelvaLor user; the answers are printed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class VelvaLor
{
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private static readonly ConcurrentQueue<Dictionary<string, object>> requests = new ConcurrentQueue<Dictionary<string, object>>();
    private static string token, credential;

    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
        listener.Start();
        NewToken();
        new Thread(() => { string line; var id = 0; while ((line = Console.ReadLine()) != null) { requests.Enqueue(new Dictionary<string, object> { { "id", ++id }, { "prompt", line } }); } }) { IsBackground = true }.Start();
        while (true) { Serve(listener.GetContext()); }
    }

    // 43 URL-safe characters from 32 random bytes.
    private static string Random()
    {
        var bytes = new byte[32];
        new RNGCryptoServiceProvider().GetBytes(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
    private static void NewToken() { token = Random(); Console.WriteLine("Setup token: " + token); }

    private static void Serve(HttpListenerContext context)
    {
        var body = json.Deserialize<Dictionary<string, object>>(new StreamReader(context.Request.InputStream).ReadToEnd()) ?? new Dictionary<string, object>();
        var path = context.Request.Url.AbsolutePath;
        if (path == "/api/companion/pair")
        {
            // A token pairs once, and the new computer's credential replaces any earlier one's.
            object given;
            body.TryGetValue("token", out given);
            if (!token.Equals(given)) { Reply(context, 403, new { error = "This setup token is not valid or was already used." }); return; }
            credential = Random();
            Reply(context, 200, new { credential });
            Console.WriteLine("Paired " + body["label"] + " with " + body["model"] + ".");
            NewToken();
        }
        else if (credential == null || context.Request.Headers["Authorization"] != "Bearer " + credential) { Reply(context, 401, new { error = "This computer is not paired with VelvaLor." }); }
        else if (path == "/api/companion/next")
        {
            Dictionary<string, object> request;
            Reply(context, requests.TryDequeue(out request) ? 200 : 204, request);
        }
        else if (path == "/api/companion/answer")
        {
            Console.WriteLine(body.ContainsKey("error") ? "Error " + body["id"] + ": " + body["error"] : "Answer " + body["id"] + ": " + body["text"]);
            Reply(context, 204, null);
        }
        else { Reply(context, 404, null); }
    }

    private static void Reply(HttpListenerContext context, int status, object body)
    {
        context.Response.StatusCode = status;
        if (body != null)
        {
            var bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        context.Response.Close();
    }
}
