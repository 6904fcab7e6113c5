// Stand-in for CefSharp: Chromium is a renderer and is not rebuilt here. It holds only what the
// launcher calls. The browser control fetches a page over HTTP and shows its text, and shows each
// script it is asked to run instead of running it.
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.Internals;

namespace CefSharp
{
    public interface IWebBrowser
    {
    }

    public interface IContextMenuParams
    {
    }

    public interface IMenuHandler
    {
        bool OnBeforeContextMenu(IWebBrowser browser, IContextMenuParams parameters);
    }

    public enum CefFocusSource
    {
        FocusSourceNavigation,
        FocusSourceSystem
    }

    public interface IFocusHandler
    {
        void OnGotFocus();
        bool OnSetFocus(CefFocusSource source);
        void OnTakeFocus(bool next);
    }

    public class CefSettings
    {
    }

    public static class Cef
    {
        private static bool initialized = false;

        /// <summary>
        /// As with Chromium, it can be initialised once per process: a second call gives false.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            if (initialized)
            {
                return false;
            }
            initialized = true;
            return true;
        }
    }
}

namespace CefSharp.Internals
{
    public class ContextMenuParams : IContextMenuParams
    {
    }
}

namespace CefSharp.WinForms
{
    public class AddressChangedEventArgs : EventArgs
    {
        public AddressChangedEventArgs(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
    }

    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly ContextMenuStrip menu = new ContextMenuStrip();

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
            menu.Items.Add("Reload", null, (sender, e) => Load(Address));
        }

        public string Address { get; private set; }
        public IFocusHandler FocusHandler { get; set; }
        public IMenuHandler MenuHandler { get; set; }
        public event EventHandler<AddressChangedEventArgs> AddressChanged;

        public void Load(string url)
        {
            Address = url;
            AddressChanged?.Invoke(this, new AddressChangedEventArgs(url));
            Task.Run(() => new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(url)).ContinueWith(task =>
            {
                string text = task.IsFaulted ? task.Exception.GetBaseException().Message
                    : Regex.Replace(task.Result, @"(\s*<[^>]*>\s*)+", Environment.NewLine).Trim();
                BeginInvoke(new Action(() =>
                {
                    Text = text;
                    TakeFocus(CefFocusSource.FocusSourceNavigation);
                }));
            });
        }

        public void ExecuteScriptAsync(string script)
        {
            BeginInvoke(new Action(() => Text += Environment.NewLine + "script: " + script));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Load(Address);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            TakeFocus(CefFocusSource.FocusSourceSystem);
            if (MouseButtons.Right == e.Button
                && (null == MenuHandler || MenuHandler.OnBeforeContextMenu(this, new ContextMenuParams())))
            {
                menu.Show(this, e.Location);
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            FocusHandler?.OnGotFocus();
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Every Tab press goes to OnTakeFocus here, while Chromium calls it only when Tab
            // leaves the page's first or last focusable element.
            if (Keys.Tab == (keyData & ~Keys.Shift) && null != FocusHandler)
            {
                FocusHandler.OnTakeFocus(Keys.Shift != (keyData & Keys.Shift));
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        private void TakeFocus(CefFocusSource source)
        {
            if (null == FocusHandler || !FocusHandler.OnSetFocus(source))
            {
                Focus();
            }
        }
    }
}
