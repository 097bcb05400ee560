// Stand-in for CefSharp and CefSharp.WinForms (an embedded Chromium renderer, not rebuilt here).
// ChromiumWebBrowser is a plain Control: it loads its URL through the scheme handler factory that
// Cef.Initialize registered, raises LoadingStateChanged (loading, then loaded) and ResolveObject
// for "Legacy", keeps the page text in Content and records the scripts it is given. It runs no
// JavaScript.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp
{
    public interface IBrowser { }
    public interface IFrame { }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IResourceHandler
    {
        Stream Stream { get; }
        string MimeType { get; }
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public class ResourceHandler : IResourceHandler
    {
        public Stream Stream { get; private set; }
        public string MimeType { get; private set; }

        public static IResourceHandler FromStream(Stream stream, string mimeType) => new ResourceHandler { Stream = stream, MimeType = mimeType };

        /// <summary>
        /// Knows six kinds of file; CefSharp's ResourceHandler maps many more extensions, so an
        /// extension such as "gif" gives application/octet-stream in this stub but an image type
        /// there.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            switch ((extension ?? "").TrimStart('.').ToLowerInvariant())
            {
                case "html": case "htm": return "text/html";
                case "js": return "text/javascript";
                case "css": return "text/css";
                case "json": return "application/json";
                case "png": return "image/png";
                case "svg": return "image/svg+xml";
                default: return "application/octet-stream";
            }
        }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public abstract class CefSettingsBase
    {
        public string BrowserSubprocessPath { get; set; }
        public string RootCachePath { get; set; }
        public string CachePath { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
        internal readonly List<CefCustomScheme> Schemes = new List<CefCustomScheme>();

        public void RegisterScheme(CefCustomScheme scheme) => Schemes.Add(scheme);
        public void DisableGpuAcceleration() => CefCommandLineArgs["disable-gpu"] = "1";
    }

    public static class Cef
    {
        internal static CefSettingsBase Settings;

        public static bool? IsInitialized { get; private set; }

        /// <summary>
        /// Only keeps the settings for Load to find scheme factories, and returns true each time it
        /// is called; CefSharp starts the Chromium runtime here and allows only one initialization
        /// per process.
        /// </summary>
        public static bool Initialize(CefSettingsBase settings)
        {
            Settings = settings;
            IsInitialized = true;
            return true;
        }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading) { IsLoading = isLoading; }
        public bool IsLoading { get; }
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    public class JavascriptBindingEventArgs : EventArgs
    {
        public JavascriptBindingEventArgs(IJavascriptObjectRepository repository, string name) { ObjectRepository = repository; ObjectName = name; }
        public IJavascriptObjectRepository ObjectRepository { get; }
        public string ObjectName { get; }
    }

    public interface IJavascriptObjectRepository
    {
        JavascriptBindingSettings Settings { get; }
        event EventHandler<JavascriptBindingEventArgs> ResolveObject;
        void Register(string name, object objectToBind, bool isAsync = false, object options = null);
        bool IsBound(string name);
    }

    internal class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        internal readonly Dictionary<string, object> Objects = new Dictionary<string, object>();
        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();
        public event EventHandler<JavascriptBindingEventArgs> ResolveObject;

        /// <summary>
        /// isAsync and options are ignored, and a name registered again replaces its object,
        /// whereas CefSharp throws ArgumentException for a name that is already bound.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync = false, object options = null) => Objects[name] = objectToBind;
        public bool IsBound(string name) => Objects.ContainsKey(name);
        internal void Resolve(string name) => ResolveObject?.Invoke(this, new JavascriptBindingEventArgs(this, name));
    }

    internal class Request : IRequest
    {
        public string Url { get; set; }
    }
}

namespace CefSharp.WinForms
{
    public class CefSettings : CefSettingsBase { }

    public class ChromiumWebBrowser : Control, IBrowser, IFrame
    {
        private readonly JavascriptObjectRepository repository = new JavascriptObjectRepository();

        public ChromiumWebBrowser(string address) { Address = address; }

        public string Address { get; private set; }
        /// <summary>The text of the page last loaded, null when nothing served it.</summary>
        public string Content { get; private set; }
        public List<string> Scripts { get; } = new List<string>();
        public bool DevToolsShown { get; private set; }
        public IJavascriptObjectRepository JavascriptObjectRepository => repository;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Load(Address);
        }

        public void Load(string url)
        {
            Address = url;
            if (!IsHandleCreated) return;
            Task.Run(() =>
            {
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
                string scheme = url.Split(':')[0];
                var factory = Cef.Settings?.Schemes.Find(s => s.SchemeName == scheme)?.SchemeHandlerFactory;
                var stream = factory?.Create(this, this, scheme, new Request { Url = url })?.Stream;
                Content = stream == null ? null : new StreamReader(stream).ReadToEnd();
                if (repository.Settings.LegacyBindingEnabled && !repository.IsBound("host")) repository.Resolve("Legacy");
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
                BeginInvoke((Action)Invalidate);
            });
        }

        /// <summary>
        /// Only adds the text to Scripts; CefSharp runs the script in the page's main frame.
        /// </summary>
        public void ExecuteScriptAsync(string script)
        {
            lock (Scripts) Scripts.Add(script);
        }

        /// <summary>
        /// Only sets the flag; CefSharp opens a DevTools window.
        /// </summary>
        public void ShowDevTools() => DevToolsShown = true;

        /// <summary>Shows the address and whether a page was served, in place of rendering it.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = Address + Environment.NewLine + (Content == null ? "(no page)" : $"page of {Content.Length} characters loaded");
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor, TextFormatFlags.Left);
        }
    }
}
