using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SplashScreen.Goldminer
{
    /// <summary>
    /// A borderless start-up form on a thread of its own, so it keeps drawing while Main blocks.
    /// Each SetReferencePoint moves the progress bar on by one of Main's three steps.
    /// </summary>
    public class SplashScreen : Form
    {
        private static SplashScreen m_form = null;
        private static Thread m_thread = null;
        private readonly Label m_status = new Label();
        private readonly ProgressBar m_progress = new ProgressBar();

        private SplashScreen()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            Size = new Size(400, 120);
            m_status.SetBounds(20, 30, 360, 30);
            m_progress.SetBounds(20, 70, 360, 20);
            m_progress.Maximum = 3;
            m_progress.Step = 1;
            Controls.Add(m_status);
            Controls.Add(m_progress);
        }

        public static void ShowSplashScreen()
        {
            if (null != m_form)
            {
                return;
            }
            // Mono marshals every WinForms synchronization context through one control, owned by
            // the first thread that makes one. It is made here on the calling thread, because the
            // splash thread ends when the splash closes and awaits would never resume.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ManualResetEvent shown = new ManualResetEvent(false);
            m_thread = new Thread(() =>
            {
                m_form = new SplashScreen();
                m_form.Shown += (sender, e) => shown.Set();
                Application.Run(m_form);
            });
            m_thread.IsBackground = true;
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
            shown.WaitOne();
        }

        public static void SetStatus(string status)
        {
            Call(frm => frm.m_status.Text = status);
        }

        public static void SetReferencePoint()
        {
            Call(frm => frm.m_progress.PerformStep());
        }

        /// <summary>
        /// Returns once the splash thread has ended. A second call does nothing.
        /// </summary>
        public static void CloseForm()
        {
            Call(frm => frm.Close());
            m_form = null;
            m_thread?.Join();
            m_thread = null;
        }

        private static void Call(Action<SplashScreen> action)
        {
            SplashScreen frm = m_form;
            if (null != frm)
            {
                frm.Invoke(action, frm);
            }
        }
    }
}
