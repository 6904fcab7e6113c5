/*
 * Starts the client: it loads settings through UserConfig, registers update hooks when an upgrade
 * address is set, and takes a machine-wide named mutex so only one client runs. A second launch
 * tries to bring the existing client window forward and exits. After that, it either launches the
 * local trade service executable or waits for a remote one, polling its ping URL over HTTP for up
 * to a minute. Once the service answers, a timer repeats that check every minute.
 * CefGoldminer.Init then runs and SimpleBrowserForm opens on the start address; each return and
 * the normal end call AppUpdate.CloseUpdateMgr.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Timers;
using System.Diagnostics;
using System.IO;
using System.Net;
using CommonData.Goldminer;
using Squirrel;
using SplashScreen.Goldminer;

using NLog;

using CefSharp.WinForms.Welvefen.Minimal;
using CefSharp.Goldminer;

namespace CefSharp.WinForms.Welvefen
{
    internal class Program
    {
        static string ADDR_CHECK = "http://localhost:8001/ping";
        static string ADDR_START = "http://localhost:8002/";

        /// <summary>
        /// The "Global\" prefix places the name in the machine-wide namespace, so a client running
        /// in another logon session also blocks this one.
        /// </summary>
        private const string GOLDMINER_MUTEX = @"Global\GoldMinerClient";
        /// <summary>
        /// Created owned by Main's thread. Every path after the single-instance check closes it
        /// before returning.
        /// </summary>
        static Mutex clientMutex = null;

        /// <summary>
        /// 60000 ms is used twice: as the upper bound on how long TradeSvrConnCheck keeps polling,
        /// and as the interval of the periodic check timer.
        /// </summary>
        private const int CHECK_TIME = 1000 * 60;   // 1分钟的时间检查交易程序状态
        /// <summary>
        /// Created once by TradeSvrCheckTimer. Its Elapsed handler runs on a thread-pool thread,
        /// not the UI thread.
        /// </summary>
        static System.Timers.Timer svrCheckTimer = null;
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// WinForms needs the UI thread in a single-threaded apartment for dialogs and the message
        /// loop.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // 初始化配置
            UserConfig userconf = UserConfig.Instance();

            // 升级相关代码自动注册升级事件
            if (userconf.upgradeAddr.Length > 0)
            {
                // These handlers are registered only when UserConfig supplies a non-empty upgrade
                // address. Squirrel calls them when the process is launched for an install or
                // update event.
                SquirrelAwareApp.HandleEvents(
                    AppUpdate.OnInitialInstall,
                    AppUpdate.OnAppUpdate
                );
            }
            else
            {
                log.Warn("upgrade addresss is empty");
            }

            //判断客户端是否正在运行
            bool createdNew = false;
            // When the name did not exist yet, this thread now owns the mutex. When createdNew is
            // false, another process created it and this call does not take ownership.
            clientMutex = new Mutex(true, GOLDMINER_MUTEX, out createdNew);
            if (!createdNew)
            {
                // If the existing window cannot be activated, that process is killed. This launch
                // still exits, so the user has to start the client again.
                ShowGoldminerWnd();
                log.Info("检查到有未退出的goldminer进程");
                AppUpdate.CloseUpdateMgr();
                return;
            }

            if (string.Empty != userconf.checkAddr)
            {
                ADDR_CHECK = @"http://" + userconf.checkAddr +@"/ping";
            }

            //显示启动窗口
            SplashScreen.Goldminer.SplashScreen.ShowSplashScreen();
            Thread.Sleep(1);
            SplashScreen.Goldminer.SplashScreen.SetStatus("正在加载终端服务...");
            SplashScreen.Goldminer.SplashScreen.SetReferencePoint();

            // 启动服务模块
            if (userconf.serverFlag)
            {
                // serverFlag is true by default, and for any START_SERV value other than "0". In
                // that case this client launches and supervises the service itself.
                if (TradeSvrStartAndCheck() != 0)
                {
                    SplashScreen.Goldminer.SplashScreen.CloseForm();
                    clientMutex.Close();
                    TopMostMessageBox.Show("启动交易服务失败，请检查本机网络是否正常或网络是否有限制", "系统错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    AppUpdate.CloseUpdateMgr();
                    return;
                }
            }
            else
            {
                // The remote case only waits up to CHECK_TIME for a 200 from ping. No periodic
                // check timer is started on this path.
                if (TradeSvrConnCheck(ADDR_CHECK) != 0)
                {
                    SplashScreen.Goldminer.SplashScreen.CloseForm();
                    clientMutex.Close();
                    TopMostMessageBox.Show("连接远程交易服务失败，请检查交易服务是否正常启动或网络是否有限制", "系统错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    AppUpdate.CloseUpdateMgr();
                    return;
                }
            }

            // 初始化GUI环境
            Thread.Sleep(1);
            SplashScreen.Goldminer.SplashScreen.SetStatus("正在加载终端窗口...");
            SplashScreen.Goldminer.SplashScreen.SetReferencePoint();
            try
            {
                CefGoldminer.Init();
            }
            catch (Exception ex)
            {
                clientMutex.Close();
                log.Error("终端初始化失败，原因：{0}", ex.Message);
                TopMostMessageBox.Show("终端初始化失败", "系统错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppUpdate.CloseUpdateMgr();
                return;
            }

            //显示画面
            Thread.Sleep(1);
            SplashScreen.Goldminer.SplashScreen.SetStatus("正在加载终端界面...");
            SplashScreen.Goldminer.SplashScreen.SetReferencePoint();

            if (string.Empty != userconf.startAddr)
            {
                ADDR_START = @"http://" + userconf.startAddr + @"/";
            }

            // ADDR_START must already hold its final value here, because the form receives it at
            // construction.
            SimpleBrowserForm browserForm = new SimpleBrowserForm(ADDR_START);
            //获取当前版本
            browserForm.version = GetClientVersion();
            // version is null when the base folder name contains no dash.
            log.Info("current version:{0}", browserForm.version);
            // Blocks until the browser form closes; the cleanup below runs only after that.
            Application.Run(browserForm);

            if (clientMutex != null) {
                clientMutex.Close();
            }
            AppUpdate.CloseUpdateMgr();
        }
        
        /// <summary>
        /// 获取当前客户端版本
        /// </summary>
        /// <returns></returns>
        private static String GetClientVersion() {
            String version = null;
            string currPath = AppDomain.CurrentDomain.BaseDirectory;
            log.Info("get client version current path:{0}",currPath);

            // BaseDirectory ends with a separator, so the last split element is empty and Length-2
            // is the folder name. For example "C:\x\app-1.2.3\" gives "app-1.2.3", and the text
            // after the first dash gives "1.2.3". With no dash the version stays null.
            string[] cPaths = currPath.Split(Path.DirectorySeparatorChar);
            string ver = cPaths[cPaths.Length-2];
            int index = ver.IndexOf("-");
            if (index != -1)
            {
                version = ver.Substring(index + 1);
            }
            return version;
        }

        /// <summary>
        /// The process-wide current directory is switched to SvrPath so the child, which gets no
        /// explicit WorkingDirectory, inherits it. The directory is restored on both success and
        /// launch failure. Returns null on any failure; a failure to set the directory is only
        /// logged, while launch failures also show a message box.
        /// </summary>
        private static Process SvrStart(string SvrPath, string SvrName)
        {
            Process svr = null;

            string currPath = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                Environment.CurrentDirectory = SvrPath;
            }
            catch (Exception ex)
            {
                log.Error("设置交易服务{0}的启动路径失败，原因：{1}，路径：{2}", SvrName, ex.Message, SvrPath);
                return null;
            }

            try
            {
                ProcessStartInfo pStartInfo = new ProcessStartInfo(Path.Combine(SvrPath, SvrName));
                pStartInfo.UseShellExecute = false;
                pStartInfo.WindowStyle = ProcessWindowStyle.Normal;
                pStartInfo.ErrorDialog = false;
                pStartInfo.CreateNoWindow = true;
                // With UseShellExecute false, EnvironmentVariables starts as a copy of this
                // process's environment. The added variable reaches only the child.
                pStartInfo.EnvironmentVariables["GIN_MODE"] = "release";

                svr = Process.Start(pStartInfo);
            }
            catch (Exception e)
            {
                Environment.CurrentDirectory = currPath;
                log.Error("启动交易服务失败，原因:{0} ", e.Message);
                MessageBox.Show("交易服务启动失败，请检查网络是否正常后再重启终端", "系统错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            Environment.CurrentDirectory = currPath;

            // The 100 ms pause lets a service that dies immediately be caught by HasExited. Later
            // crashes surface only through the HTTP ping check.
            Thread.Sleep(100);
            if (svr.HasExited || svr == null)
            {
                log.Error("启动交易服务失败，原因：交易服务已终止或启动失败");
                MessageBox.Show("交易服务启动后异常终止，请重启终端", "系统错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            log.Info("交易服务进程正常启动");
            return svr;
        }

        /// <summary>
        /// Returns 0 on success and -1 on failure. Leftover service processes are reused if the
        /// ping answers; otherwise every one of them is killed and a fresh service is started. For
        /// example, if two leftovers fail to answer for 60 s, both are killed, a new process starts
        /// and is pinged for up to another 60 s, so failure can take about two minutes.
        /// </summary>
        private static int TradeSvrStartAndCheck(bool blcheck = true)
        {
            int ret = 0;

            // 检查遗留服务进程是否正常运行
            Process[] oldserver = Process.GetProcessesByName(CommonDefine.TRADESERVERNAME);
            if (oldserver.Length > 0)
            {
                log.Info("检查到遗留服务进程，进程个数：{0}, 进程ID：{1}", oldserver.Length, oldserver[0].Id);

                // This call itself can block for up to CHECK_TIME.
                ret = TradeSvrConnCheck(ADDR_CHECK);
                if (0 == ret)
                {
                    log.Info("遗留服务进程正常运行，进程ID:");
                    TradeSvrCheckTimer();
                    return ret;
                }
                else
                {
                    foreach (Process p in oldserver)
                    {
                        log.Info("遗留服务进程不能正常运行，进程将被kill，进程ID：{0}", p.Id);
                        p.Kill();
                    }
                }
            }

            // 正常启动服务程序
            Process svrProcess = null;
            string svrPath = System.AppDomain.CurrentDomain.BaseDirectory;
            string svrFile = Path.Combine(svrPath, CommonDefine.TRADESERVERNAME + ".exe");
            log.Info("服务程序路径：" + svrFile);
            svrProcess = SvrStart(svrPath, CommonDefine.TRADESERVERNAME);
            if (null == svrProcess)
            {
                ret = -1;
                return ret;
            }

            log.Info("服务进程正常启动，进程ID：{0}", svrProcess.Id);
            
            // 检查是正常与服务干进行通信，可执行数据查询等
            if (blcheck)
            {
                ret = TradeSvrConnCheck(ADDR_CHECK);
            }

            if (0 == ret)
            {
                TradeSvrCheckTimer();
            }
            else
            {
                ret = -1;
            }

            return ret;
        }

        /// <summary>
        /// Calls HttpGet repeatedly until it returns 200 or the stopwatch passes CHECK_TIME, and
        /// returns 0 or -1. A host that never answers costs about one second per attempt, roughly
        /// 60 attempts. A refused connection fails fast, so attempts repeat with only a 1 ms sleep.
        /// </summary>
        private static int TradeSvrConnCheck(string Url)
        {
            int iRet = 0;

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            // Starts as 404, so the outcome counts as failure unless some request returns 200.
            int code = Convert.ToInt32(HttpStatusCode.NotFound);

            // The limit is checked before each attempt, so the last request may start near 60 s
            // and run up to one more second.
            while (stopWatch.ElapsedMilliseconds <= CHECK_TIME)
            {
                code = HttpGet(Url);
                // Only exactly 200 counts; any other success code keeps polling.
                if (code == Convert.ToInt32(HttpStatusCode.OK))
                {
                    break;
                }
                Thread.Sleep(1);
            }
            stopWatch.Stop();
            if (code != Convert.ToInt32(HttpStatusCode.OK))
            {
                iRet = -1;
            }

            if (iRet == 0)
            {
                log.Info("连接交易服务正常");
            }
            else
            {
                log.Error("连接交易服务失败");
            }

            return iRet;
        }
        
        /// <summary>
        /// Returns the response status code, or 404 on any exception. HttpWebRequest throws
        /// WebException for error statuses, so those also come back as 404 rather than their own
        /// code.
        /// </summary>
        private static int HttpGet(string Url)
        {
            int code = Convert.ToInt32(HttpStatusCode.NotFound);
            try
            {
                ///通过HttpWebRequest、 HttpWebResponse接收响应结果
                var request = (HttpWebRequest)WebRequest.Create(Url);
                request.Timeout = 1000;
                var response = (HttpWebResponse)request.GetResponse();
                code = Convert.ToInt32(response.StatusCode);
                // Closing releases the pooled connection. Repeated polling would otherwise exhaust
                // the per-host connection limit.
                response.Close();
            }
            catch(Exception e)
            {
                (e as WebException)?.Response?.Close();
                log.Warn("交易服务请求异常:" + e.Message);
            }
            return code;
        }

        /// <summary>
        /// Safe to call more than once: the timer and its handler are created only on the first
        /// call, and later calls re-enable the same timer. The handler is therefore never attached
        /// twice.
        /// </summary>
        private static void TradeSvrCheckTimer()
        {
            if (null == svrCheckTimer)
            {
                svrCheckTimer = new System.Timers.Timer(CHECK_TIME);
                svrCheckTimer.Elapsed += new ElapsedEventHandler(TradeSvrCheckFun);
            }
            svrCheckTimer.AutoReset = true;
            svrCheckTimer.Enabled = true;
            svrCheckTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread and can block for up to a minute. A failed check is only
        /// logged; the service is not restarted.
        /// </summary>
        private static void TradeSvrCheckFun(object sender, System.Timers.ElapsedEventArgs e)
        {
            int res = TradeSvrConnCheck(ADDR_CHECK);
            if (0 != res)
            {
                log.Info("系统检查到交易服务进程未及时给出响应");
            }
        }

        private static void ShowGoldminerWnd()
        {
            Process process = GetOldGoldminerProcess();
            if (null == process)
            {
                return;
            }

            ProcessWnd pw = new ProcessWnd();
            bool activated = pw.ActiveWnd(process.Id);
            if (false == activated)
            {
                process.Kill();
            }
        }

        /// <summary>
        /// Last throws InvalidOperationException on an empty array, which becomes null here.
        /// GetProcessesByName does not specify an order, so with several matches the chosen process
        /// is not defined by this code.
        /// </summary>
        private static Process GetOldGoldminerProcess()
        {
            Process[] processes = Process.GetProcessesByName(CommonDefine.GOLDMINER);
            try
            {
                return processes.Last();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
