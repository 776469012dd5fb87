// Stand-in renderer for Microsoft's WebView2 control, which needs Windows and the Edge runtime:
// only the members ClientForm uses. It runs no script and draws no page. Navigate fetches the
// document through WebResourceRequested; the page's side of the message channel is the process's
// standard streams, one JSON message a line.
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
  /// <summary>
  /// Creates CoreWebView2 synchronously on the first call; later calls keep it and ignore the
  /// environment.
  /// </summary>
  public class WebView2 : Control
  {
    public Color DefaultBackgroundColor { get; set; }
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
      CoreWebView2 ??= new CoreWebView2(environment, this);
      return Task.CompletedTask;
    }
  }
}

namespace Microsoft.Web.WebView2.Core
{
  public enum CoreWebView2PermissionState { Deny }
  public enum CoreWebView2WebResourceContext { All }
  public enum CoreWebView2CapturePreviewImageFormat { Png }

  public class CoreWebView2Environment
  {
    /// <summary>
    /// Both arguments are ignored here, whereas the real CreateAsync uses them to pick the runtime
    /// folder and the user data folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder) =>
      Task.FromResult(new CoreWebView2Environment());

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
      new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
  }

  public class CoreWebView2Settings
  {
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreHostObjectsAllowed { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
  }

  public class CoreWebView2PermissionRequestedEventArgs : EventArgs
  {
    public CoreWebView2PermissionState State { get; set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
  {
    public bool Handled { get; set; }
  }

  public class CoreWebView2DownloadStartingEventArgs : EventArgs
  {
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
  {
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
  {
    public bool IsSuccess { get; } = isSuccess;
  }

  public class CoreWebView2WebResourceRequest(string uri, string method)
  {
    public string Uri { get; } = uri;
    public string Method { get; } = method;
  }

  public class CoreWebView2WebResourceResponse
  {
    public Stream Content { get; set; } = Stream.Null;
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; } = "";
    public string Headers { get; set; } = "";
  }

  public class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
  {
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
  {
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = webMessageAsJson;
  }

  public class CoreWebView2(CoreWebView2Environment environment, Control control)
  {
    private readonly List<string> filters = new();
    private static readonly TextWriter Output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
    private string source = "about:blank";
    private Thread? reader;

    public CoreWebView2Environment Environment { get; } = environment;
    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    /// <summary>
    /// The context is ignored, and Navigate honours only a trailing star, unlike the real control,
    /// which matches wildcard patterns for each resource context.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filters.Add(uri);

    /// <summary>
    /// NavigationStarting, WebResourceRequested and NavigationCompleted are raised synchronously
    /// inside this call, where the real Navigate returns first and raises them later.
    /// </summary>
    public void Navigate(string uri)
    {
      var starting = new CoreWebView2NavigationStartingEventArgs(uri);
      NavigationStarting?.Invoke(this, starting);
      if (starting.Cancel) return;
      var request = new CoreWebView2WebResourceRequestedEventArgs(new(uri, "GET"));
      if (filters.Any(filter => uri.StartsWith(filter.TrimEnd('*'), StringComparison.Ordinal)))
        WebResourceRequested?.Invoke(this, request);
      source = uri;
      NavigationCompleted?.Invoke(this, new(request.Response?.StatusCode == 200));
      if (reader != null) return;
      // Lines typed on standard input are the page's messages, raised on the UI thread.
      var context = SynchronizationContext.Current!;
      reader = new Thread(() =>
      {
        using var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
        while (input.ReadLine() is { } line)
          context.Post(_ => WebMessageReceived?.Invoke(this, new(source, line)), null);
      }) { IsBackground = true };
      reader.Start();
    }

    public void PostWebMessageAsJson(string webMessageAsJson) => Output.WriteLine(webMessageAsJson);

    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

    /// <summary>
    /// The format is ignored and the control's own WinForms drawing is saved as PNG, not rendered
    /// web content.
    /// </summary>
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
      using var image = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height));
      control.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
      image.Save(imageStream, ImageFormat.Png);
      return Task.CompletedTask;
    }
  }
}
