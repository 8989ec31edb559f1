using System;
using System.IO;
using System.Reflection;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Blue Collar Trolls line editor page.
    ///
    /// The markup lives in Page.html and is compiled into the mod DLL as an embedded
    /// resource. {{NAV}} carries the shared mod strip and {{NAV_STYLE}} carries that
    /// strip's stylesheet.
    /// </summary>
    public static class Page
    {
        /// <summary>
        /// This must match the manifest name of the embedded Page.html, or Html serves the error
        /// page.
        /// </summary>
        private const string ResourceName = "BlueCollarTrolls.Page.html";

        private static string s_html;

        /// <summary>
        /// The complete page for the nav strip's "Blue Collar Trolls" button, with the navigation
        /// bar filled in. Loaded once, on first request.
        /// </summary>
        public static string Html
        {
            get
            {
                // The first result is cached, the error page included, so a failed read is not
                // retried.
                if (s_html != null) return s_html;
                try
                {
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                    {
                        if (stream == null) throw new InvalidOperationException("missing embedded resource " + ResourceName);
                        using (StreamReader reader = new StreamReader(stream)) s_html = reader.ReadToEnd();
                    }
                    s_html = s_html.Replace("{{NAV_STYLE}}", MyMods.Web.WebNav.Style).Replace("{{NAV}}", MyMods.Web.WebNav.Html("trolls"));
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogError($"[Blue Collar Trolls] The line editor page could not be read: {e.Message}");
                    // A self-contained page with inline styling, since the embedded markup could
                    // not be read.
                    s_html = "<!DOCTYPE html><html><body style='background:#14171b;color:#d6d9dd;" +
                             "font:13px Consolas,monospace;padding:20px'>The troll line editor could not " +
                             "be loaded. See the BepInEx log.</body></html>";
                }
                return s_html;
            }
        }
    }
}
