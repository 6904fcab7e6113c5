/*
 * Checks an update feed, downloads and applies any pending releases, and provides
 * install-lifecycle hooks. AppUpdateEntry stores the main form and feed address, then starts
 * UpdateApp without waiting for it. UpdateApp creates the UpdateManager from the stored address
 * only if none exists, and disposes and clears it when finished. CloseUpdateMgr disposes a manager
 * that is still held. Most On... hooks only log, but OnInitialInstall also runs update.exe to
 * create a shortcut.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Squirrel;
using System.Diagnostics;
using System.IO;
using CommonData.Goldminer;
using NLog;
using CefSharp.WinForms.Welvefen.Minimal;

namespace CefSharp.WinForms.Welvefen
{
    internal static class AppUpdate
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();
 
        /// <summary>
        /// Set only by AppUpdateEntry and read when UpdateApp creates the manager, so
        /// AppUpdateEntry must run first.
        /// </summary>
        private static string _update_url;
        /// <summary>
        /// Null whenever no update pass holds a manager; both UpdateApp and CloseUpdateMgr reset it
        /// to null after disposing.
        /// </summary>
        private static UpdateManager _update_mgr = null;
        private static SimpleBrowserForm _main_frm = null;


        public static async Task UpdateApp()
        {
            if (null == _update_mgr)
            {
                _update_mgr = new UpdateManager(_update_url,
                    packageId: CommonDefine.Package_ID);
            }

            UpdateInfo updateInfo = await _update_mgr.CheckForUpdate();
            if (updateInfo.ReleasesToApply.Any())
            {
                try
                {
                    // The ordering is lazy, so Count, the loop and DownloadReleases each enumerate
                    // it again in ascending version order.
                    var releases = updateInfo.ReleasesToApply.OrderBy(x => x.Version);
                    _log.Info("update version number: {0}", releases.Count());
                    foreach (var entry in releases)
                    {
                        _log.Info("update version {0}", entry.Version);
                    }

                    await _update_mgr.DownloadReleases(releases);
                    // Releases are downloaded first, then applied from the same UpdateInfo, then
                    // UpdateApp is awaited.
                    await _update_mgr.ApplyReleases(updateInfo);
                    await _update_mgr.UpdateApp(); //自我更新 
                    // Reached only if all three update steps succeed; any exception skips the tip
                    // script and the success log.
                    _main_frm.execUpdateTipScript();
                    _log.Info("The application has been updated");
                }
                catch (Exception ex)
                {
                    _log.Error("update error: {0}", ex.Message);
                }
            }
            else
            {
                _log.Info("No Updates are available at this time.");
            }
            // Runs after both branches and after a caught error, so the next UpdateApp call builds
            // a fresh manager.
            _update_mgr.Dispose();
            _update_mgr = null;
        }
        public static void OnAppUpdate(Version version)
        {
            _log.Info("onAppUpdate version {0}", version);
        }

        public static void OnInitialInstall(Version version)
        {
            _log.Info("enter OnInitialInstall");
            ExecUpdateCmd("--createShortcut welvefen.exe");
        }

        public static void OnFirstRun()
        {
            _log.Info("enter on first run");
        }

        public static void OnAppObsoleted()
        {
            _log.Info("enter on app obsoleted");
        }

        public static void OnAppUninstall(Version version)
        {
            _log.Info("enter OnAppUninstall");
        }

        public static void AppUpdateEntry(SimpleBrowserForm frm, string upgradeAddr)
        {
            _main_frm = frm;

            _update_url = upgradeAddr;
            _log.Info("update addr:{0}", upgradeAddr);
            // The returned task is discarded, so this method returns at once while the update
            // continues asynchronously.
            _ = UpdateApp();
        }

        private static void ExecUpdateCmd(string cmd)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string path = Path.Combine(localAppData, "Welvefen", "update.exe");
            _log.Info("update 路径：{0}", path);

            Process proc = null;
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = path;
            startInfo.Arguments = cmd;
            startInfo.UseShellExecute = false; //是否指定操作系统外壳进程启动程序
            // No shell and no console window, so the command runs invisibly.
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            try
            {
                proc = Process.Start(startInfo);
                // Disposing releases only this Process object's handle; the started update.exe
                // keeps running.
                proc.Dispose();
            }
            catch(Exception ex)
            {
                _log.Error("update命令执行失败：{0}", ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when no manager is held, so repeated calls are harmless.
        /// </summary>
        public static void CloseUpdateMgr()
        {
            if(null != _update_mgr)
            {
                _update_mgr.Dispose();
                _update_mgr = null;
            }
        }
    }
}
