using System;
using System.Drawing;
using System.Windows.Forms;

namespace CefSharp.WinForms.Welvefen.Minimal
{
    public class SimpleBrowserForm : Form
    {
        private readonly ChromiumWebBrowser browser;
        private readonly ToolStripTextBox urlTextBox = new ToolStripTextBox();

        /// <summary>
        /// Set by Main before the form shows; shown in the title when not null.
        /// </summary>
        public string version = null;

        public SimpleBrowserForm(string url)
        {
            Text = CommonData.Goldminer.CommonDefine.GOLDMINER;
            Size = new Size(1024, 768);

            urlTextBox.AutoSize = false;
            urlTextBox.Width = 600;
            // Set after the width: Mono lays out the box's text only when its font changes.
            urlTextBox.Font = Font;
            urlTextBox.KeyDown += (sender, e) =>
            {
                if (Keys.Enter == e.KeyCode)
                {
                    browser.Load(urlTextBox.Text);
                }
            };
            ToolStrip toolStrip = new ToolStrip();
            toolStrip.Items.Add(urlTextBox);

            browser = new ChromiumWebBrowser(url);
            browser.Dock = DockStyle.Fill;
            browser.FocusHandler = new FocusHandler(browser, urlTextBox);
            browser.MenuHandler = new MenuHandler();
            browser.AddressChanged += (sender, e) => urlTextBox.Text = e.Address;
            // Set before the box is made: under Mono, text first set while it is made does not show.
            urlTextBox.Text = url;

            Controls.Add(browser);
            Controls.Add(toolStrip);
        }

        /// <summary>
        /// The splash screen closes as the window is made: under Mono, a window made while the
        /// splash thread still reads X events can hang.
        /// </summary>
        protected override void CreateHandle()
        {
            SplashScreen.Goldminer.SplashScreen.CloseForm();
            base.CreateHandle();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (null != version)
            {
                Text += " " + version;
            }

            string upgradeAddr = UserConfig.Instance().upgradeAddr;
            if (upgradeAddr.Length > 0)
            {
                AppUpdate.AppUpdateEntry(this, upgradeAddr);
            }
        }

        /// <summary>
        /// Tells the page that an update is ready.
        /// </summary>
        public void execUpdateTipScript()
        {
            browser.ExecuteScriptAsync("updateTip()");
        }
    }
}
