/*
 * A WinForms dialog that shows the current node's connection fields, read through MelbeToService,
 * and lets the user change only the server field before applying it and reconnecting. The
 * constructor stores the caller's theme colours, builds the controls, then fills them from the
 * stored profile. RefreshRisk colours a status label by whether server is an IP and enables the
 * domain button only when a recommended domain exists. Saving validates the text, locks the dialog
 * through SetBusy, applies the change on a thread-pool thread, then posts back to the UI thread to
 * unlock, report through applyCallback and reload the profile. BrandedPanel draws the card's
 * border and accent strip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalvoNex {
    /// <summary>
    /// Double buffering keeps the custom border from flickering on repaint; the constructor's
    /// colours are defaults that callers may overwrite, as NodeEditorForm does with AccentColor.
    /// </summary>
    internal sealed class BrandedPanel : Panel {
        public Color BorderColor { get; set; }
        public Color AccentColor { get; set; }
        public BrandedPanel() {
            DoubleBuffered = true;
            BorderColor = Color.FromArgb(42, 58, 72);
            AccentColor = Color.FromArgb(0, 184, 212);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The size is reduced by one because a 1-pixel pen draws on both edge coordinates;
            // Math.Max keeps a collapsed panel at 1 instead of 0 or -1, so Width 0 gives a width
            // of 1.
            Rectangle r = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            using (Pen p = new Pen(BorderColor, 1)) { e.Graphics.DrawRectangle(p, r); }
            // The brush rectangle matches the fill rectangle so the fade spans the whole strip,
            // from alpha 160 at the left to transparent at the right, on the two pixel rows inside
            // the border; the Math.Max keeps the rectangle nonzero, which the gradient brush
            // requires.
            using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(1, 1, Math.Max(1, Width - 2), 2), Color.FromArgb(160, AccentColor), Color.FromArgb(0, AccentColor), System.Drawing.Drawing2D.LinearGradientMode.Horizontal)) {
                e.Graphics.FillRectangle(b, 1, 1, Math.Max(1, Width - 2), 2);
            }
        }
    }

    internal sealed class NodeEditorForm : Form {
        private readonly MelbeToPaths paths;
        private readonly Settings settings;
        /// <summary>
        /// May be null, which every call site checks; it is invoked only on the UI thread, with
        /// true or false for the outcome and a message.
        /// </summary>
        private readonly Action<bool, string> applyCallback;
        private readonly Color pageBack, panelBack, panelAlt, textMain, textSub, blue, cyan, green, red;
        private Label riskLabel;
        private TextBox nameBox, typeBox, serverBox, servernameBox, wsHostBox, wsPathBox;
        private Button domainButton, saveButton, closeButton;

        public NodeEditorForm(MelbeToPaths paths, Settings settings, Color pageBack, Color panelBack, Color panelAlt, Color textMain, Color textSub, Color blue, Color cyan, Color green, Color red, Action<bool, string> applyCallback) {
            this.paths = paths;
            this.settings = settings;
            this.pageBack = pageBack;
            this.panelBack = panelBack;
            this.panelAlt = panelAlt;
            this.textMain = textMain;
            this.textSub = textSub;
            this.blue = blue;
            this.cyan = cyan;
            this.green = green;
            this.red = red;
            this.applyCallback = applyCallback;
            Text = "编辑当前节点";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(700, 520);
            Size = new Size(780, 590);
            BackColor = pageBack;
            ForeColor = textMain;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            // BuildUi must come first because LoadProfile writes into the text boxes, the risk
            // label and the buttons that BuildUi creates.
            BuildUi();
            LoadProfile();
        }

        private void BuildUi() {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 4;
            root.Padding = new Padding(22);
            root.BackColor = pageBack;
            // Rows, in order: a 70-pixel title, the card taking all remaining height, a 48-pixel
            // hint and a 46-pixel button bar.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            Controls.Add(root);

            Label title = new Label();
            title.Text = "编辑当前节点";
            title.Dock = DockStyle.Fill;
            title.ForeColor = textMain;
            title.Font = new Font(Font.FontFamily, 22F, FontStyle.Bold);
            title.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(title, 0, 0);

            BrandedPanel card = new BrandedPanel();
            card.Dock = DockStyle.Fill;
            card.BackColor = panelBack;
            card.Padding = new Padding(18);
            card.BorderColor = Color.FromArgb(42, 58, 72);
            card.AccentColor = cyan;
            root.Controls.Add(card, 0, 1);

            TableLayoutPanel form = new TableLayoutPanel();
            form.Dock = DockStyle.Fill;
            form.ColumnCount = 2;
            form.RowCount = 7;
            form.BackColor = panelBack;
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 0 to 5 hold the six fields; row 6 is taller and holds the risk label spanning
            // both columns.
            for (int i = 0; i < 6; i++) form.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            card.Controls.Add(form);

            nameBox = AddField(form, "节点名称", 0, true);
            typeBox = AddField(form, "协议类型", 1, true);
            // Only the server box is editable; the other fields are display only.
            serverBox = AddField(form, "server", 2, false);
            servernameBox = AddField(form, "servername/SNI", 3, true);
            wsHostBox = AddField(form, "WS Host", 4, true);
            wsPathBox = AddField(form, "WS Path", 5, true);

            riskLabel = new Label();
            riskLabel.Dock = DockStyle.Fill;
            riskLabel.ForeColor = textSub;
            riskLabel.Padding = new Padding(0, 0, 0, 0);
            riskLabel.TextAlign = ContentAlignment.MiddleLeft;
            riskLabel.AutoEllipsis = true;
            form.SetColumnSpan(riskLabel, 2);
            form.Controls.Add(riskLabel, 0, 6);

            Label hint = new Label();
            hint.Text = "这里不会显示 UUID、密码、激活码。只编辑连接地址字段，用来检查 server 是否暴露 IP。";
            hint.Dock = DockStyle.Fill;
            hint.ForeColor = textSub;
            hint.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(hint, 0, 2);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            // With right-to-left flow the first control added sits at the far right, so the order
            // is close, then save, then the domain button on the left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.BackColor = pageBack;
            closeButton = CreateDialogButton("关闭", Color.FromArgb(38, 52, 66));
            closeButton.Click += delegate { Close(); };
            // The title bar's close box stays live, so a close is cancelled while the close button
            // is off: the running save posts back to this form.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!closeButton.Enabled) e.Cancel = true; };
            saveButton = CreateDialogButton("保存并重连", blue);
            saveButton.Click += delegate { SaveAndReconnect(); };
            domainButton = CreateDialogButton("改为域名", cyan);
            domainButton.Click += delegate { SetServerToDomain(); };
            buttons.Controls.Add(closeButton);
            buttons.Controls.Add(saveButton);
            buttons.Controls.Add(domainButton);
            root.Controls.Add(buttons, 0, 3);
        }

        private TextBox AddField(TableLayoutPanel layout, string labelText, int row, bool readOnly) {
            Label label = new Label();
            label.Text = labelText;
            label.Dock = DockStyle.Fill;
            label.ForeColor = textSub;
            label.TextAlign = ContentAlignment.MiddleLeft;
            layout.Controls.Add(label, 0, row);
            TextBox box = new TextBox();
            box.Dock = DockStyle.Fill;
            box.ReadOnly = readOnly;
            // Read-only boxes get a darker fixed background so the one editable box, on panelAlt,
            // stands out.
            box.BackColor = readOnly ? Color.FromArgb(17, 25, 32) : panelAlt;
            box.ForeColor = textMain;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Font = new Font("Consolas", 10F);
            layout.Controls.Add(box, 1, row);
            return box;
        }

        private Button CreateDialogButton(string text, Color color) {
            // The flat border is given the fill colour so no separate outline shows.
            return new Button() { Text = text, Width = 124, Height = 36, Margin = new Padding(10, 5, 0, 5), FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Font = new Font(Font.FontFamily, 9.5F, FontStyle.Bold), FlatAppearance = { BorderColor = color } };
        }

        /// <summary>
        /// Re-reads the profile through the service on each call, at construction and after a
        /// successful save; when none is found it disables saving and the domain button and leaves
        /// the boxes as they were.
        /// </summary>
        private void LoadProfile() {
            NodeProfileInfo info = MelbeToService.ReadCurrentNodeProfile(paths);
            if (info == null) {
                riskLabel.ForeColor = red;
                riskLabel.Text = "没有找到当前节点配置，请重新激活。";
                saveButton.Enabled = false;
                domainButton.Enabled = false;
                return;
            }
            nameBox.Text = info.name;
            typeBox.Text = info.type;
            serverBox.Text = info.server;
            servernameBox.Text = info.servername;
            wsHostBox.Text = info.wsHost;
            wsPathBox.Text = info.wsPath;
            RefreshRisk(info);
        }

        private void RefreshRisk(NodeProfileInfo info) {
            string recommended = info.RecommendedDomain;
            // The domain button is usable only when the profile offers a non-blank recommended
            // domain.
            domainButton.Enabled = !String.IsNullOrWhiteSpace(recommended);
            // The serverIsIp flag picks between an amber warning that names the recommendation, or
            // "-" when there is none, and a green all-clear.
            if (info.serverIsIp) {
                riskLabel.ForeColor = Color.FromArgb(232, 170, 64);
                riskLabel.Text = "当前 server 是 IP。若这是源站真实 IP，请改为域名；若这是优选 CDN IP，可以保留。推荐域名：" + (String.IsNullOrWhiteSpace(recommended) ? "-" : recommended);
            } else {
                riskLabel.ForeColor = green;
                riskLabel.Text = "当前 server 是域名，未直接暴露 IP。";
            }
        }

        private void SetServerToDomain() {
            // Reads the profile again instead of using the loaded copy; this only fills the server
            // box, and nothing is stored until SaveAndReconnect runs.
            NodeProfileInfo info = MelbeToService.ReadCurrentNodeProfile(paths);
            string recommended = info == null ? "" : info.RecommendedDomain;
            if (String.IsNullOrWhiteSpace(recommended)) {
                MessageBox.Show("当前节点没有可用的 servername 或 WS Host 域名。", "CyvoTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            serverBox.Text = recommended;
        }

        private void SaveAndReconnect() {
            // The text is trimmed and a blank value is rejected before any busy state is set, so
            // the dialog never locks for an empty server.
            string server = (serverBox.Text ?? "").Trim();
            if (String.IsNullOrWhiteSpace(server)) {
                MessageBox.Show("server 不能为空。", "CyvoTor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SetBusy(true);
            // The apply call runs off the UI thread so the window stays responsive; the trimmed
            // server string is captured here because the text box must not be read from the
            // worker.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                try {
                    MelbeToService.ApplyServerAndReconnect(paths, settings, server);
                    // BeginInvoke marshals back to the UI thread; it needs a live window handle,
                    // so closing the form while the work is queued is blocked: SetBusy disables
                    // the close button and FormClosing cancels any other close meanwhile.
                    this.BeginInvoke((MethodInvoker)delegate {
                        SetBusy(false);
                        if (applyCallback != null) applyCallback(true, "当前节点 server 已保存并重连。");
                        // LoadProfile runs after SetBusy(false) so that RefreshRisk, not SetBusy,
                        // decides whether the domain button stays enabled.
                        LoadProfile();
                        MessageBox.Show("已保存并重连。", "CyvoTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    });
                } catch (Exception ex) {
                    this.BeginInvoke((MethodInvoker)delegate {
                        SetBusy(false);
                        if (applyCallback != null) applyCallback(false, "保存节点失败：" + ex.Message);
                        MessageBox.Show("保存节点失败，已尽量恢复原节点。\n\n" + ex.Message, "CyvoTor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
            });
        }

        private void SetBusy(bool busy) {
            // Besides the buttons, the server box is disabled so its text cannot change while a
            // save is running.
            this.Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            domainButton.Enabled = !busy;
            saveButton.Enabled = !busy;
            closeButton.Enabled = !busy;
            serverBox.Enabled = !busy;
        }
    }
}
