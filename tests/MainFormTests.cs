/*
 * Drives MainForm and NodeEditorForm through their own controls. Each test waits for background
 * work by pumping messages with Application.DoEvents for up to 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DalvoNex.Tests
{
    /// <summary>
    /// The main window under Xvfb, driven through its own controls.
    /// </summary>
    public class MainFormTests
    {
        [Fact]
        public void ActivateButtonShowsTheRefusalOfAnUnlistedCodeInRed()
        {
            using (MainForm form = new MainForm(new Sandbox().UseInProcess()))
            {
                form.Show();
                List<Control> controls = All(form).ToList();
                // The status label is found by its initial text, before any call changes it.
                Label status = controls.OfType<Label>().Single(l => l.Text == "未连接");
                controls.OfType<TextBox>().Single().Text = "SOMECODE";
                controls.OfType<Button>().Single(b => b.Text == "激活").PerformClick();
                DateTime deadline = DateTime.Now.AddSeconds(20);
                while (status.Text == "未连接" && DateTime.Now < deadline) Application.DoEvents();
                Assert.Equal("激活码无效", status.Text);
                // The red that MainForm uses for a failure status.
                Assert.Equal(Color.FromArgb(239, 83, 80), status.ForeColor);
            }
        }

        [Fact]
        public void NodeEditorStaysOpenUntilItsSaveAndReconnectEnds()
        {
            Sandbox box = new Sandbox();
            MelbeToPaths paths = box.UseInProcess();
            Settings settings = MelbeToService.LoadSettings(paths);
            // The loaded settings are changed in memory, so the dialog's reconnect uses the
            // sandbox's port.
            settings.mixedPort = box.Port;
            box.WriteActivatedState();
            // An exported profile must exist before the editor writes its server line.
            MelbeToService.ExportProfile(paths);
            string result = null;
            Color c = Color.Black;
            NodeEditorForm editor = null;
            // The callback runs just before the editor's message box, which the posted call closes.
            editor = new NodeEditorForm(paths, settings, c, c, c, c, c, c, c, c, c, (ok, message) =>
            {
                result = message;
                editor.BeginInvoke((MethodInvoker)(() => Application.OpenForms.Cast<Form>().Last().Close()));
            });
            try
            {
                editor.Show();
                All(editor).OfType<Button>().Single(b => b.Text == "保存并重连").PerformClick();
                // A close while the save runs must be refused, which the next assertion checks.
                editor.Close();
                Assert.False(editor.IsDisposed);
                DateTime deadline = DateTime.Now.AddSeconds(20);
                while (result == null && DateTime.Now < deadline) Application.DoEvents();
                Assert.Equal("当前节点 server 已保存并重连。", result);
            }
            finally
            {
                editor.Dispose();
                // Stops the core and clears the system proxy that the successful reconnect left
                // on.
                MelbeToService.Disconnect(paths, settings);
            }
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Depth-first: each control comes first, then all its descendants.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }
    }
}
