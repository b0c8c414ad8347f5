using System;
using System.Collections.Generic;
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
                Label status = controls.OfType<Label>().Single(l => l.Text == "未连接");
                controls.OfType<TextBox>().Single().Text = "SOMECODE";
                controls.OfType<Button>().Single(b => b.Text == "激活").PerformClick();
                DateTime deadline = DateTime.Now.AddSeconds(20);
                while (status.Text == "未连接" && DateTime.Now < deadline) Application.DoEvents();
                Assert.Equal("激活码无效", status.Text);
                Assert.Equal(System.Drawing.Color.FromArgb(239, 83, 80), status.ForeColor);
            }
        }

        private static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }
    }
}
