/*
 * Implements IMenuHandler; OnBeforeContextMenu ignores its arguments and always returns false.
 */
using CefSharp;
using CefSharp.Internals;

namespace CefSharp.WinForms.Welvefen
{
    internal class MenuHandler : IMenuHandler
    {
        public bool OnBeforeContextMenu(IWebBrowser browser, IContextMenuParams parameters)
        {
            return false;
        }

        
    }
}
