/*
 * Builds a window that drives a Backend object through named commands (inspect, pair, start, stop,
 * status, shutdown) and shows its replies in the controls. Every command goes through Run, which
 * sets a shared busy flag, refreshes control states through Buttons, and turns any exception into
 * the status text. Replies carry paired and running flags that Apply stores, and Buttons decides
 * from those flags and busy which controls are enabled. Status is loaded once when the form is
 * shown, a timer polls it while running, and closing sends shutdown before the backend and tray
 * icon are disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class CompanionForm : Form
{
    private readonly Backend backend;
    private readonly TextBox executable;
    private readonly TextBox computer;
    private readonly TextBox token;
    private readonly ComboBox model;
    private readonly Label status;
    private readonly FlowLayoutPanel actions;
    private readonly NotifyIcon tray;
    private readonly Timer timer;
    private Button check, pair, start, stop, browse;
    /// <summary>
    /// True while Run is executing an action. Run ignores new actions while it is set, and the
    /// timer and closing handlers check it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set only from backend replies in Apply, and it gates the Start button.
    /// </summary>
    private bool paired;
    /// <summary>
    /// Also set only by Apply. While true, setup inputs are locked and the timer polls status.
    /// </summary>
    private bool running;
    /// <summary>
    /// Lets the second Close call, made after shutdown finishes, pass through the FormClosing
    /// handler instead of being cancelled again.
    /// </summary>
    private bool quitting;

    public CompanionForm()
    {
        executable = new TextBox();
        computer = new TextBox();
        token = new TextBox();
        model = new ComboBox();
        status = new Label();
        actions = new FlowLayoutPanel();
        tray = new NotifyIcon();
        timer = new Timer();
        Text = "VelvaLor Companion";
        ClientSize = new Size(680, 630);
        MinimumSize = new Size(600, 650);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(17, 22, 28);
        ForeColor = Color.WhiteSmoke;

        var page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 12, AutoScroll = true };
        Controls.Add(page);
        Add(page, new Label { Text = "Connect your AI to VelvaLor", Font = new Font(Font.FontFamily, 20F, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 12) });
        Add(page, new Label { Text = "Use your own Codex account. Keep this app running and your PC awake.\nYour Codex sign-in stays on this computer. No automatic paid API fallback.", AutoSize = true, Margin = new Padding(0, 0, 0, 16) });

        Add(page, new Label { Text = "1. Check your signed-in Codex executable", AutoSize = true });
        var locationRow = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, Height = 38 };
        locationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        locationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
        executable.Dock = DockStyle.Fill;
        executable.AccessibleName = "Codex executable path";
        // Choosing a new executable empties the model list, so Pair is refused until Check Codex
        // fills it again for that executable.
        browse = Button("Browse…", delegate {
            using (var dialog = new OpenFileDialog { Filter = "Codex executable|codex.exe|Executable|*.exe", CheckFileExists = true })
            {
                if (dialog.ShowDialog() == DialogResult.OK) { executable.Text = dialog.FileName; model.Items.Clear(); }
            }
        });
        locationRow.Controls.Add(executable, 0, 0);
        locationRow.Controls.Add(browse, 1, 0);
        Add(page, locationRow);

        var setupActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        check = Button("Check Codex", async delegate { await Run(Inspect, true); });
        setupActions.Controls.Add(check);
        setupActions.Controls.Add(Button("Codex install / sign-in guide", delegate { Open("https://developers.openai.com/codex/cli/"); }));
        Add(page, setupActions);

        Add(page, new Label { Text = "2. Choose a model and name this computer", AutoSize = true, Margin = new Padding(0, 12, 0, 4) });
        var identity = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, Height = 38 };
        identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        model.DropDownStyle = ComboBoxStyle.DropDownList; model.Dock = DockStyle.Fill; model.AccessibleName = "Codex model";
        computer.Text = Environment.MachineName; computer.MaxLength = 64; computer.Dock = DockStyle.Fill; computer.AccessibleName = "Computer name";
        identity.Controls.Add(model, 0, 0); identity.Controls.Add(computer, 1, 0); Add(page, identity);

        Add(page, new Label { Text = "3. Paste a setup token from VelvaLor → AI & connections → Codex", AutoSize = true, Margin = new Padding(0, 12, 0, 4) });
        token.UseSystemPasswordChar = true; token.MaxLength = 43; token.Dock = DockStyle.Top; token.AccessibleName = "Single-use setup token";
        Add(page, token);

        actions.AutoSize = true; actions.Dock = DockStyle.Top; actions.Margin = new Padding(0, 12, 0, 12);
        pair = Button("Pair computer", async delegate {
            // Pairing needs a model from a successful inspect, and Pair's Enabled state alone does
            // not guarantee one is selected.
            if (model.SelectedItem == null) { status.Text = "Check Codex and choose a model first."; return; }
            if (MessageBox.Show("Using this token replaces any existing paired computer for your VelvaLor account. Continue?", "Pair this computer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
            await Run(PairCurrent, true);
        });
        // Start and Stop pass the backend reply straight to Apply, so the flags and status come
        // from the backend rather than being assumed here.
        start = Button("Start", async delegate { await Run(async () => Apply(await backend.Send("start", null)), true); });
        stop = Button("Stop", async delegate { await Run(async () => Apply(await backend.Send("stop", null)), true); });
        actions.Controls.Add(pair); actions.Controls.Add(start); actions.Controls.Add(stop);
        actions.Controls.Add(Button("Open VelvaLor", delegate { Open("https://velvalor.ai/"); }));
        Add(page, actions);

        status.AutoSize = true; status.MaximumSize = new Size(590, 0); status.ForeColor = Color.FromArgb(86, 221, 194); status.AccessibleName = "Companion status";
        Add(page, status);
        Add(page, new Label { Text = "After starting: refresh the connection and save Codex in VelvaLor.\nMinimize to keep running in the tray. Closing this app stops the connection.\nInstalled for this Windows user; reopen from Start → VelvaLor Companion.", AutoSize = true, Margin = new Padding(0, 16, 0, 0) });

        tray.Icon = SystemIcons.Application;
        tray.Text = "VelvaLor Companion";
        // Restores the window hidden by the Resize handler below and removes the tray icon again.
        tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); tray.Visible = false; };
        // Minimizing hides the window from the taskbar. The timer keeps running, so polling
        // continues while the window is in the tray.
        Resize += delegate { if (WindowState == FormWindowState.Minimized) { tray.Visible = true; Hide(); } };
        backend = new Backend(Program.Installed, null);
        Shown += async delegate { await Run(LoadStatus, true); };
        timer.Interval = 5000;
        // Polls run with feedback off so the status text is not replaced by "Working…" every five
        // seconds. Ticks are skipped while another action runs or nothing is running.
        timer.Tick += async delegate {
            if (busy || !running) { return; }
            await Run(Poll, false);
        };
        timer.Start();
        FormClosing += async delegate(object s, FormClosingEventArgs e) {
            if (quitting) { return; }
            // Cancel must be set before the first await, because the closing decision is read when
            // the handler returns synchronously.
            e.Cancel = true;
            if (busy) { status.Text = "Wait for the current setup operation to finish before closing."; return; }
            // Run catches shutdown failures, so the backend and tray are still disposed and the
            // form still closes if shutdown throws.
            quitting = true; timer.Stop(); await Run(Shutdown, true); backend.Dispose(); tray.Dispose(); Close();
        };
    }

    private static void Add(TableLayoutPanel panel, Control control)
    {
        // Turning mnemonics off makes an ampersand in label text show literally instead of marking
        // an access key.
        if (control is Label label) { label.UseMnemonic = false; }
        control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        panel.Controls.Add(control);
    }
    private static Button Button(string label, EventHandler handler)
    {
        var button = new Button { Text = label, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(33, 43, 52), ForeColor = Color.WhiteSmoke, Padding = new Padding(6, 2, 6, 2), Margin = new Padding(0, 0, 8, 4) };
        button.Click += handler;
        return button;
    }
    /// <summary>
    /// UseShellExecute hands the URL to the shell, which opens it with the user's default handler.
    /// </summary>
    private static void Open(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }

    private void Apply(Dictionary<string,object> data)
    {
        // The casts throw if a reply lacks these keys or holds non-boolean values. Every caller
        // runs inside Run, so the exception message becomes the status text.
        paired = (bool)data["paired"]; running = (bool)data["running"];
        status.Text = Convert.ToString(data["message"]) + (paired && !running ? " · Existing pairing available" : "");
    }
    private void Buttons()
    {
        // While running, all setup inputs and actions are locked. Stop stays available, and Start
        // is enabled only when paired and not already running.
        executable.Enabled = computer.Enabled = model.Enabled = token.Enabled = browse.Enabled = check.Enabled = pair.Enabled = !busy && !running;
        start.Enabled = !busy && paired && !running;
        stop.Enabled = !busy && running;
    }
    private async Task Run(Func<Task> action, bool feedback = true)
    {
        // A second action that arrives while one is in progress is dropped silently rather than
        // queued.
        if (busy) { return; }
        // Buttons is called before the await so controls are disabled for the whole action, and
        // the finally block re-enables them even if the action throws.
        busy = true; Buttons(); if (feedback) { status.Text = "Working…"; }
        try { await action(); }
        catch (Exception exception) { status.Text = exception.Message; }
        finally { busy = false; Buttons(); }
    }
    private async Task Inspect()
    {
        var data = await backend.Send("inspect", new Dictionary<string, object> { { "executable", executable.Text.Trim() } });
        // The list is rebuilt from the reply and the first entry is selected, so a model is chosen
        // after every successful check that returns at least one entry.
        var models = (ArrayList)data["models"]; model.Items.Clear(); foreach (var available in models) { model.Items.Add(available); }
        if (model.Items.Count > 0) { model.SelectedIndex = 0; }
        // This line is reached only if Send did not throw.
        status.Text = "Codex is signed in. Choose a model below.";
    }
    private async Task PairCurrent()
    {
        var fields = new Dictionary<string, object>();
        fields.Add("executable", executable.Text.Trim());
        fields.Add("model", model.SelectedItem.ToString());
        fields.Add("label", computer.Text.Trim());
        fields.Add("token", token.Text.Trim());
        fields.Add("replace", true);
        // The token is cleared before the send, so it leaves the text box even when pairing fails.
        token.Clear();
        Apply(await backend.Send("pair", fields));
    }
    private async Task LoadStatus()
    {
        var data = await backend.Send("status", null);
        // The executable path comes from the backend's status reply, which fills the field when
        // the form is first shown.
        executable.Text = Convert.ToString(data["executable"]);
        Apply(data);
    }
    private async Task Poll() { Apply(await backend.Send("status", null)); }
    private async Task Shutdown() { await backend.Send("shutdown", null); }
}
