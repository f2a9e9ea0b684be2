// Stand-in for CefSharp, whose Chromium browser is not served here and can't run under Mono.
// A plain control in place of the portal page: it keeps each script it is given, in order,
// and shows them as its text. It runs none of them.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : TextBox
    {
        public readonly List<string> Scripts = new List<string>();

        public ChromiumWebBrowser()
        {
            Multiline = true;
            ReadOnly = true;
        }
    }
}

namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        public static void ExecuteScriptAsync(this WinForms.ChromiumWebBrowser browser, string script)
        {
            browser.Scripts.Add(script);
            browser.AppendText(script + Environment.NewLine);
        }
    }
}
