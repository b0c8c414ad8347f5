/*
 * Runs a CDN IP speed test in a dialog, lists the results live in a grid, and then applies the
 * fastest available IP automatically. Showing the dialog (through the Shown event) or pressing the
 * retest button calls StartTest, which runs MelbeToService.FindFastestCdnIps on a thread-pool
 * thread. Each per-IP result is posted back through SafeBeginInvoke, added to the shared results
 * list and redrawn by RenderResults. When the test ends, the collected list is replaced by the
 * returned one, GetBestResult picks the winner, and ApplyBestCdnAsync applies it on another pool
 * thread, reporting to the caller's applyCallback. All reads and writes of results and controls
 * happen on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DalvoNex
{
    internal sealed class CdnOptimizerForm : Form
    {
        private readonly MelbeToPaths paths;
        private readonly Settings settings;
        /// <summary>
        /// Called on the UI thread with a success flag and a message after each automatic apply
        /// attempt. It may be null, in which case nothing is reported.
        /// </summary>
        private readonly Action<bool, string> applyCallback;
        private readonly Color pageBack;
        private readonly Color panelBack;
        private readonly Color panelAlt;
        private readonly Color textMain;
        private readonly Color textSub;
        private readonly Color blue;
        private readonly Color cyan;
        private readonly Color green;
        private readonly Color red;
        /// <summary>
        /// Rows shown in the grid. The progress callback fills it one result at a time, and the
        /// completion delegate then replaces it wholesale with the final list. RenderResults and
        /// GetBestResult both read it.
        /// </summary>
        private readonly List<CdnSpeedResult> results = new List<CdnSpeedResult>();
        private Label statusValue;
        private ProgressBar progressBar;
        private DataGridView grid;
        private Button startButton;
        private Button copyButton;
        private Button closeButton;
        /// <summary>
        /// Set from the start of a test until its completion or failure delegate runs. StartTest
        /// returns early while it is set, so a second click or the Shown event cannot start an
        /// overlapping test.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// Set when the form starts closing. The progress and completion delegates check it and
        /// return before touching controls, but the pool thread running the test keeps going.
        /// </summary>
        private volatile bool cancelRequested;

        public CdnOptimizerForm(
            MelbeToPaths paths,
            Settings settings,
            Color pageBack,
            Color panelBack,
            Color panelAlt,
            Color textMain,
            Color textSub,
            Color blue,
            Color cyan,
            Color green,
            Color red,
            Action<bool, string> applyCallback)
        {
            this.paths = paths;
            this.settings = settings;
            this.applyCallback = applyCallback;
            this.pageBack = pageBack;
            this.panelBack = panelBack;
            this.panelAlt = panelAlt;
            this.textMain = textMain;
            this.textSub = textSub;
            this.blue = blue;
            this.cyan = cyan;
            this.green = green;
            this.red = red;
            Text = "优选 CDN";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(760, 560);
            Size = new Size(820, 620);
            BackColor = pageBack;
            ForeColor = textMain;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            // BuildUi must run before the Shown handler, because StartTest uses the grid, progress
            // bar and buttons that BuildUi creates.
            BuildUi();
            Shown += (s, e) => StartTest();
        }

        private void BuildUi()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 4;
            root.Padding = new Padding(22);
            root.BackColor = pageBack;
            // Four rows: a 72 px header, a 52 px button bar, the grid taking all remaining height,
            // and a 54 px footer for the close button.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            Controls.Add(root);

            Panel header = new Panel();
            header.Dock = DockStyle.Fill;
            header.BackColor = pageBack;
            Label title = new Label();
            title.Text = "优选 CDN";
            title.Dock = DockStyle.Top;
            title.Height = 36;
            title.ForeColor = textMain;
            title.Font = new Font(Font.FontFamily, 22F, FontStyle.Bold);
            statusValue = new Label();
            statusValue.Text = "准备测速";
            statusValue.Dock = DockStyle.Bottom;
            statusValue.Height = 26;
            statusValue.ForeColor = textSub;
            header.Controls.Add(statusValue);
            header.Controls.Add(title);

            TableLayoutPanel bar = new TableLayoutPanel();
            bar.Dock = DockStyle.Fill;
            bar.ColumnCount = 3;
            bar.RowCount = 1;
            bar.BackColor = pageBack;
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            startButton = CreateDialogButton("重新测速", blue);
            startButton.Click += (s, e) => StartTest();
            copyButton = CreateDialogButton("复制最快 IP", cyan);
            // Stays disabled until RenderResults finds an available result while no test is
            // running.
            copyButton.Enabled = false;
            copyButton.Click += (s, e) => CopyBestIp();
            progressBar = new ProgressBar();
            progressBar.Dock = DockStyle.Fill;
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Margin = new Padding(14, 11, 0, 11);
            bar.Controls.Add(startButton, 0, 0);
            bar.Controls.Add(copyButton, 1, 0);
            bar.Controls.Add(progressBar, 2, 0);

            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.RowHeadersVisible = false;
            grid.BackgroundColor = panelBack;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = Color.FromArgb(42, 55, 68);
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(22, 34, 43);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = textMain;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(22, 34, 43);
            grid.DefaultCellStyle.BackColor = panelAlt;
            grid.DefaultCellStyle.ForeColor = textMain;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(24, 68, 96);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(15, 24, 32);
            grid.RowTemplate.Height = 34;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add("rank", "排名");
            grid.Columns.Add("ip", "CDN IP");
            grid.Columns.Add("latency", "延迟");
            grid.Columns.Add("tls", "TLS");
            grid.Columns.Add("speed", "下载速度");
            grid.Columns.Add("status", "状态");
            // Fill weights are relative and sum to 514, so the IP column gets 130/514 (about a
            // quarter of the width) and the rank column gets the least.
            grid.Columns[0].FillWeight = 48;
            grid.Columns[1].FillWeight = 130;
            grid.Columns[2].FillWeight = 72;
            grid.Columns[3].FillWeight = 72;
            grid.Columns[4].FillWeight = 96;
            grid.Columns[5].FillWeight = 96;

            FlowLayoutPanel footer = new FlowLayoutPanel();
            footer.Dock = DockStyle.Fill;
            footer.FlowDirection = FlowDirection.RightToLeft;
            footer.BackColor = pageBack;
            closeButton = CreateDialogButton("关闭", Color.FromArgb(38, 52, 66));
            closeButton.Click += (s, e) => Close();
            footer.Controls.Add(closeButton);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(bar, 0, 1);
            root.Controls.Add(grid, 0, 2);
            root.Controls.Add(footer, 0, 3);
        }

        private Button CreateDialogButton(string text, Color color)
        {
            // The border uses the same colour as the fill, so the flat button's one-pixel edge
            // blends into it.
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

        private void StartTest()
        {
            if (running) return;
            // State is reset on the UI thread before the work is queued, so rows from a previous
            // run are gone before new callbacks arrive.
            cancelRequested = false;
            running = true;
            results.Clear();
            grid.Rows.Clear();
            progressBar.Value = 0;
            startButton.Enabled = false;
            copyButton.Enabled = false;
            statusValue.ForeColor = textSub;
            statusValue.Text = "正在测速...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Blocks this pool thread until the whole test finishes. The delegate fires
                    // once per tested IP with the count done so far, the total and that IP's
                    // result.
                    List<CdnSpeedResult> finalResults = MelbeToService.FindFastestCdnIps(
                        settings,
                        32,
                        delegate(int done, int total, CdnSpeedResult result)
                        {
                            SafeBeginInvoke(new MethodInvoker(delegate
                            {
                                if (cancelRequested) return;
                                // Maximum is kept at least 1 so a total of zero still gives a
                                // valid bar, and Value is clamped to it. For example, done 5 of
                                // total 12 sets Maximum to 12 and Value to 5, and a done count
                                // above Maximum shows a full bar.
                                if (progressBar.Maximum != total) progressBar.Maximum = Math.Max(1, total);
                                progressBar.Value = Math.Min(progressBar.Maximum, done);
                                results.Add(result);
                                // Redraws the whole grid from results on every callback, so rows
                                // are re-sorted as each new measurement arrives.
                                RenderResults();
                                statusValue.Text = "正在测速 " + done.ToString(CultureInfo.InvariantCulture) + "/" + total.ToString(CultureInfo.InvariantCulture);
                            }));
                        });
                    SafeBeginInvoke(new MethodInvoker(delegate
                    {
                        if (cancelRequested) return;
                        running = false;
                        startButton.Enabled = true;
                        // Replaces what the callbacks collected with the list the service
                        // returned, so from here on the grid shows exactly that list.
                        results.Clear();
                        results.AddRange(finalResults);
                        RenderResults();
                        CdnSpeedResult best = GetBestResult();
                        if (best == null)
                        {
                            statusValue.ForeColor = red;
                            statusValue.Text = "没有找到可用 CDN IP";
                        }
                        else
                        {
                            statusValue.ForeColor = green;
                            statusValue.Text = "最快 CDN IP：" + best.ip + "，正在自动应用...";
                            // running is already false and startButton was re-enabled just above,
                            // but ApplyBestCdnAsync disables both buttons again until the apply
                            // finishes.
                            ApplyBestCdnAsync(best);
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Exceptions inside the posted UI delegates run later on the UI thread and do
                    // not reach this catch. This path covers a test run that throws, and it clears
                    // running so the retest button works again.
                    SafeBeginInvoke(new MethodInvoker(delegate
                    {
                        running = false;
                        startButton.Enabled = true;
                        copyButton.Enabled = false;
                        statusValue.ForeColor = red;
                        statusValue.Text = "测速失败：" + ex.Message;
                    }));
                }
            });
        }

        /// <summary>
        /// Applies the chosen IP through MelbeToService.ApplyCdnIpAndReconnect on a pool thread,
        /// keeping both buttons disabled while it runs. Success or failure re-enables them, updates
        /// the status line and reports through applyCallback; failure also shows a warning box.
        /// </summary>
        private void ApplyBestCdnAsync(CdnSpeedResult best)
        {
            startButton.Enabled = false;
            copyButton.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    MelbeToService.ApplyCdnIpAndReconnect(paths, settings, best.ip);
                    SafeBeginInvoke(new MethodInvoker(delegate
                    {
                        startButton.Enabled = true;
                        copyButton.Enabled = true;
                        statusValue.ForeColor = green;
                        statusValue.Text = "已应用最快 CDN IP：" + best.ip;
                        if (applyCallback != null) applyCallback(true, "已自动应用最快 CDN IP：" + best.ip);
                    }));
                }
                catch (Exception ex)
                {
                    SafeBeginInvoke(new MethodInvoker(delegate
                    {
                        startButton.Enabled = true;
                        copyButton.Enabled = true;
                        statusValue.ForeColor = red;
                        statusValue.Text = "自动应用失败，已保留原节点";
                        if (applyCallback != null) applyCallback(false, "自动应用 CDN IP 失败：" + ex.Message);
                        MessageBox.Show("自动应用最快 CDN IP 失败，软件已尽量恢复原节点。\n\n" + ex.Message, "CyvoTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
                }
            });
        }

        /// <summary>
        /// Rebuilds the grid from results and shows at most 30 rows. Available entries come first,
        /// then higher download speed, then lower latency, with a latency of zero or less sorted as
        /// int.MaxValue. For example, A (available, 2000000 B/s, 80 ms), B (available, 2000000 B/s,
        /// latency 0) and C (unavailable) come out A, B, C, ranked 1, 2 and "-".
        /// </summary>
        private void RenderResults()
        {
            List<CdnSpeedResult> sorted = results
                .OrderByDescending(delegate(CdnSpeedResult r) { return r.available; })
                .ThenByDescending(delegate(CdnSpeedResult r) { return r.downloadBytesPerSecond; })
                .ThenBy(delegate(CdnSpeedResult r) { return r.latencyMs <= 0 ? int.MaxValue : r.latencyMs; })
                .Take(30)
                .ToList();
            grid.Rows.Clear();
            int rank = 1;
            foreach (CdnSpeedResult r in sorted)
            {
                int row = grid.Rows.Add(
                    r.available ? rank.ToString(CultureInfo.InvariantCulture) : "-",
                    r.ip,
                    r.latencyMs > 0 ? r.latencyMs.ToString(CultureInfo.InvariantCulture) + " ms" : "-",
                    r.tlsMs > 0 ? r.tlsMs.ToString(CultureInfo.InvariantCulture) + " ms" : "-",
                    r.downloadBytesPerSecond > 0 ? MelbeToService.FormatSpeed(r.downloadBytesPerSecond) : "-",
                    r.status);
                DataGridViewRow item = grid.Rows[row];
                item.DefaultCellStyle.ForeColor = r.available ? textMain : Color.FromArgb(150, 160, 170);
                // Unavailable rows show "-" for rank and always sort after every available row, so
                // they never break the numbering.
                if (r.available) rank++;
            }
            // Re-evaluated on every progress callback, but stays off until the completion or
            // failure delegate clears running.
            copyButton.Enabled = !running && GetBestResult() != null;
        }

        /// <summary>
        /// Uses RenderResults' ordering restricted to available entries, so when one exists it
        /// matches the first grid row. Returns null when no result is available, including when the
        /// list is empty.
        /// </summary>
        private CdnSpeedResult GetBestResult()
        {
            return results
                .Where(delegate(CdnSpeedResult r) { return r.available; })
                .OrderByDescending(delegate(CdnSpeedResult r) { return r.downloadBytesPerSecond; })
                .ThenBy(delegate(CdnSpeedResult r) { return r.latencyMs <= 0 ? int.MaxValue : r.latencyMs; })
                .FirstOrDefault();
        }

        private void CopyBestIp()
        {
            CdnSpeedResult best = GetBestResult();
            if (best == null) return;
            Clipboard.SetText(best.ip);
            MessageBox.Show("已复制最快 CDN IP：" + best.ip, "CyvoTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Posts an action from a worker thread to the UI thread. The post is skipped once the form
        /// is disposing or disposed. Any exception from BeginInvoke, such as when the window handle
        /// is already gone, is discarded so the pool thread does not fault.
        /// </summary>
        private void SafeBeginInvoke(MethodInvoker action)
        {
            if (IsDisposed || Disposing) return;
            try
            {
                BeginInvoke(action);
            }
            catch
            {
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The flag is set before the base handling runs, so delegates queued by the
            // still-running test see it when they execute.
            cancelRequested = true;
            base.OnFormClosing(e);
        }
    }
}
