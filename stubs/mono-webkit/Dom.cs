// Stands in for the Windows browser engine behind System.Windows.Forms.WebBrowser, for running the
// program under Mono: the document and element objects Mono's HtmlDocument and HtmlElement wrap,
// over AngleSharp's DOM. Only what those wrappers call on the program's paths works; the rest
// throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.Globalization;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Mono.WebBrowser.DOM;
using Dom = AngleSharp.Dom;

namespace Mono.WebKit {
  public abstract class Node : INode {
    internal readonly WebBrowser Browser;
    readonly Dom.INode node;
    protected Node(WebBrowser browser, Dom.INode node) { Browser = browser; this.node = node; }

    public override bool Equals(object obj) => obj is Node n && n.node == node;
    public override int GetHashCode() => node.GetHashCode();

    public abstract IDocument Owner { get; }
    public IAttributeCollection Attributes => throw new NotSupportedException();
    public INodeList ChildNodes => throw new NotSupportedException();
    public INode FirstChild => throw new NotSupportedException();
    public INode LastChild => throw new NotSupportedException();
    public string LocalName => node.NodeName.ToLowerInvariant();
    public INode Next => throw new NotSupportedException();
    public INode Parent => throw new NotSupportedException();
    public INode Previous => throw new NotSupportedException();
    public NodeType Type => throw new NotSupportedException();
    public string Value { get => node.NodeValue; set => node.NodeValue = value; }
    public IntPtr AccessibleObject => throw new NotSupportedException();
    public INode InsertBefore(INode newChild, INode refChild) => throw new NotSupportedException();
    public INode ReplaceChild(INode newChild, INode oldChild) => throw new NotSupportedException();
    public INode RemoveChild(INode child) => throw new NotSupportedException();
    public INode AppendChild(INode child) => throw new NotSupportedException();
    public void FireEvent(string eventName) => throw new NotSupportedException();
    /// <summary>
    /// Handlers are accepted and dropped, here and in the events below, so no DOM event ever
    /// reaches them; a browser engine calls them when the event fires.
    /// </summary>
    public void AttachEventHandler(string eventName, EventHandler handler) { }
    public void DetachEventHandler(string eventName, EventHandler handler) { }
    public void AttachEventHandler(string eventName, Delegate handler) { }
    public void DetachEventHandler(string eventName, Delegate handler) { }
    public event NodeEventHandler Click { add { } remove { } }
    public event NodeEventHandler DoubleClick { add { } remove { } }
    public event NodeEventHandler KeyDown { add { } remove { } }
    public event NodeEventHandler KeyPress { add { } remove { } }
    public event NodeEventHandler KeyUp { add { } remove { } }
    public event NodeEventHandler MouseDown { add { } remove { } }
    public event NodeEventHandler MouseEnter { add { } remove { } }
    public event NodeEventHandler MouseLeave { add { } remove { } }
    public event NodeEventHandler MouseMove { add { } remove { } }
    public event NodeEventHandler MouseOver { add { } remove { } }
    public event NodeEventHandler MouseUp { add { } remove { } }
    public event NodeEventHandler OnFocus { add { } remove { } }
    public event NodeEventHandler OnBlur { add { } remove { } }
  }

  // A page's document. Mono's HtmlElement.InvokeMember sends its call to the element's Owner, so the
  // Owner of an element is a Document bound to that element: its InvokeScript calls the element's
  // member (e.g. click) instead of a global function.
  public class Document : Node, IDocument {
    internal readonly Dom.IDocument Doc;
    readonly Dom.IElement target;

    internal Document(WebBrowser browser, Dom.IDocument doc, Dom.IElement target) : base(browser, doc) {
      Doc = doc;
      this.target = target;
    }

    internal Element Wrap(Dom.IElement e) => e == null ? null : new Element(Browser, e);

    public override IDocument Owner => this;
    public string Url => Doc.Url;
    public string Title { get => Doc.Title; set => Doc.Title = value; }
    public IElement Body => Wrap(Doc.Body);
    public IElement DocumentElement => Wrap(Doc.DocumentElement);
    public IElement GetElementById(string id) => Wrap(Doc.GetElementById(id));

    // Mono's HtmlDocument.InvokeScript(name, args) sends "eval ('name(a1,a2)');": strings wrapped in
    // double quotes without escaping, other values by ToString() (so true arrives as True).
    public string InvokeScript(string script) {
      try {
        string call = script.Trim();
        if(call.StartsWith("eval ('") && call.EndsWith("');")) call = call.Substring(7, call.Length - 10);
        int open = call.IndexOf('(');
        string name = call.Substring(0, open).Trim();
        string argText = call.Substring(open + 1, call.LastIndexOf(')') - open - 1);
        Engine engine = Browser.Js.GetOrCreateJint(Doc);
        JsValue fn = target == null ? engine.Evaluate(name) : JsValue.FromObject(engine, target).AsObject().Get(name);
        if(!(fn is Jint.Native.Function.Function)) throw new InvalidOperationException(name + " is not a function");
        int declared = (int) TypeConverter.ToNumber(fn.AsObject().Get("length"));
        List<object> args = new List<object>();
        foreach(string a in SplitArguments(argText, Math.Max(declared, 1))) args.Add(ToValue(a.Trim()));
        JsValue result = engine.Invoke(fn, target, args.ToArray());
        return result.IsUndefined() || result.IsNull() ? null : Convert.ToString(result.ToObject());
      }
      catch(Exception e) {
        Console.Error.WriteLine("mono-webkit: " + script + " failed: " + (e is JavaScriptException j ? j.Message + " " + j.JavaScriptStackTrace : e.ToString()));
        return null;
      }
    }

    static object ToValue(string a) {
      if(a.Length >= 2 && a[0] == '"' && a[a.Length - 1] == '"') return a.Substring(1, a.Length - 2);
      if(a == "True" || a == "False") return a == "True";
      if(double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
      return a;
    }

    // A comma inside a quoted string cannot be told from a separator. So the text is split into at
    // most `max` pieces (the function's declared parameters), the last taking the rest, at the
    // leftmost commas that leave every piece a "quoted" string with balanced {} and [] (JSON) or a
    // literal without quotes; then without the balance rule; fewer pieces only when no such split
    // exists; at last at the first commas.
    internal static List<string> SplitArguments(string text, int max) {
      List<string> result = new List<string>();
      if(text.Trim().Length == 0) return result;
      foreach(bool strict in new[] { true, false }) {
        HashSet<long> failed = new HashSet<long>();
        for(int n = max; n > 1; n--) {
          if(TrySplit(text, 0, n, strict, result, failed)) return result;
          result.Clear();
        }
      }
      result.AddRange(text.Split(new[] { ',' }, max));
      return result;
    }

    static bool TrySplit(string s, int start, int n, bool strict, List<string> pieces, HashSet<long> failed) {
      if(n == 1) {
        if(!IsPiece(s.Substring(start), strict)) return false;
        pieces.Add(s.Substring(start));
        return true;
      }
      if(failed.Contains(((long) start << 8) | (long) n)) return false;
      for(int i = s.IndexOf(',', start); i >= 0; i = s.IndexOf(',', i + 1)) {
        string piece = s.Substring(start, i - start);
        if(!IsPiece(piece, strict)) continue;
        pieces.Add(piece);
        if(TrySplit(s, i + 1, n - 1, strict, pieces, failed)) return true;
        pieces.RemoveAt(pieces.Count - 1);
      }
      failed.Add(((long) start << 8) | (long) n);
      return false;
    }

    static bool IsPiece(string p, bool strict) {
      p = p.Trim();
      if(p.IndexOf('"') < 0) return true;
      if(p.Length < 2 || p[0] != '"' || p[p.Length - 1] != '"') return false;
      return !strict || Count(p, '{') == Count(p, '}') && Count(p, '[') == Count(p, ']');
    }

    static int Count(string s, char c) {
      int n = 0;
      foreach(char x in s) if(x == c) n++;
      return n;
    }

    public event EventHandler LoadStopped { add { } remove { } }
    public IElement Active => throw new NotSupportedException();
    public string ActiveLinkColor { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public IElementCollection Anchors => throw new NotSupportedException();
    public IElementCollection Applets => throw new NotSupportedException();
    public string Background { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public string BackColor { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public string Charset { get => Doc.CharacterSet; set => throw new NotSupportedException(); }
    public string Cookie { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public IDocumentType DocType => throw new NotSupportedException();
    public string Domain => throw new NotSupportedException();
    public string ForeColor { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public IElementCollection Forms => throw new NotSupportedException();
    public IElementCollection Images => throw new NotSupportedException();
    public IDOMImplementation Implementation => throw new NotSupportedException();
    public string LinkColor { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public IElementCollection Links => throw new NotSupportedException();
    public IStylesheetList Stylesheets => throw new NotSupportedException();
    public string VisitedLinkColor { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public IWindow Window => throw new NotSupportedException();
    public IAttribute CreateAttribute(string name) => throw new NotSupportedException();
    public IElement CreateElement(string tagName) => throw new NotSupportedException();
    public IElement GetElement(int x, int y) => throw new NotSupportedException();
    public IElementCollection GetElementsByTagName(string id) => throw new NotSupportedException();
    public void Write(string text) => throw new NotSupportedException();
  }

  public class Element : Node, IElement {
    readonly Dom.IElement element;
    internal Element(WebBrowser browser, Dom.IElement element) : base(browser, element) { this.element = element; }

    public override IDocument Owner => new Document(Browser, element.Owner, element);
    public string InnerText { get => element.TextContent; set => element.TextContent = value; }
    public string InnerHTML { get => element.InnerHtml; set => element.InnerHtml = value; }
    public string OuterHTML { get => element.OuterHtml; set => throw new NotSupportedException(); }
    public string TagName => element.TagName;
    public bool HasAttribute(string name) => element.HasAttribute(name);
    public string GetAttribute(string name) => element.GetAttribute(name);
    public void SetAttribute(string name, string value) => element.SetAttribute(name, value);

    public IElementCollection All => throw new NotSupportedException();
    public IElementCollection Children => throw new NotSupportedException();
    /// <summary>
    /// Nothing is laid out. Sizes, offsets and scroll positions are always 0 and the scroll setters
    /// are ignored, where a rendering engine reports laid-out values.
    /// </summary>
    public int ClientWidth => 0;
    public int ClientHeight => 0;
    public int ScrollHeight => 0;
    public int ScrollWidth => 0;
    public int ScrollLeft { get => 0; set { } }
    public int ScrollTop { get => 0; set { } }
    public int OffsetHeight => 0;
    public int OffsetWidth => 0;
    public int OffsetLeft => 0;
    public int OffsetTop => 0;
    public IElement OffsetParent => throw new NotSupportedException();
    public string OuterText { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public string Style { get => element.GetAttribute("style"); set => element.SetAttribute("style", value); }
    public int TabIndex { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public bool Disabled { get => element.HasAttribute("disabled"); set => throw new NotSupportedException(); }
    public System.IO.Stream ContentStream => throw new NotSupportedException();
    public IElement AppendChild(IElement child) => throw new NotSupportedException();
    /// <summary>
    /// Focus, blur and scrolling into view do nothing here; a browser engine moves focus or scrolls
    /// the page.
    /// </summary>
    public void Blur() { }
    public void Focus() { }
    public IElementCollection GetElementsByTagName(string id) => throw new NotSupportedException();
    public void ScrollIntoView(bool alignWithTop) { }
  }
}
