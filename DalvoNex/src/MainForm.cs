/*
 * Builds the main window and routes each button to a MelbeToService call or to a modal dialog.
 * RunService disables every button, runs the call on the thread pool and posts the outcome back to
 * the status label, so only one button-driven call is in flight at a time. The volatile connected
 * flag is written by those background calls and by the dialogs' callback. A one-second UI timer
 * reads that flag and feeds the speed chart only while it is set. Closing the window stops the
 * timer and, if a connection is up, disconnects synchronously.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace DalvoNex
{
    /// <summary>
    /// Main window: activation, connect and disconnect, the two dialogs and the speed chart.
    /// Service calls run on the thread pool, and every UI change comes back through BeginInvoke.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly MelbeToPaths paths;
        /// <summary>
        /// Loaded once in the constructor and passed by reference to both dialogs. A missing
        /// settings file makes LoadSettings throw out of the constructor.
        /// </summary>
        private readonly Settings settings;
        private readonly Color pageBack = Color.FromArgb(11, 17, 23);
        private readonly Color panelBack = Color.FromArgb(18, 27, 36);
        private readonly Color panelAlt = Color.FromArgb(24, 36, 47);
        private readonly Color textMain = Color.FromArgb(238, 243, 249);
        private readonly Color textSub = Color.FromArgb(150, 160, 170);
        private readonly Color blue = Color.FromArgb(37, 99, 235);
        private readonly Color cyan = Color.FromArgb(0, 184, 212);
        private readonly Color green = Color.FromArgb(92, 225, 118);
        private readonly Color red = Color.FromArgb(239, 83, 80);
        /// <summary>
        /// A Windows Forms timer, so Tick and AddSpeedSample run on the UI thread, not on the
        /// thread pool.
        /// </summary>
        private readonly System.Windows.Forms.Timer speedTimer = new System.Windows.Forms.Timer();
        private Label statusLabel;
        private TextBox codeBox;
        private Button activateButton;
        private Button connectButton;
        private Button disconnectButton;
        private Button cdnButton;
        private Button nodeButton;
        private SpeedChart chart;
        /// <summary>
        /// Volatile because thread-pool delegates and the UI-thread timer both touch it. It is set
        /// only after Connect returns and cleared before Disconnect starts, so sampling stops
        /// during teardown.
        /// </summary>
        private volatile bool connected;
        /// <summary>
        /// Byte total at the previous tick. -1 means there is no baseline yet, so the next tick
        /// only records one and adds no sample.
        /// </summary>
        private long lastBytes = -1;

        public MainForm(MelbeToPaths paths)
        {
            this.paths = paths;
            settings = MelbeToService.LoadSettings(paths);
            Text = "MelbeToAPP";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(640, 520);
            Size = new Size(720, 580);
            BackColor = pageBack;
            ForeColor = textMain;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BuildUi();
            // 1000 ms ticks make each chart sample a byte delta over roughly one second.
            speedTimer.Interval = 1000;
            speedTimer.Tick += (s, e) => AddSpeedSample();
            speedTimer.Start();
        }

        private void BuildUi()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 4;
            root.Padding = new Padding(22);
            root.BackColor = pageBack;
            // Fixed rows of 80, 52 and 52 pixels hold the header, activation and actions. The
            // chart card takes whatever height remains.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            Panel header = new Panel();
            header.Dock = DockStyle.Fill;
            header.BackColor = pageBack;
            Label title = new Label();
            title.Text = "MelbeTo 私人节点";
            title.Dock = DockStyle.Top;
            title.Height = 46;
            title.ForeColor = textMain;
            title.Font = new Font(Font.FontFamily, 22F, FontStyle.Bold);
            statusLabel = new Label();
            // This initial text is also how MainFormTests finds the status label.
            statusLabel.Text = "未连接";
            statusLabel.Dock = DockStyle.Bottom;
            statusLabel.Height = 26;
            statusLabel.ForeColor = textSub;
            header.Controls.Add(statusLabel);
            header.Controls.Add(title);

            TableLayoutPanel activation = new TableLayoutPanel();
            activation.Dock = DockStyle.Fill;
            activation.ColumnCount = 2;
            activation.RowCount = 1;
            activation.BackColor = pageBack;
            activation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // 142 is the 132-pixel button width plus its 10-pixel right margin.
            activation.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142));
            codeBox = new TextBox();
            codeBox.Dock = DockStyle.Fill;
            codeBox.Margin = new Padding(0, 12, 10, 8);
            codeBox.BackColor = panelAlt;
            codeBox.ForeColor = textMain;
            codeBox.BorderStyle = BorderStyle.FixedSingle;
            activateButton = CreateButton("激活", blue);
            activateButton.Click += (s, e) => ActivateCode();
            activation.Controls.Add(codeBox, 0, 0);
            activation.Controls.Add(activateButton, 1, 0);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.BackColor = pageBack;
            connectButton = CreateButton("连接", green);
            // The connected flag is set inside the delegate only after Connect returns, so a
            // failed connect leaves it false. The done text captures mixedPort at click time.
            connectButton.Click += (s, e) => RunService(delegate
            {
                MelbeToService.Connect(paths, settings);
                connected = true;
            }, "已连接，本地代理 127.0.0.1:" + settings.mixedPort);
            disconnectButton = CreateButton("断开", red);
            disconnectButton.Click += (s, e) => RunService(delegate
            {
                // Cleared before Disconnect runs, so the timer stops sampling while the core is
                // being stopped, even if Disconnect then throws.
                connected = false;
                MelbeToService.Disconnect(paths, settings);
            }, "已断开");
            cdnButton = CreateButton("优选 CDN", cyan);
            // Both dialogs receive the palette and OnDialogApplied, which updates the status and
            // the connected flag when they apply.
            cdnButton.Click += (s, e) => ShowDialog(new CdnOptimizerForm(paths, settings, pageBack, panelBack, panelAlt, textMain, textSub, blue, cyan, green, red, OnDialogApplied));
            nodeButton = CreateButton("编辑节点", panelAlt);
            nodeButton.Click += (s, e) => ShowDialog(new NodeEditorForm(paths, settings, pageBack, panelBack, panelAlt, textMain, textSub, blue, cyan, green, red, OnDialogApplied));
            actions.Controls.Add(connectButton);
            actions.Controls.Add(disconnectButton);
            actions.Controls.Add(cdnButton);
            actions.Controls.Add(nodeButton);

            BrandedPanel card = new BrandedPanel();
            card.Dock = DockStyle.Fill;
            card.BackColor = panelBack;
            card.Padding = new Padding(1, 3, 1, 1);
            card.AccentColor = cyan;
            chart = new SpeedChart();
            chart.Dock = DockStyle.Fill;
            card.Controls.Add(chart);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(activation, 0, 1);
            root.Controls.Add(actions, 0, 2);
            root.Controls.Add(card, 0, 3);
        }

        /// <summary>
        /// Builds the shared button style. The flat border uses the fill colour, so the edge blends
        /// into the button.
        /// </summary>
        private Button CreateButton(string text, Color color)
        {
            return new Button
            {
                Text = text,
                Width = 132,
                Height = 36,
                Margin = new Padding(0, 8, 10, 8),
                FlatStyle = FlatStyle.Flat,
                BackColor = color,
                ForeColor = Color.White,
                Font = new Font(Font.FontFamily, 9.5F, FontStyle.Bold),
                FlatAppearance = { BorderColor = color, BorderSize = 1 }
            };
        }

        private void ActivateCode()
        {
            // An empty or whitespace-only code is refused here with a warning box, and no
            // background call is made.
            string code = codeBox.Text.Trim();
            if (code.Length == 0)
            {
                MessageBox.Show("请输入激活码。", "MelbeToAPP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RunService(delegate
            {
                // Activate writes the state file that ExportProfile checks, so the two must run in
                // this order. An unlisted code throws before the export.
                MelbeToService.Activate(paths, settings, code);
                MelbeToService.ExportProfile(paths);
            }, "激活成功");
        }

        private void ShowDialog(Form dialog)
        {
            // ShowDialog blocks until the modal dialog closes, then using disposes it, so each
            // click builds a fresh dialog.
            using (dialog)
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Both dialogs reconnect when they apply, so a success leaves the core running.
        /// </summary>
        private void OnDialogApplied(bool ok, string message)
        {
            // A failure leaves connected as it was before.
            if (ok) connected = true;
            ShowStatus(ok, message);
        }

        private void RunService(Action action, string doneText)
        {
            // Buttons are disabled first, so a second click cannot queue another call while this
            // one runs.
            SetBusy(true);
            // Chart and baseline are reset on every call, so the speed curve restarts after each
            // connect, disconnect or activation.
            chart.Reset();
            lastBytes = -1;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null;
                try
                {
                    // The message of any exception becomes the status text instead of escaping the
                    // worker thread.
                    action();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                // Labels and buttons may only be touched on the UI thread, hence the post back
                // through BeginInvoke.
                BeginInvoke(new MethodInvoker(delegate
                {
                    SetBusy(false);
                    // Success shows doneText in green. Failure shows the exception message in red.
                    ShowStatus(error == null, error ?? doneText);
                }));
            });
        }

        private void ShowStatus(bool ok, string message)
        {
            statusLabel.ForeColor = ok ? green : red;
            statusLabel.Text = message;
        }

        private void SetBusy(bool busy)
        {
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            // All five buttons, the dialog launchers included, share the busy state.
            foreach (Button button in new[] { activateButton, connectButton, disconnectButton, cdnButton, nodeButton })
                button.Enabled = !busy;
        }

        /// <summary>
        /// Called once a second: the machine's received plus sent bytes since the last tick.
        /// </summary>
        private void AddSpeedSample()
        {
            if (!connected) return;
            // Sums IPv4 received and sent bytes over every interface, so the figure covers all
            // machine traffic, not only the proxy's.
            long bytes = NetworkInterface.GetAllNetworkInterfaces().Sum(delegate(NetworkInterface nic)
            {
                IPv4InterfaceStatistics stats = nic.GetIPv4Statistics();
                return stats.BytesReceived + stats.BytesSent;
            });
            // Example: 1,000,000 at one tick and 1,250,000 at the next gives a sample of 250,000.
            // The first tick after a reset only sets the baseline.
            if (lastBytes >= 0) chart.AddSample(bytes - lastBytes);
            lastBytes = bytes;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            speedTimer.Stop();
            // Runs on the UI thread, so closing waits for the core to be killed and the system
            // proxy to be switched off.
            if (connected) MelbeToService.Disconnect(paths, settings);
            base.OnFormClosing(e);
        }
    }
}
