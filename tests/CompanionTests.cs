using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the real window against the stand-ins for the VelvaLor service and the Codex CLI.
public sealed class CompanionTests : IDisposable
{
    /// <summary>
    /// The service is started on this address, and VELVALOR_URL points here too.
    /// </summary>
    private const string Url = "http://127.0.0.1:5091/";
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory, Codex = Path.Combine(Bin, "codex.exe");
    private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// Filled from the service's stdout by the output event; Printed consumes lines in order, so
    /// lines skipped while searching are gone.
    /// </summary>
    private readonly BlockingCollection<string> printed = new BlockingCollection<string>();
    private readonly Process service;
    private readonly string token;

    public CompanionTests()
    {
        // Removes the pairing file an earlier test may have written beside the program.
        File.Delete(Path.Combine(Program.Installed, "companion.json"));
        Directory.CreateDirectory(home);
        File.WriteAllText(Path.Combine(home, "auth.json"), "{}");
        // The tests expect this order, gpt-b before gpt-a, to reach the model list unchanged.
        File.WriteAllText(Path.Combine(home, "models.txt"), "gpt-b\ngpt-a\n");
        // These variables are set in the test process, so processes it starts later, including
        // Codex runs, inherit them.
        Environment.SetEnvironmentVariable("CODEX_HOME", home);
        Environment.SetEnvironmentVariable("VELVALOR_URL", Url);
        service = Process.Start(new ProcessStartInfo(Path.Combine(Bin, "velvalor.exe"), Url) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        service.OutputDataReceived += (sender, line) => { if (line.Data != null) { printed.Add(line.Data); } };
        service.BeginOutputReadLine();
        // Blocks until the service prints its first single-use token.
        token = Printed("Setup token: ");
    }
    /// <summary>
    /// Killing the service frees the fixed port for the next test.
    /// </summary>
    public void Dispose() { service.Kill(); service.WaitForExit(); Directory.Delete(home, true); }

    private string Printed(string prefix)
    {
        string line;
        // Each line is waited for up to 20 s, and non-matching lines are dropped.
        while (printed.TryTake(out line, 20000)) { if (line.StartsWith(prefix)) { return line.Substring(prefix.Length); } }
        throw new TimeoutException(prefix);
    }
    private static Control Find(Control root, string name)
    {
        foreach (Control control in root.Controls)
        {
            // The search is depth-first, and the first control whose accessible name or text
            // matches wins.
            var found = control.AccessibleName == name || control.Text == name ? control : Find(control, name);
            if (found != null) { return found; }
        }
        return null;
    }
    private static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(30);
        // The test runs on the window's thread, so DoEvents lets the window handle its events
        // while the test waits; the assertion fails the test after 30 s.
        while (!done()) { Assert.True(DateTime.Now < end); Application.DoEvents(); Thread.Sleep(10); }
    }
    private static string Status(Form form) { return Find(form, "Companion status").Text; }
    private static string Click(Form form, string button)
    {
        ((Button)Find(form, button)).PerformClick();
        Until(() => Status(form) != "Working…");
        return Status(form);
    }
    private static CompanionForm Open()
    {
        var form = new CompanionForm();
        form.Show();
        Until(() => Status(form) != "" && Status(form) != "Working…");
        return form;
    }
    private static string Check(Form form)
    {
        Find(form, "Codex executable path").Text = Codex;
        return Click(form, "Check Codex");
    }
    // Checks Codex, then pairs with the token, answering the confirmation Yes.
    private static string Pair(Form form, string token)
    {
        Check(form);
        Find(form, "Single-use setup token").Text = token;
        // A WinForms timer ticks on the UI thread, so it still fires while a dialog's message loop
        // runs; each tick looks through all open forms for a Yes button, clicks the first it
        // finds, and stops.
        using (var yes = new System.Windows.Forms.Timer { Interval = 50 })
        {
            yes.Tick += delegate {
                var dialog = Application.OpenForms.Cast<Form>().Select(open => Find(open, "Yes")).FirstOrDefault(found => found != null);
                if (dialog != null) { yes.Stop(); ((Button)dialog).PerformClick(); }
            };
            yes.Start();
            return Click(form, "Pair computer");
        }
    }

    [Fact]
    public void CheckCodexListsItsModelsOnlyWhenSignedIn()
    {
        using (var form = Open())
        {
            Assert.Equal("Codex is signed in. Choose a model below.", Check(form));
            Assert.Equal(new[] { "gpt-b", "gpt-a" }, ((ComboBox)Find(form, "Codex model")).Items.Cast<string>());
            File.Delete(Path.Combine(home, "auth.json"));
            Assert.Equal("Codex is not signed in: Not logged in", Click(form, "Check Codex"));
        }
    }

    [Fact]
    public void PairingNeedsAModelAndASingleUseTokenAndIsKept()
    {
        using (var form = Open())
        {
            Assert.Equal("Check Codex and choose a model first.", Click(form, "Pair computer"));
            Assert.Equal("Paired as " + Environment.MachineName + " with gpt-b. · Existing pairing available", Pair(form, token));
            Assert.Equal("", Find(form, "Single-use setup token").Text);
            // A second window reads the saved pairing, so the path comes back and Start is
            // enabled.
            using (var again = Open())
            {
                Assert.Equal(Codex, Find(again, "Codex executable path").Text);
                Assert.True(Find(again, "Start").Enabled);
            }
            // The service already used this token, so its 403 error text becomes the status.
            Assert.Equal("This setup token is not valid or was already used.", Pair(form, token));
        }
    }

    [Fact]
    public void StartedRelaysRequestsToCodexUntilStoppedOrReplaced()
    {
        using (var form = Open())
        {
            Pair(form, token);
            // Pairing made the service print a fresh token, which is kept for the second window.
            var next = Printed("Setup token: ");
            Assert.Equal("Connected to VelvaLor as " + Environment.MachineName + ". Requests answered: 0.", Click(form, "Start"));
            service.StandardInput.WriteLine("say hello please");
            Assert.Equal("1: gpt-b read 3 words: please hello say", Printed("Answer "));
            Assert.Equal("Stopped. · Existing pairing available", Click(form, "Stop"));
            // Pairing another computer ends this one's relay.
            Click(form, "Start");
            // Pairing another window replaces the service's credential, so this window's next poll
            // gets a 401 and its relay ends.
            using (var other = Open()) { Pair(other, next); }
            Until(() => Find(form, "Start").Enabled);
            Assert.Equal("Disconnected from VelvaLor: This computer is not paired with VelvaLor. · Existing pairing available", Status(form));
        }
    }

    [Fact]
    public void ClosingWhileStartedStopsTheRelay()
    {
        var form = Open();
        Pair(form, token);
        Click(form, "Start");
        // Consumes the token pairing printed, so any later line can only come from an answer.
        Printed("Setup token: ");
        form.Close();
        Until(() => form.IsDisposed);
        service.StandardInput.WriteLine("anyone there");
        string line;
        // No answer within 2.5 s shows the relay ended with the window; if a line did arrive, it
        // becomes the failure message.
        Assert.False(printed.TryTake(out line, 2500), line);
    }
}
