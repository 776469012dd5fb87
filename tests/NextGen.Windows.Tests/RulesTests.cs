using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NextGen.Windows.Tests;

public class RulesTests
{
  /// <summary>
  /// Only State is set, and every other field keeps its default.
  /// </summary>
  private static Native.Status Status(uint state) => new() { State = state };

  /// <summary>
  /// Serializes with the gateway's options, so property names appear as the page sees them.
  /// </summary>
  private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, Gateway.JsonOptions);

  private static ulong[] Times(object status) =>
    Json(status).GetProperty("trafficHistory").EnumerateArray().Select(point => point.GetProperty("monotonicMs").GetUInt64()).ToArray();

  [Fact]
  public async Task TrafficHistoryStaysOrderedWindowedAndCapped()
  {
    // Trace: a sample at 1000 and one at 1500. At 62 000 the 1000 point falls out of the window
    // and 1500 stays. A state-0 sample at the same time replaces the last point instead of adding
    // one. A clock that goes back to 500 leaves only the new point. 200 further samples stay
    // capped at 180 points.
    ulong now = 1000;
    using var sampler = new TrafficSampler(() => Status(2), () => now);
    await sampler.StatusAsync();
    now = 1500;
    sampler.ObserveMutation(Status(2));
    now = 62_000;
    Assert.Equal(new ulong[] { 1500, 62_000 }, Times(sampler.ObserveMutation(Status(2))));
    var same = Json(sampler.ObserveMutation(Status(0))).GetProperty("trafficHistory");
    Assert.Equal(2, same.GetArrayLength());
    Assert.Equal(0u, same[1].GetProperty("state").GetUInt32());
    now = 500;
    Assert.Equal(new ulong[] { 500 }, Times(sampler.ObserveMutation(Status(2))));
    for (var i = 0; i < 200; i++, now++) sampler.ObserveMutation(Status(2));
    Assert.Equal(180, Times(sampler.ObserveMutation(Status(2))).Length);
  }

  [Fact]
  public async Task ReadStartedBeforeResetIsDropped()
  {
    using var gate = new ManualResetEventSlim();
    var reads = 0;
    // The first read blocks on the gate and would report state 2. Reset happens while that read is
    // held, so StatusAsync must return the state 0 of a later read.
    using var sampler = new TrafficSampler(() =>
    {
      if (Interlocked.Increment(ref reads) > 1) return Status(0);
      gate.Wait();
      return Status(2);
    }, () => 1000);
    sampler.Reset();
    gate.Set();
    Assert.Equal(0u, Json(await sampler.StatusAsync()).GetProperty("state").GetUInt32());
  }

  [Fact]
  public async Task FailedReadIsReported()
  {
    using var sampler = new TrafficSampler(() => throw new IOException("bridge gone"), () => 1000);
    var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => sampler.StatusAsync());
    Assert.IsType<IOException>(failure.InnerException);
    // After a failed read, ownership cannot be confirmed, so Release would not disconnect.
    Assert.False(sampler.TryReadForOwnership(out _));
  }

  [Fact]
  public unsafe void NativeRefusesWhatWouldOverrunItsBuffers()
  {
    // A declared length larger than its array is refused: 3 password bytes from 2, then 2
    // diagnostics bytes from 1. A 15-byte platform is refused too.
    Assert.Throws<ArgumentOutOfRangeException>(() => Native.sdwan_desktop_login_profile("localhost", 8443, "", "alice", new byte[2], 3, out _, out _, out _));
    Assert.Throws<ArgumentOutOfRangeException>(() => Native.sdwan_desktop_diagnostics(0, new byte[1], 2, out _));
    Assert.Throws<ArgumentException>(() => Native.sdwan_desktop_connect("localhost", 8443, new byte[15], "", "", "", "alice", new byte[1], 1, "", 0, 0, out _, out _));
    // A catalog count of 129 is refused when parsed.
    var catalog = new Native.Catalog { Count = 129 };
    var pinned = &catalog;
    Assert.Throws<InvalidOperationException>(() => Native.Parse(pinned, default));
    // The 16 bytes are written as lowercase hex in their stored order, grouped 4-2-2-2-6.
    Assert.Equal("00010203-0405-0607-0809-0a0b0c0d0e0f", Native.PlatformId(Enumerable.Range(0, 16).Select(i => (byte)i).ToArray()));
  }

  [Fact]
  public async Task ServeAssetServesOnlyFlatResourcesOfItsOrigin()
  {
    // Serving assets does not use the gateway, so none is given.
    using var form = new ClientForm(null!);
    var web = (WebView2)typeof(ClientForm).GetField("web", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
    await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, ""));
    var serve = typeof(ClientForm).GetMethod("ServeAsset", BindingFlags.NonPublic | BindingFlags.Instance)!;
    int Serve(string uri, string method = "GET")
    {
      var request = new CoreWebView2WebResourceRequestedEventArgs(new(uri, method));
      serve.Invoke(form, new object?[] { null, request });
      return request.Response!.StatusCode;
    }
    // Only a GET for a flat file name on the app's own origin is served. An encoded slash, "..",
    // another host or POST gives 403.
    Assert.Equal(200, Serve("https://app.nextgen.invalid/index.html"));
    Assert.Equal(403, Serve("https://app.nextgen.invalid/web%2Findex.html"));
    Assert.Equal(403, Serve("https://app.nextgen.invalid/index..html"));
    Assert.Equal(403, Serve("https://other.invalid/index.html"));
    Assert.Equal(403, Serve("https://app.nextgen.invalid/index.html", "POST"));
  }

  [Fact]
  public async Task ClosingTheWindowReleasesOnlyTheOwnedConnection()
  {
    // Set in this process because the bridge runs in-process here.
    Environment.SetEnvironmentVariable("SDWAN_BRIDGE_CONTROLLER", App.Controller);
    using var owner = new Gateway();
    await owner.Invoke("login", Json(new { host = "localhost", port = 8443, username = "alice", password = "wonderland-42" }));
    await owner.Invoke("connect", Json(new { network = "", pop = "", mode = 0, killSwitch = false }));
    // A gateway that never connected shuts down without touching the other gateway's connection,
    // so the state stays at 2.
    using (var bystander = new Gateway()) await bystander.BeginShutdown();
    Native.sdwan_desktop_get_status(out var view, out _);
    Assert.Equal(2u, view.State);
    var window = new Thread(() =>
    {
      var form = new ClientForm(owner);
      form.Shown += (_, _) => form.Close();
      Application.Run(form);
    });
    window.SetApartmentState(ApartmentState.STA);
    window.Start();
    Assert.True(window.Join(30_000));
    Native.sdwan_desktop_get_status(out view, out _);
    Assert.Equal(0u, view.State);
    // Closing the window stopped the sampler, so a later status call is cancelled.
    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => owner.Invoke("status", Json(new { })));
  }
}
