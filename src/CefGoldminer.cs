using System;

namespace CefSharp.Goldminer
{
    public static class CefGoldminer
    {
        /// <summary>
        /// Initialises Cef; throws when that fails.
        /// </summary>
        public static void Init()
        {
            CefSettings settings = new CefSettings();
            if (!Cef.Initialize(settings))
            {
                throw new Exception("Cef initialize failed");
            }
        }
    }
}
