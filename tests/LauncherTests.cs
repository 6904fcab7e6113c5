using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CefSharp.WinForms;
using CefSharp.WinForms.Welvefen;
using CefSharp.WinForms.Welvefen.Minimal;
using CommonData.Goldminer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welvefen.Tests
{
    /// <summary>
    /// Runs serially: tests rewrite the ini, start and kill the trade service, and change an
    /// environment variable.
    /// </summary>
    public class LauncherTests
    {
        private class ReadConfig : UserConfig
        {
            public ReadConfig()
            {
                ReadIni();
            }
        }

        [Fact]
        public void ConfigIsReadFromTheIniBesideTheProgram()
        {
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "goldminer.ini");
            // Restored in finally so the test values never outlive a failed assertion.
            string shipped = File.ReadAllText(ini);
            try
            {
                // Mixed-case names, a padded value, an empty START_ADDR and no quote key: expect
                // the trimmed value, both defaults, and '0' read as false.
                File.WriteAllText(ini, "[server]\ncheck_addr =  trade-host:9001 \nSTART_ADDR=\n[CLIENT]\nSTART_SERV= 0\nUPGRADE_ADDR=feed\n");
                UserConfig conf = new ReadConfig();
                Assert.Equal("trade-host:9001", conf.checkAddr);
                Assert.Equal("localhost:8002", conf.startAddr);
                Assert.Equal("quote-server.example", conf.quoteAddr);
                Assert.False(conf.serverFlag);
                Assert.Equal("feed", conf.upgradeAddr);
            }
            finally
            {
                File.WriteAllText(ini, shipped);
            }
        }

        [Fact]
        public void TradeServiceIsStartedThenReusedAndCheckedEveryMinute()
        {
            MethodInfo startAndCheck = typeof(Program).GetMethod("TradeSvrStartAndCheck", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // Called by reflection; the repeated call must reuse the running service, so
                // Single() holds and the Id stays the same.
                Assert.Equal(0, startAndCheck.Invoke(null, new object[] { true }));
                int started = Process.GetProcessesByName(CommonDefine.TRADESERVERNAME).Single().Id;

                Assert.Equal(0, startAndCheck.Invoke(null, new object[] { true }));
                Assert.Equal(started, Process.GetProcessesByName(CommonDefine.TRADESERVERNAME).Single().Id);

                // 60000 ms is one minute; the timer is stopped so it cannot fire during later
                // tests.
                var timer = (System.Timers.Timer)typeof(Program).GetField("svrCheckTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.True(timer.Enabled);
                Assert.Equal(60000, timer.Interval);
                timer.Stop();
            }
            finally
            {
                // WaitForExit keeps a dying instance out of the next test's Single().
                foreach (Process p in Process.GetProcessesByName(CommonDefine.TRADESERVERNAME))
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
        }

        [Fact]
        public void WindowShowsThePageAndVersionAndHandsFocusToTheAddressBox()
        {
            using (HttpListener page = ServePage())
            using (SimpleBrowserForm form = new SimpleBrowserForm(page.Prefixes.Single()) { version = "1.2.3" })
            {
                form.Show();
                ChromiumWebBrowser browser = form.Controls.OfType<ChromiumWebBrowser>().Single();
                ToolStripTextBox urlTextBox = form.Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripTextBox>().Single();
                // The page text is posted back with BeginInvoke, so messages must be pumped before
                // it shows.
                PumpUntil(() => browser.Text.Contains("the page"));

                Assert.EndsWith(" 1.2.3", form.Text);
                Assert.Equal(page.Prefixes.Single(), urlTextBox.Text);
                // Returning false keeps the browser's context menu closed.
                Assert.False(browser.MenuHandler.OnBeforeContextMenu(browser, null));
                // Tabbing forward out of the browser should reach the address box.
                browser.FocusHandler.OnTakeFocus(true);
                PumpUntil(() => urlTextBox.Focused);
            }
        }

        [Fact]
        public void UpdateUnpacksTheNewerPackageAndTellsThePage()
        {
            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string feed = Path.Combine(temp, "feed");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
            Directory.CreateDirectory(feed);
            string package = Path.Combine(feed, "Welvefen-1.3.0-full.nupkg");
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("lib/net45/app.txt").Open()))
            {
                writer.Write("new");
            }
            // Upper-case hex without dashes, the checksum form the RELEASES lines use.
            string sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(File.ReadAllBytes(package))).Replace("-", "");

            using (HttpListener page = ServePage())
            using (SimpleBrowserForm form = new SimpleBrowserForm(page.Prefixes.Single()))
            {
                form.Show();
                ChromiumWebBrowser browser = form.Controls.OfType<ChromiumWebBrowser>().Single();
                PumpUntil(() => browser.Text.Contains("the page"));

                // This checksum does not match the package, so no update tip may appear.
                File.WriteAllText(Path.Combine(feed, "RELEASES"), new string('0', 40) + " Welvefen-1.3.0-full.nupkg 100\n");
                FieldInfo manager = typeof(AppUpdate).GetField("_update_mgr", BindingFlags.NonPublic | BindingFlags.Static);
                AppUpdate.AppUpdateEntry(form, feed);
                // _update_mgr returning to null ends the attempt; DoEvents then runs any pending
                // BeginInvoke calls.
                PumpUntil(() => null == manager.GetValue(null));
                Application.DoEvents();
                Assert.DoesNotContain("updateTip()", browser.Text);

                File.WriteAllText(Path.Combine(feed, "RELEASES"), sha1 + " Welvefen-1.3.0-full.nupkg 100\n");
                AppUpdate.AppUpdateEntry(form, feed);
                PumpUntil(() => browser.Text.Contains("updateTip()"));
            }
            string root = Path.Combine(temp, CommonDefine.Package_ID);
            // Files under lib/net45 land directly in app-1.3.0.
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "app-1.3.0", "app.txt")));
            Assert.Contains("Welvefen-1.3.0-full.nupkg", File.ReadAllText(Path.Combine(root, "packages", "RELEASES")));
            Directory.Delete(temp, true);
        }

        private static HttpListener ServePage()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + new Random().Next(20000, 40000) + "/");
            listener.Start();
            // Background thread so it cannot keep the process alive; GetContext throws once the
            // listener is disposed, which ends the loop.
            new Thread(() =>
            {
                byte[] body = Encoding.UTF8.GetBytes("<html><head><title>Trade</title></head><body>the page</body></html>");
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                // Fails after ten seconds instead of hanging the run.
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
