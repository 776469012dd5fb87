using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NextGen.Windows;
internal sealed class ClientForm : Form
{
  /// <summary>
  /// Navigations, resource requests and web messages are each compared with this string through
  /// Uri.GetLeftPart(UriPartial.Authority), so a URI with a different scheme, host or port counts
  /// as foreign.
  /// </summary>
  private const string Origin = "https://app.nextgen.invalid";
  /// <summary>
  /// Allow-list for the "method" field of web messages. Receive rejects any other name before
  /// reaching the gateway. "exportDiagnostics" is handled by the form itself, and the other names
  /// go to Gateway.Invoke.
  /// </summary>
  private static readonly string[] Methods =
  {
    "getEnvironment", "login", "status", "connect", "disconnect", "logout", "diagnostics", "exportDiagnostics",
    "update", "launchUpdate"
  };
  private readonly Gateway gateway;
  private readonly WebView2 web = new()
  {
    Dock = DockStyle.Fill,
    DefaultBackgroundColor = Color.FromArgb(246, 248, 252)
  };
  /// <summary>
  /// Ids of requests still being processed. A message whose id is already here is dropped without a
  /// reply, so one id cannot run twice at once. Receive's finally block removes the entry.
  /// </summary>
  private readonly HashSet<string> inFlight = new();
  /// <summary>
  /// The final Close after shutdown can only pass through OnFormClosing once this is set;
  /// shutdownStarted keeps shutdown from being started twice.
  /// </summary>
  private bool shutdownComplete;
  private bool shutdownStarted;
  /// <summary>
  /// When non-null, this is a path prefix for a one-shot capture. After the first successful
  /// navigation, the page state is written to this path plus ".json" and a PNG preview to the path
  /// itself, then the form closes.
  /// </summary>
  private readonly string? captureLogin;

  internal ClientForm(Gateway gateway, string? captureLogin = null)
  {
    this.gateway = gateway;
    this.captureLogin = captureLogin;
    Text = "天域NextGen";
    ClientSize = new Size(1060, 750);
    MinimumSize = new Size(430, 650);
    StartPosition = FormStartPosition.CenterScreen;
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
    BackColor = web.DefaultBackgroundColor;
    Controls.Add(web);
    // Initialization waits for the first Shown event. Initialize catches its own exceptions and
    // closes the form on failure.
    Shown += async (_, _) => await Initialize();
  }

  private async Task Initialize()
  {
    try
    {
      // The browser profile is kept under the per-user local application data folder.
      var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "ZaldaraNextGen", "WebView2");
      var environment = await CoreWebView2Environment.CreateAsync(null, directory);
      await web.EnsureCoreWebView2Async(environment);
      var core = web.CoreWebView2;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.AreDefaultContextMenusEnabled = false;
      core.Settings.AreHostObjectsAllowed = false;
      core.Settings.AreBrowserAcceleratorKeysEnabled = false;
      core.Settings.IsStatusBarEnabled = false;
      core.Settings.IsPasswordAutosaveEnabled = false;
      core.Settings.IsGeneralAutofillEnabled = false;
      // Permission requests are denied, new windows are suppressed and downloads are cancelled.
      core.PermissionRequested += (_, request) => request.State = CoreWebView2PermissionState.Deny;
      core.NewWindowRequested += (_, request) => request.Handled = true;
      core.DownloadStarting += (_, request) => request.Cancel = true;
      core.NavigationStarting += (_, request) =>
      {
        // An unparsable URI, or any other authority, cancels the navigation.
        if (!Uri.TryCreate(request.Uri, UriKind.Absolute, out var uri) || uri.GetLeftPart(UriPartial.Authority) != Origin) request.Cancel = true;
      };
      // With "*" and context All, every request, including those to other hosts, reaches
      // ServeAsset, which answers non-Origin or non-GET requests with 403.
      core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
      core.WebResourceRequested += ServeAsset;
      core.WebMessageReceived += Receive;
      if (captureLogin != null)
      {
        // Waits 1.5 s after a successful navigation, reads a JSON summary of the login page by
        // script, writes it and a PNG screenshot, then closes. A failed navigation is ignored and
        // leaves the form open.
        core.NavigationCompleted += async (_, navigation) =>
        {
          if (!navigation.IsSuccess) return;
          await Task.Delay(1500);
          var state = await core.ExecuteScriptAsync("JSON.stringify({title:document.title,loginVisible:!document.getElementById('login-page').hidden,version:document.getElementById('login-version').textContent,hasBridge:!!window.chrome?.webview,width:innerWidth})");
          await File.WriteAllTextAsync(captureLogin + ".json", state);
          using var output = File.Create(captureLogin);
          await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output);
          Close();
        };
      }
      // This first page also goes through ServeAsset, so it is served from embedded resources.
      core.Navigate(Origin + "/index.html");
    }
    catch (Exception exception)
    {
      // Any failure while creating the environment or navigating ends here. Close then runs the
      // OnFormClosing shutdown path.
      MessageBox.Show(this, "界面无法加载：" + exception.Message + "\n请确认已安装 Microsoft Edge WebView2 运行时。", "天域NextGen", MessageBoxButtons.OK, MessageBoxIcon.Error);
      Close();
    }
  }

  private void ServeAsset(object? sender, CoreWebView2WebResourceRequestedEventArgs request)
  {
    Stream? stream = null;
    var type = "text/plain; charset=utf-8";
    // These defaults describe the refusal response and stay unless every check below passes.
    int status = 403;
    if (Uri.TryCreate(request.Request.Uri, UriKind.Absolute, out var uri) && uri.GetLeftPart(UriPartial.Authority) == Origin && request.Request.Method == "GET")
    {
      // Unescaping comes before the checks, so "%2F" becomes '/' and is rejected like a literal
      // slash. For example, "/app.js" gives "app.js", and "/" gives "", which maps to index.html.
      var name = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
      if (name.Length == 0) name = "index.html";
      // Only flat names are served. "css/a.css" is refused even if such a resource existed.
      if (!name.Contains('/') && !name.Contains('\\') && !name.Contains(".."))
      {
        // A missing manifest resource leaves status at 403.
        stream = typeof(ClientForm).Assembly.GetManifestResourceStream("web/" + name);
        if (stream != null)
        {
          status = 200;
          // An unknown extension falls back to octet-stream. The nosniff header below stops the
          // browser from guessing another type.
          type = System.IO.Path.GetExtension(name) switch
          {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".json" => "application/json",
            _ => "application/octet-stream"
          };
        }
      }
    }
    stream ??= new MemoryStream(Encoding.UTF8.GetBytes("This resource is unavailable."));
    // no-store prevents caching. The policy allows scripts, styles, images and fonts only from the
    // page's own origin (plus data: images), and blocks fetch/XHR, frames, forms and plugins.
    var headers = "Content-Type: " + type + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self' data:; font-src 'self'; connect-src 'none'; base-uri 'none'; form-action 'none'; frame-src 'none'; object-src 'none'\r\n";
    request.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(stream, status, status == 200 ? "OK" : "Forbidden", headers);
  }

  private async void Receive(object? sender, CoreWebView2WebMessageReceivedEventArgs message)
  {
    // Messages from any other source are ignored without a reply.
    if (!Uri.TryCreate(message.Source, UriKind.Absolute, out var source) || source.GetLeftPart(UriPartial.Authority) != Origin) return;
    string? id = null;
    var registered = false;
    try
    {
      // The limit counts characters of the JSON text. Because id is still null here, oversized or
      // unparsable messages reach the catch and get no reply.
      if (message.WebMessageAsJson.Length > 16 * 1024) throw new InvalidOperationException("请求过长。");
      using var document = JsonDocument.Parse(message.WebMessageAsJson, new JsonDocumentOptions { MaxDepth = 12 });
      var root = document.RootElement;
      // A missing, non-string, empty or over-64-character id drops the message silently.
      if (!root.TryGetProperty("id", out var idProperty) || idProperty.ValueKind != JsonValueKind.String || (id = idProperty.GetString()) is null || id.Length == 0 || id.Length > 64) return;
      // registered marks that this call added the id, so finally removes only an entry it owns.
      if (!inFlight.Add(id)) return;
      registered = true;
      if (!root.TryGetProperty("method", out var methodProperty) || methodProperty.ValueKind != JsonValueKind.String) throw new InvalidOperationException("请求格式无效。");
      var method = methodProperty.GetString();
      if (!Methods.Contains(method)) throw new InvalidOperationException("操作不可用。");
      // Missing params become an empty object. Clone gives the element storage independent of
      // document, which is disposed when the try block ends.
      var parameters = root.TryGetProperty("params", out var argumentsProperty) ? argumentsProperty.Clone() : JsonSerializer.SerializeToElement(new { });
      object result;
      if (method == "exportDiagnostics")
      {
        // The diagnostics text is built on the thread pool and the dialog runs on the UI thread.
        // Cancelling the dialog is a success with saved=false, not an error.
        var text = await Task.Run(() => Gateway.Diagnostics(false));
        using var save = new SaveFileDialog { Filter = "JSON 诊断文件 (*.json)|*.json", FileName = "天域NextGen-diagnostics.json" };
        if (save.ShowDialog(this) == DialogResult.OK)
        {
          await File.WriteAllTextAsync(save.FileName, text, Encoding.UTF8);
          result = new { saved = true };
        }
        else
        {
          result = new { saved = false };
        }
      }
      else
      {
        result = await gateway.Invoke(method!, parameters);
      }
      // The reply echoes id so the page can match it. For launchUpdate it is posted before Close
      // starts shutdown.
      Reply(new { id, ok = true, result });
      if (method == "launchUpdate")
      {
        Close();
      }
    }
    catch (Exception exception)
    {
      // Failures reach the page as the exception message, but only once an id has been read.
      if (id != null) Reply(new { id, ok = false, error = exception.Message });
    }
    finally
    {
      if (registered && id != null) inFlight.Remove(id);
    }
  }

  protected override void OnFormClosing(FormClosingEventArgs e)
  {
    // The first close request is cancelled, the view disabled and gateway shutdown started. Later
    // requests are also cancelled until ShutdownAndClose sets shutdownComplete and calls Close
    // again, which then passes.
    if (!shutdownComplete)
    {
      e.Cancel = true;
      if (!shutdownStarted)
      {
        shutdownStarted = true;
        web.Enabled = false;
        _ = ShutdownAndClose();
      }
    }
    base.OnFormClosing(e);
  }

  private async Task ShutdownAndClose()
  {
    await gateway.BeginShutdown();
    shutdownComplete = true;
    Close();
  }

  private void Reply(object response)
  {
    // Posting is skipped if the form is disposed or the core was never created.
    if (!IsDisposed && web.CoreWebView2 != null)
      web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response, Gateway.JsonOptions));
  }
}

/// <summary>
/// Reads native status once a second into a rolling traffic history and caches the latest result.
/// Callers either reuse a fresh result or share one in-flight read.
/// </summary>
internal sealed class TrafficSampler : IDisposable
{
  /// <summary>
  /// History window, freshness limit and point cap: 60 s, 1.5 s, 180 points.
  /// </summary>
  private const ulong WindowMs = 60_000;
  private const ulong FreshMs = 1_500;
  private const int MaximumPoints = 180;
  /// <summary>
  /// A failed read is stored as a point with all values zero.
  /// </summary>
  internal sealed record Point(ulong MonotonicMs, uint State, ulong OutboundBytes, ulong InboundBytes, ulong LastStateChangeMs);

  private static Native.Status ReadNative()
  {
    // A nonzero return is thrown, so ReadOne records it as lastFailure.
    if (Native.sdwan_desktop_get_status(out var status, out _) != 0) throw new InvalidOperationException("后台连接服务暂不可用。");
    return status;
  }

  private readonly object sync = new();
  private readonly CancellationTokenSource stopping = new();
  private readonly Func<Native.Status> read;
  private readonly Func<ulong> clock;
  private readonly Task loop;
  private readonly List<Point> points = new();
  private Task? pending;
  private string epoch = Guid.NewGuid().ToString("N");
  /// <summary>
  /// ObserveMutation and Reset increment this. A background read started under an older value
  /// discards its result, so it cannot overwrite a newer view.
  /// </summary>
  private long revision;
  private Native.Status? latest;
  private ulong latestTime;
  private Exception? lastFailure;

  internal TrafficSampler(Func<Native.Status>? read = null, Func<ulong>? clock = null)
  {
    this.read = read ?? ReadNative;
    // read and clock can be injected. The sampling loop starts in the constructor.
    this.clock = clock ?? Native.GetTickCount64;
    loop = Run(TimeSpan.FromSeconds(1));
  }

  private async Task Run(TimeSpan interval)
  {
    using var timer = new PeriodicTimer(interval);
    try
    {
      while (true)
      {
        // WaitAsync lets cancellation end the wait even while a read is still running.
        // Cancellation from stopping is swallowed, so loop completes normally.
        await ReadOne().WaitAsync(stopping.Token).ConfigureAwait(false);
        if (!await timer.WaitForNextTickAsync(stopping.Token).ConfigureAwait(false)) break;
      }
    }
    catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
  }

  /// <summary>
  /// While a read is running, every caller gets the same pending task, so at most one read runs at
  /// a time.
  /// </summary>
  private Task ReadOne()
  {
    long started;
    Task active;
    lock (sync)
    {
      stopping.Token.ThrowIfCancellationRequested();
      if (pending is { IsCompleted: false })
      {
        return pending;
      }
      started = revision;
      active = pending = Task.Run(() =>
      {
        Native.Status status = default;
        Exception? failure = null;
        try
        {
          status = read();
        }
        catch (Exception exception)
        {
          failure = exception;
        }
        // The timestamp is taken after read returns, so it marks when the value was obtained.
        var time = clock();
        lock (sync)
        {
          if (started != revision || stopping.IsCancellationRequested) return;
          latestTime = time;
          latest = failure == null ? status : null;
          lastFailure = failure;
          Append(failure == null ? new(time, status.State, status.OutboundBytes, status.InboundBytes, status.LastStateChangeMs) : new(time, 0, 0, 0, 0));
        }
      });
    }
    return active;
  }

  private void Append(Point point)
  {
    // If the clock goes backwards, the history is cleared. A point with an equal timestamp
    // replaces the last one.
    if (points.Count > 0 && point.MonotonicMs < points[^1].MonotonicMs)
    {
      points.Clear();
    }
    if (points.Count > 0 && point.MonotonicMs == points[^1].MonotonicMs)
    {
      points[^1] = point;
    }
    else
    {
      points.Add(point);
    }
    // Exactly one point at or before lower is kept. With newest 100000, lower is 40000. Points
    // 30000, 35000, 41000 lose only 30000, since points[1] is then 41000.
    var lower = point.MonotonicMs > WindowMs ? point.MonotonicMs - WindowMs : 0;
    while (points.Count > 1 && points[1].MonotonicMs < lower) points.RemoveAt(0);
    if (points.Count > MaximumPoints) points.RemoveRange(0, points.Count - MaximumPoints);
  }

  private bool Fresh()
  {
    var now = clock();
    // now >= latestTime prevents unsigned wrap. With latestTime 10000, now 11500 is fresh and
    // 11501 is stale.
    return (latest.HasValue || lastFailure != null) && now >= latestTime && now - latestTime <= FreshMs;
  }

  /// <summary>
  /// Returns the cache if it is fresh; otherwise it waits for a shared read. It loops only if Reset
  /// cleared the result meanwhile. A recorded failure throws from CurrentJson.
  /// </summary>
  internal async Task<object> StatusAsync()
  {
    while (true)
    {
      lock (sync)
      {
        stopping.Token.ThrowIfCancellationRequested();
        if (Fresh()) return CurrentJson();
      }
      await ReadOne().WaitAsync(stopping.Token).ConfigureAwait(false);
      lock (sync)
      {
        if (latest.HasValue || lastFailure != null) return CurrentJson();
      }
    }
  }

  /// <summary>
  /// Blocks the calling thread on a current or new read rather than the cache. It returns false
  /// with a default view when that read failed.
  /// </summary>
  internal bool TryReadForOwnership(out Native.Status view)
  {
    while (true)
    {
      ReadOne().WaitAsync(stopping.Token).GetAwaiter().GetResult();
      lock (sync)
      {
        if (latest.HasValue || lastFailure != null)
        {
          view = latest ?? default;
          return latest.HasValue;
        }
      }
    }
  }

  /// <summary>
  /// Records the view from a mutating call directly. The revision bump makes any in-flight
  /// background read discard its result.
  /// </summary>
  internal object ObserveMutation(Native.Status view)
  {
    lock (sync)
    {
      revision++;
      latest = view;
      latestTime = clock();
      lastFailure = null;
      Append(new(latestTime, view.State, view.OutboundBytes, view.InboundBytes, view.LastStateChangeMs));
      return Json(view, latestTime);
    }
  }

  private object CurrentJson()
  {
    if (lastFailure != null) throw new InvalidOperationException("后台连接服务暂不可用。", lastFailure);
    return Json(latest!.Value, clock());
  }

  private object Json(Native.Status view, ulong time)
  {
    // The status fields are flattened into a dictionary, then the time, epoch and a copied history
    // array are added.
    var dictionary = JsonSerializer.SerializeToElement(Native.StatusJson(view), Gateway.JsonOptions)
      .EnumerateObject().ToDictionary(property => property.Name, property => (object)property.Value);
    dictionary["monotonicMs"] = time;
    dictionary["trafficEpoch"] = epoch;
    dictionary["trafficHistory"] = points.ToArray();
    return dictionary;
  }

  /// <summary>
  /// A new epoch and an empty history mark the discarded samples. The revision bump voids reads
  /// already running.
  /// </summary>
  internal void Reset()
  {
    lock (sync)
    {
      revision++;
      epoch = Guid.NewGuid().ToString("N");
      points.Clear();
      latest = null;
      latestTime = 0;
      lastFailure = null;
    }
  }

  internal async Task StopAsync()
  {
    // Cancel ends pending waits and the loop. A read still inside Task.Run is not awaited; its
    // result is dropped by the stopping check.
    stopping.Cancel();
    await loop.ConfigureAwait(false);
  }

  /// <summary>
  /// Dispose blocks the caller until the loop has exited.
  /// </summary>
  public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
