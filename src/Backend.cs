/*
 * Relays work between the window and two outside parties: the VelvaLor service over HTTP and the
 * Codex program run as a child process. The window calls Send, which runs each command on the
 * thread pool and answers with a status dictionary. Pairing posts a setup token, stores the
 * returned credential in companion.json, and the constructor reloads that file. Start launches a
 * loop that polls for a request, feeds its prompt to Codex, and posts the output back. The gate
 * lock guards every field that both the caller's tasks and the relay loop touch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// Does the window's work: keeps the pairing, asks Codex for its models, and while started relays
// VelvaLor's requests to Codex and Codex's answers back.
sealed class Backend : IDisposable
{
    /// <summary>
    /// Path of companion.json, which the constructor reads and a successful pair overwrites.
    /// </summary>
    private readonly string file;
    private readonly string service;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Guards pairing, relay, message and answered, which Status reads on callers' tasks while the
    /// relay task writes them.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// Holds the fields the window sent with pair, minus token and replace, plus the credential;
    /// being paired is judged only by the "credential" key.
    /// </summary>
    private Dictionary<string, object> pairing = new Dictionary<string, object>();
    /// <summary>
    /// Not null exactly while a relay loop is meant to run; a loop compares it with its own source
    /// to learn whether it was stopped or replaced.
    /// </summary>
    private CancellationTokenSource relay;
    private string message = "Not paired yet.";
    /// <summary>
    /// Counts requests answered in the current run and is reset to 0 by start.
    /// </summary>
    private int answered;

    public Backend(string folder, string service)
    {
        file = Path.Combine(folder, "companion.json");
        this.service = (service ?? Environment.GetEnvironmentVariable("VELVALOR_URL") ?? "https://velvalor.ai/").TrimEnd('/') + "/";
        // A restarted program is still paired.
        if (File.Exists(file)) { pairing = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); message = Paired(); }
    }

    /// <summary>
    /// Handle runs off the caller's thread, so HTTP and Codex calls do not block the window; an
    /// exception comes back as a faulted task.
    /// </summary>
    public Task<Dictionary<string, object>> Send(string command, Dictionary<string, object> fields) { return Task.Run(() => Handle(command, fields)); }
    public void Dispose() { Stop(); }

    private Dictionary<string, object> Handle(string command, Dictionary<string, object> fields)
    {
        switch (command)
        {
            case "status": return Status();
            // The fields must carry "executable"; without it the lookup throws
            // KeyNotFoundException.
            case "inspect": return new Dictionary<string, object> { { "models", Models((string)fields["executable"]) } };
            case "pair":
                // The local path is not sent, and the used token is not kept.
                var body = new Dictionary<string, object>(fields); body.Remove("executable");
                // Post sends no Authorization header here; if the service refuses, it throws
                // before the file is written, so an existing pairing stays in place.
                var paired = new Dictionary<string, object>(fields) { { "credential", Post("pair", body, null)["credential"] } };
                paired.Remove("token"); paired.Remove("replace");
                // The file is written before the in-memory pairing is swapped, so a failed write
                // leaves both the old file and the old state.
                File.WriteAllText(file, json.Serialize(paired));
                lock (gate) { pairing = paired; message = Paired(); }
                return Status();
            case "start":
                lock (gate)
                {
                    if (!pairing.ContainsKey("credential")) { throw new InvalidOperationException("Pair this computer before starting."); }
                    // A second start while running does nothing; stop is kept as a local so the
                    // loop keeps its own source after Stop sets relay to null.
                    if (relay == null) { var stop = relay = new CancellationTokenSource(); answered = 0; Task.Run(() => Relay(stop)); }
                }
                return Status();
            // Both commands clear the relay, so Status then reports the message Stop set.
            case "stop": case "shutdown": Stop(); return Status();
            default: throw new ArgumentException("Unknown command: " + command);
        }
    }

    private string Paired() { return "Paired as " + Get("label") + " with " + Get("model") + "."; }
    /// <summary>
    /// A missing key reads as an empty string, so no lookup on pairing throws.
    /// </summary>
    private string Get(string key) { object value; return pairing.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
    private Dictionary<string, object> Status()
    {
        // While running, the message carries the live count, e.g. "Requests answered: 2.";
        // otherwise it shows the last stored message.
        lock (gate) { return new Dictionary<string, object> { { "paired", pairing.ContainsKey("credential") }, { "running", relay != null }, { "message", relay == null ? message : "Connected to VelvaLor as " + Get("label") + ". Requests answered: " + answered + "." }, { "executable", Get("executable") } }; }
    }
    /// <summary>
    /// Only the token is cancelled; the loop finishes any request already in hand and then exits at
    /// its next check.
    /// </summary>
    private void Stop() { lock (gate) { if (relay != null) { relay.Cancel(); relay = null; message = "Stopped."; } } }

    // The pairing is not changed while the relay runs: the window locks its setup until it stops.
    private void Relay(CancellationTokenSource stop)
    {
        // The credential is read once, so every call in this run uses the same one.
        var credential = Get("credential");
        // Any exception ends the loop, whether it is a refusal, a network failure or a failed
        // Codex launch; the catch only records it when relay is still this loop's source, so a
        // stopped or restarted run keeps its own message.
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var request = Post("next", new Dictionary<string, object>(), credential);
                // 204: nothing waits, so ask again after a second.
                if (request == null) { stop.Token.WaitHandle.WaitOne(1000); continue; }
                string printed;
                // The model goes on the command line and the prompt on stdin, which "-" tells exec
                // to read; Run blocks until Codex exits.
                var ok = Run(Get("executable"), "exec --skip-git-repo-check -m " + Get("model") + " -", Convert.ToString(request["prompt"]), out printed);
                // A zero exit sends {id, text}; otherwise it sends {id, error} with everything
                // Codex printed. Both count as answered.
                Post("answer", new Dictionary<string, object> { { "id", request["id"] }, { ok ? "text" : "error", printed } }, credential);
                lock (gate) { answered++; }
            }
        }
        catch (Exception exception) { lock (gate) { if (relay == stop) { relay = null; message = "Disconnected from VelvaLor: " + exception.Message; } } }
    }

    // Returns the reply's JSON, or null when it has none (204).
    private Dictionary<string, object> Post(string path, Dictionary<string, object> body, string credential)
    {
        var request = (HttpWebRequest)WebRequest.Create(service + "api/companion/" + path);
        request.Method = "POST"; request.ContentType = "application/json";
        if (credential != null) { request.Headers["Authorization"] = "Bearer " + credential; }
        var bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
        // An empty body serializes to "{}", so the service always gets JSON.
        using (var stream = request.GetRequestStream()) { stream.Write(bytes, 0, bytes.Length); }
        // A WebException without a response, such as a refused connection, is not caught here and
        // propagates unchanged.
        try
        {
            using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var text = reader.ReadToEnd();
                return text.Length == 0 ? null : json.Deserialize<Dictionary<string, object>>(text);
            }
        }
        catch (WebException exception) when (exception.Response != null)
        {
            // A refusal carries {error}, which says why better than the HTTP status does.
            throw new InvalidOperationException(Convert.ToString(json.Deserialize<Dictionary<string, object>>(new StreamReader(exception.Response.GetResponseStream()).ReadToEnd())["error"]));
        }
    }

    private ArrayList Models(string executable)
    {
        // The executable is checked first, so a wrong path gets this message instead of a process
        // start failure.
        if (!File.Exists(executable)) { throw new FileNotFoundException("Codex was not found at \"" + executable + "\"."); }
        string printed;
        if (!Run(executable, "login status", "", out printed)) { throw new InvalidOperationException("Codex is not signed in: " + printed); }
        // The app-server speaks one JSON message per line; initialize (id 1), the initialized
        // notification and model/list (id 2) are all written at once.
        using (var server = Process.Start(Start(executable, "app-server")))
        {
            // stderr is drained in the background and never awaited, so the server cannot stall on
            // a full pipe.
            server.StandardError.ReadToEndAsync();
            // Closing stdin lets the server end on its own; if it has not exited within 5 s, it is
            // killed.
            try
            {
                server.StandardInput.Write("{\"method\":\"initialize\",\"id\":1,\"params\":{\"clientInfo\":{\"name\":\"velvalor_companion\",\"version\":\"1.0\"}}}\n{\"method\":\"initialized\"}\n{\"method\":\"model/list\",\"id\":2,\"params\":{}}\n");
                string line;
                while ((line = server.StandardOutput.ReadLine()) != null)
                {
                    var reply = json.Deserialize<Dictionary<string, object>>(line);
                    // This skips notifications and the reply to initialize, which carries id 1.
                    if (!reply.ContainsKey("id") || !Equals(reply["id"], 2)) { continue; }
                    var models = new ArrayList();
                    // Models keep the server's order; data [{id:"gpt-b"},{id:"gpt-a"}] gives
                    // ["gpt-b","gpt-a"].
                    foreach (Dictionary<string, object> item in (IEnumerable)((Dictionary<string, object>)reply["result"])["data"]) { models.Add(item["id"]); }
                    return models;
                }
                throw new InvalidOperationException("Codex ended before it listed its models.");
            }
            finally { server.StandardInput.Close(); if (!server.WaitForExit(5000)) { server.Kill(); } }
        }
    }

    private static ProcessStartInfo Start(string executable, string arguments)
    {
        return new ProcessStartInfo(executable, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
    }
    // Returns whether Codex exited 0, with its output, or with all it printed when it did not.
    private static bool Run(string executable, string arguments, string input, out string printed)
    {
        using (var process = Process.Start(Start(executable, arguments)))
        {
            // stderr is read alongside stdout, so that neither pipe fills up and stalls Codex.
            var errors = process.StandardError.ReadToEndAsync();
            var bytes = Encoding.UTF8.GetBytes(input);
            // Writing to the base stream bypasses the writer's encoding, so the prompt reaches
            // Codex as UTF-8; closing stdin marks the end of input.
            process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // For example, exit 1 with empty stdout and "Not logged in\n" on stderr gives "Not
            // logged in".
            printed = (process.ExitCode == 0 ? output : output + errors.Result).Trim();
            return process.ExitCode == 0;
        }
    }
}
