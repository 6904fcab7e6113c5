/*
 * Handles browser focus callbacks. Only OnTakeFocus acts: when the browser gives up focus, focus
 * moves to the URL text box.
 */
using System.Windows.Forms;

namespace CefSharp.WinForms.Welvefen
{
    internal class FocusHandler : IFocusHandler
    {
        private readonly ChromiumWebBrowser browser;
        private readonly ToolStripTextBox urlTextBox;

        public FocusHandler(ChromiumWebBrowser browser, ToolStripTextBox urlTextBox)
        {
            this.browser = browser;
            this.urlTextBox = urlTextBox;
        }

        public void OnGotFocus()
        {
        }

        public bool OnSetFocus(CefFocusSource source)
        {
            return false;
        }

        public void OnTakeFocus(bool next)
        {   
            // BeginInvoke queues Focus on the thread that owns the text box's control.
            urlTextBox.Control.BeginInvoke(new MethodInvoker(() => urlTextBox.Focus()));
        }
    }
}
