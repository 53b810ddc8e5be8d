// Stands in for the Windows browser engine behind System.Windows.Forms.WebBrowser, for running the
// program under Mono. With MONO_BROWSER_ENGINE=webkit, Mono's WebBrowser loads the assembly
// "mono-webkit" and creates this class. It loads file pages (and their iframes and scripts) with
// AngleSharp.Js (Jint), gives page script window.external = the WebBrowser's ObjectForScripting, and
// raises the load events behind Navigating/Navigated/DocumentCompleted. It draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Exception = System.Exception;
using AngleSharp;
using AngleSharp.Html.Dom;
using AngleSharp.Io;
using AngleSharp.Scripting;
using Jint;
using Jint.Native;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;
using Dom = AngleSharp.Dom;

namespace Mono.WebKit {
  public class WebBrowser : IWebBrowser, INavigation {
    IntPtr handle;
    Control control;
    IBrowsingContext context;
    internal JsScriptingService Js;
    Document document;
    readonly Dictionary<int, Timer> timers = new Dictionary<int, Timer>();
    int lastTimer;
    internal bool DeferFrames;

    public bool Load(IntPtr handle, int width, int height) {
      this.handle = handle;
      Js = new JsScriptingService();
      Js.External["__wk"] = new Host(this);
      context = BrowsingContext.New(Configuration.Default.With(new FileRequester(this))
        .WithDefaultLoader(new LoaderOptions { IsResourceLoadingEnabled = true }).With(Js));
      return true;
    }

    Control Owner => control ?? (control = Control.FromHandle(handle));

    // Mono's WebBrowser.Navigate calls this on the UI thread. The page loads later from the message
    // loop (as on Windows, Navigate returns before the page is there): a test needs Application.Run
    // or Application.DoEvents before DocumentCompleted fires.
    public void Go(string url) => Owner.BeginInvoke((MethodInvoker) (() => Open(ToUrl(url))));
    public void Go(string url, LoadFlags flags) => Go(url);

    void Open(string url) {
      foreach(Timer t in timers.Values) t.Dispose();
      timers.Clear();
      document = null;
      LoadStarted?.Invoke(this, new LoadStartedEventArgs(url, ""));
      LoadCommited?.Invoke(this, new LoadCommitedEventArgs(url));
      Js.External["external"] = (Owner as System.Windows.Forms.WebBrowser)?.ObjectForScripting;
      try {
        // Only file: URLs are served, from memory, so the load (scripts too) completes on this thread.
        Dom.IDocument doc = context.OpenAsync(url).GetAwaiter().GetResult();
        if(document == null || document.Doc != doc) SetDocument(doc);
        DeferFrames = false;
        // As in a browser, iframes load after their page's script has run (see FileRequester).
        foreach(Dom.IElement frame in doc.QuerySelectorAll("iframe[src]")) {
          string src = frame.GetAttribute("src");
          frame.SetAttribute("src", "about:blank");
          frame.SetAttribute("src", src);
        }
      }
      catch(Exception e) { Console.Error.WriteLine("mono-webkit: loading " + url + " failed: " + e); }
      DeferFrames = false;
      LoadFinished?.Invoke(this, new LoadFinishedEventArgs(url));
    }

    // Called as soon as the top page starts running script: like Windows, WebBrowser.Document is
    // then usable from C# while the page (and its iframes) still load and call window.external.
    internal void SetDocument(Dom.IDocument doc) {
      document = new Document(this, doc, null);
      DeferFrames = true;
      typeof(WebBrowserBase).GetField("documentReady", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(Owner, true);
    }

    internal bool IsTop(Dom.IDocument doc) => doc.Context == context;

    internal int SetTimer(JsValue fn, double ms, bool repeat) {
      int id = ++lastTimer;
      Timer t = new Timer { Interval = Math.Max(1, (int) ms) };
      timers[id] = t;
      t.Tick += (s, e) => {
        if(!repeat) ClearTimer(id);
        try { fn.Call(); }
        catch(Exception x) { Console.Error.WriteLine("mono-webkit: timer script error: " + x.Message); }
      };
      t.Start();
      return id;
    }

    internal void ClearTimer(int id) {
      if(timers.TryGetValue(id, out Timer t)) { t.Dispose(); timers.Remove(id); }
    }

    // The program passes paths such as "/dir/net48\WebUI\en\main.html" or file URLs, either with a
    // "?query" that Mono's Uri may have escaped into the path.
    static string ToUrl(string s) {
      if(s.Contains("://") && !s.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return s;
      string query = "";
      if(s.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) {
        Uri u = new Uri(s);
        s = u.LocalPath;
        query = u.Query;
      }
      s = s.Replace('\\', '/');
      int q = s.IndexOf('?');
      if(q >= 0) { query = s.Substring(q); s = s.Substring(0, q); }
      return new Uri(Path.GetFullPath(s)).AbsoluteUri + query;
    }

    public bool Initialized => true;
    public IWindow Window => throw new NotSupportedException();
    public IDocument Document => document;
    public bool Offline { get; set; }
    public INavigation Navigation => this;
    public void Shutdown() { foreach(Timer t in timers.Values) t.Dispose(); timers.Clear(); }
    public void FocusIn(FocusOption focus) { }
    public void FocusOut() { }
    public void Activate() { }
    public void Deactivate() { }
    public void Resize(int width, int height) { }
    public void Render(byte[] data) => throw new NotSupportedException();
    public void Render(string html) => throw new NotSupportedException();
    public void Render(string html, string uri, string contentType) => throw new NotSupportedException();
    public void ExecuteScript(string script) => throw new NotSupportedException();

    public bool CanGoBack => false;
    public bool CanGoForward => false;
    public int HistoryCount => 0;
    public bool Back() => false;
    public bool Forward() => false;
    public void Home() { }
    // Mono's Control.OnEnabledChanged calls WebBrowser.Refresh (drop the document, reload), so every
    // modal dialog (MessageBox) would reload the page; on Windows that only repaints, and the program
    // never reloads a page: the page stays.
    public void Reload() { typeof(WebBrowserBase).GetField("documentReady", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(Owner, document != null); }
    public void Reload(ReloadOption option) => Reload();
    public void Stop() { }
    public void Go(int index) { }
    public void Go(int index, bool relative) { }

    public event LoadStartedEventHandler LoadStarted;
    public event LoadCommitedEventHandler LoadCommited;
    public event LoadFinishedEventHandler LoadFinished;
    public event NodeEventHandler KeyDown { add { } remove { } }
    public event NodeEventHandler KeyPress { add { } remove { } }
    public event NodeEventHandler KeyUp { add { } remove { } }
    public event NodeEventHandler MouseClick { add { } remove { } }
    public event NodeEventHandler MouseDoubleClick { add { } remove { } }
    public event NodeEventHandler MouseDown { add { } remove { } }
    public event NodeEventHandler MouseEnter { add { } remove { } }
    public event NodeEventHandler MouseLeave { add { } remove { } }
    public event NodeEventHandler MouseMove { add { } remove { } }
    public event NodeEventHandler MouseUp { add { } remove { } }
    public event EventHandler Focus { add { } remove { } }
    public event CreateNewWindowEventHandler CreateNewWindow { add { } remove { } }
    public event AlertEventHandler Alert { add { } remove { } }
    public event ProgressChangedEventHandler ProgressChanged { add { } remove { } }
    public event StatusChangedEventHandler StatusChanged { add { } remove { } }
    public event SecurityChangedEventHandler SecurityChanged { add { } remove { } }
    public event ContextMenuEventHandler ContextMenuShown { add { } remove { } }
    public event NavigationRequestedEventHandler NavigationRequested { add { } remove { } }
  }

  // What each page's first script (Boot below) reaches as __wk.
  public class Host {
    readonly WebBrowser browser;
    internal Host(WebBrowser browser) { this.browser = browser; }

    public void Boot(object doc) {
      if(browser.IsTop((Dom.IDocument) doc)) browser.SetDocument((Dom.IDocument) doc);
    }
    public void Error(string message) => Console.Error.WriteLine("mono-webkit: script error: " + message);
    public int Timer(JsValue fn, double ms, bool repeat) => browser.SetTimer(fn, ms, repeat);
    public void Clear(double id) => browser.ClearTimer((int) id);
    public JsValue Frame(object iframe) => WindowOf(((IHtmlInlineFrameElement) iframe).ContentDocument);
    public JsValue Parent(object doc) => WindowOf(((Dom.IDocument) doc).Context.Parent?.Active);
    public JsValue Top(object doc) {
      IBrowsingContext c = ((Dom.IDocument) doc).Context;
      while(c.Parent != null) c = c.Parent;
      return WindowOf(c.Active);
    }
    JsValue WindowOf(Dom.IDocument doc) => doc == null ? JsValue.Undefined : browser.Js.GetOrCreateJint(doc).GetValue("window");
  }

  // Serves file: URLs from disk, query ignored. Each HTML page gets the Boot script first, on its first
  // line so that error line numbers stay right: timers on the UI thread, inline on... attributes,
  // innerText, iframe contentWindow, window.frames/parent/top, errors logged to stderr.
  class FileRequester : BaseRequester {
    readonly WebBrowser browser;
    internal FileRequester(WebBrowser browser) { this.browser = browser; }

    const string Boot = @"<script>(function (w, d, k) {
  k.Boot(d);
  w.addEventListener('error', function (e) { k.Error(d.URL + ': ' + e.message); });
  function timer(repeat) {
    return function (f, ms) {
      var a = [].slice.call(arguments, 2);
      return k.Timer(function () { typeof f == 'function' ? f.apply(w, a) : w.eval(f); }, ms || 0, repeat);
    };
  }
  w.setTimeout = timer(false); w.setInterval = timer(true);
  w.clearTimeout = w.clearInterval = function (id) { k.Clear(id || 0); };
  function inline(n, name, self, e) {
    var c = n.getAttribute && n.getAttribute(name);
    if (c) try { if (new Function('event', c).call(self, e) === false) e.preventDefault(); } catch (x) { k.Error(d.URL + ': ' + x); }
  }
  /* AngleSharp's click() checks no box */ d.addEventListener('click', function (e) { var t = e.target; if (t.tagName == 'INPUT' && (t.type == 'checkbox' || t.type == 'radio')) t.checked = t.type == 'radio' || !t.checked; }, true);
  ['click', 'dblclick', 'change', 'input', 'submit', 'focus', 'blur', 'keydown', 'keyup', 'keypress',
   'mousedown', 'mouseup', 'mousemove', 'mouseover', 'mouseout'].forEach(function (t) {
    d.addEventListener(t, function (e) { for (var n = e.target; n && n !== d; n = n.parentNode) inline(n, 'on' + t, n, e); }, true);
  });
  w.addEventListener('load', function (e) { if (d.body) inline(d.body, 'onload', w, e); });
  function prop(o, name, get, set) { Object.defineProperty(o, name, { get: get, set: set, configurable: true }); }
  prop(EventTarget.prototype, 'innerText', function () { return this.textContent; }, function (v) { this.textContent = v; });
  prop(HTMLIFrameElement.prototype, 'contentWindow', function () { return k.Frame(this); });
  prop(w, 'frames', function () {
    var a = [], l = d.getElementsByTagName('iframe');
    for (var i = 0; i < l.length; i++) { a.push(l[i].contentWindow); if (l[i].name) a[l[i].name] = a[i]; if (l[i].id) a[l[i].id] = a[i]; }
    return a;
  });
  var p = k.Parent(d);
  if (p) { prop(w, 'parent', function () { return p; }); prop(w, 'top', function () { return k.Top(d); }); }
  var s = d.getElementsByTagName('script'); s[s.length - 1].parentNode.removeChild(s[s.length - 1]);
})(window, document, __wk);</script>";

    public override bool SupportsProtocol(string protocol) => protocol == "file";

    protected override Task<IResponse> PerformRequestAsync(Request request, CancellationToken cancel) {
      string path = "/" + Uri.UnescapeDataString(request.Address.Path).TrimStart('/');
      DefaultResponse r = new DefaultResponse { Address = request.Address, StatusCode = System.Net.HttpStatusCode.NotFound };
      r.Headers = new Dictionary<string, string> {
        { HeaderNames.ContentType, path.EndsWith(".js") ? "text/javascript" : path.EndsWith(".css") ? "text/css" : "text/html" }
      };
      try {
        bool isHtml = path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".htm", StringComparison.OrdinalIgnoreCase);
        // While the top page is parsed, its iframes get an empty page; WebBrowser.Open loads them after.
        byte[] data = isHtml && browser.DeferFrames ? new byte[0] : File.ReadAllBytes(path);
        if(isHtml && data.Length > 0) {
          string html = Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
          Match doctype = Regex.Match(html, @"^\s*<!doctype[^>]*>", RegexOptions.IgnoreCase);
          data = Encoding.UTF8.GetBytes(html.Insert(doctype.Length, Boot.Replace("\r", "").Replace("\n", " ")));
        }
        r.Content = new MemoryStream(data);
        r.StatusCode = System.Net.HttpStatusCode.OK;
      }
      catch(Exception e) {
        Console.Error.WriteLine("mono-webkit: cannot read " + path + ": " + e.Message);
        r.Content = new MemoryStream();
      }
      return Task.FromResult<IResponse>(r);
    }
  }
}
