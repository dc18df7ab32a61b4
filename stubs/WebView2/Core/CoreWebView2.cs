// Stand-in for the Microsoft.Web.WebView2.Core assembly, which needs Windows and the Edge WebView2
// Runtime. It holds only what src/Trial-Build.cs uses: requests are served in-process by the
// WebResourceRequested handlers, with no browser and no network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext
    {
        Document
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
        }

        public string UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(
            string browserExecutableFolder = null,
            string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            // Unlike the real CreateAsync, which picks a default folder when userDataFolder is
            // null, this stub passes null straight to Directory.CreateDirectory, which throws.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(
            Stream content,
            int statusCode,
            string reasonPhrase,
            string headers)
        {
            // The status code, reason phrase and headers are ignored here, whereas the real
            // response carries them.
            return new CoreWebView2WebResourceResponse(content);
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content)
        {
            Content = content;
        }

        public Stream Content { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> filters =
            new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        private readonly Action<string> show;

        // The WinForms control hands in how a page's text is shown.
        internal CoreWebView2(CoreWebView2Environment environment, Action<string> show)
        {
            Environment = environment;
            this.show = show;
        }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public CoreWebView2Environment Environment { get; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            // '*' matches any run of characters; everything else is literal.
            var pattern = "^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$";
            filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(new Regex(pattern), resourceContext));
        }

        /// <summary>
        /// The real Navigate is asynchronous and can load from the network. Here a matching handler
        /// runs before the call returns, and an unmatched address shows empty text.
        /// </summary>
        public void Navigate(string uri)
        {
            var args = new CoreWebView2WebResourceRequestedEventArgs();
            // A navigation is a document request; with no network, only a handler can answer it.
            if (filters.Any(f => f.Value == CoreWebView2WebResourceContext.Document && f.Key.IsMatch(uri)))
            {
                WebResourceRequested?.Invoke(this, args);
            }
            var text = "";
            if (args.Response != null)
            {
                using (var reader = new StreamReader(args.Response.Content))
                {
                    text = reader.ReadToEnd();
                }
            }
            show(text);
        }
    }
}
