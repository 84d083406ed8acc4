// Stand-in for the Codex CLI, which needs an OpenAI sign-in. It answers just what the companion's
// Backend calls. In CODEX_HOME, else ~/.codex, auth.json means signed in and models.txt lists the
// models, one id a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

static class Codex
{
    static int Main(string[] args)
    {
        var home = Environment.GetEnvironmentVariable("CODEX_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        var signedIn = File.Exists(Path.Combine(home, "auth.json"));
        var json = new JavaScriptSerializer();
        switch (args[0])
        {
            case "login": Console.WriteLine(signedIn ? "Logged in using ChatGPT" : "Not logged in"); return signedIn ? 0 : 1;
            case "app-server":
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var request = json.Deserialize<Dictionary<string, object>>(line);
                    // Notifications have no id and get no answer.
                    if (!request.ContainsKey("id")) { continue; }
                    object result = new { userAgent = "codex stand-in" };
                    if ((string)request["method"] == "model/list") { result = new { data = File.ReadAllLines(Path.Combine(home, "models.txt")).Where(m => m != "").Select(m => new { id = m, model = m }) }; }
                    Console.WriteLine(json.Serialize(new { id = request["id"], result }));
                }
                return 0;
            case "exec":
                if (!signedIn) { Console.Error.WriteLine("Not logged in"); return 1; }
                var words = Console.In.ReadToEnd().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                Console.WriteLine(args[Array.IndexOf(args, "-m") + 1] + " read " + words.Length + " words: " + string.Join(" ", words.Reverse()));
                return 0;
            default: return 2;
        }
    }
}
