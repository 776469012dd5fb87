/*
 * Turns named requests from the page into calls on the native bridge and returns anonymous objects
 * for serialization with JsonOptions. Every request except status runs on the thread pool under
 * one static lock, because the bridge serves the whole process. Login keeps a Session with the
 * password bytes, platform and chosen profile, Connect reuses it, and Logout wipes it. The
 * LastStateChangeMs of the connection this gateway made is kept so that Logout and BeginShutdown
 * end only that connection. LaunchUpdate acts only on an offer found by an earlier CheckUpdate.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace NextGen.Windows;

internal sealed class Gateway : IDisposable
{
  internal static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
  };
  // The bridge is one per process, so the native calls of every gateway take the same lock.
  private static readonly object Serial = new();
  private readonly TrafficSampler sampler;
  /// <summary>
  /// Null until a login succeeds, and null again after Logout.
  /// </summary>
  private Session? session;
  /// <summary>
  /// The LastStateChangeMs of the connection this gateway opened, or null when it holds none.
  /// </summary>
  private ulong? ownedSince;
  /// <summary>
  /// Kept only when the last check found a build newer than ReleaseBuild.
  /// </summary>
  private Native.Update? offer;

  /// <summary>
  /// The password is kept as bytes so that Forget can zero it in place.
  /// </summary>
  private sealed record Session(string Username, byte[] Password, byte[] Platform, ConnectionProfile Profile);

  internal Gateway()
  {
    Native.CheckAbi();
    sampler = new TrafficSampler();
  }

  /// <summary>
  /// A method name that is not listed gives a faulted task rather than a synchronous throw. For
  /// diagnostics, the bridge's JSON text is parsed into a JsonElement so that the reply carries an
  /// object, not a string.
  /// </summary>
  internal Task<object> Invoke(string method, JsonElement parameters) => method switch
  {
    "getEnvironment" => Run(() => new { version = Native.ReleaseVersion, build = Native.ReleaseBuild, deviceName = Environment.MachineName }),
    "login" => Run(() => Login(parameters)),
    "connect" => Run(() => Connect(parameters)),
    "status" => sampler.StatusAsync(),
    "disconnect" => Run(Disconnect),
    "logout" => Run(Logout),
    "diagnostics" => Run(() => JsonSerializer.Deserialize<JsonElement>(Diagnostics(Flag(parameters, "clear")))),
    "update" => Run(CheckUpdate),
    "launchUpdate" => Run(LaunchUpdate),
    _ => Task.FromException<object>(new InvalidOperationException("操作不可用。"))
  };

  /// <summary>
  /// Takes the lock itself so it can be called outside Run. Inside Run the C# lock is re-entrant,
  /// so the nested lock does not deadlock.
  /// </summary>
  internal static unsafe string Diagnostics(bool clear)
  {
    lock (Serial)
    {
      var json = new byte[64 * 1024];
      if (Native.sdwan_desktop_diagnostics(clear ? 1 : 0, json, (uint)json.Length, out var error) != 0)
        throw new InvalidOperationException($"诊断信息暂不可用（错误 {error}）。");
      fixed (byte* text = json) return Native.Text(text, json.Length);
    }
  }

  /// <summary>
  /// The sampler is stopped in finally, so it stops even when releasing the connection throws.
  /// </summary>
  internal async Task BeginShutdown()
  {
    try
    {
      await Run(Release).ConfigureAwait(false);
    }
    finally
    {
      await sampler.StopAsync().ConfigureAwait(false);
    }
  }

  public void Dispose() => sampler.Dispose();

  /// <summary>
  /// Moves the blocking native call off the caller's thread, and any exception becomes a faulted
  /// task.
  /// </summary>
  private static Task<object> Run(Func<object> call) => Task.Run(() =>
  {
    lock (Serial) return call();
  });

  /// <summary>
  /// A missing or non-string property gives "", which callers treat as absent.
  /// </summary>
  private static string Text(JsonElement parameters, string name) =>
    parameters.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

  /// <summary>
  /// Only a JSON true counts; "true" as a string or the number 1 gives false.
  /// </summary>
  private static bool Flag(JsonElement parameters, string name) =>
    parameters.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

  private unsafe object Login(JsonElement parameters)
  {
    var host = Text(parameters, "host");
    var username = Text(parameters, "username");
    var password = Text(parameters, "password");
    ushort port = 0;
    // The port must be a JSON number from 1 to 65535; 70000 fails TryGetUInt16 and 0 is refused,
    // both with the same message.
    if (host.Length == 0 || username.Length == 0 || password.Length == 0 || !parameters.TryGetProperty("port", out var portValue) ||
        portValue.ValueKind != JsonValueKind.Number || !portValue.TryGetUInt16(out port) || port == 0)
      throw new InvalidOperationException("请填写控制器地址、端口、用户名和密码。");
    var caPath = Path.Combine(AppContext.BaseDirectory, "ca.pem");
    var bytes = Encoding.UTF8.GetBytes(password);
    try
    {
      // ca.pem beside the program is optional, and an empty path is passed when it is missing. A
      // status of 0 means the controller was never reached.
      if (Native.sdwan_desktop_login_profile(host, port, File.Exists(caPath) ? caPath : "", username, bytes, (uint)bytes.Length,
          out var catalog, out var profile, out var status) != 0)
        throw new InvalidOperationException(status switch
        {
          0 => "无法连接控制器，请检查地址和网络。",
          401 => "登录失败（HTTP 401）：用户名或密码错误。",
          _ => $"登录失败（HTTP {status}）。"
        });
      var (platform, entries, selected) = Native.Parse(&catalog, profile);
      // The old session is wiped only after the new login succeeds, so a failed login leaves the
      // previous session usable.
      Forget();
      session = new(username, bytes, platform, selected);
      return new { platformId = Native.PlatformId(platform), entries, profile = selected };
    }
    finally
    {
      // The password bytes are kept only by a session that logged in.
      if (session?.Password != bytes) Array.Clear(bytes, 0, bytes.Length);
    }
  }

  private unsafe object Connect(JsonElement parameters)
  {
    var current = session ?? throw new InvalidOperationException("请先登录。");
    var profile = current.Profile;
    var network = Text(parameters, "network");
    // A missing or non-integer mode becomes 0, and an empty network falls back to the profile's
    // VirtualNetworkId.
    var mode = parameters.TryGetProperty("mode", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetUInt32(out var number) ? number : 0;
    if (Native.sdwan_desktop_connect(profile.ControllerHost, profile.ControllerPort, current.Platform, profile.TenantId,
        network.Length == 0 ? profile.VirtualNetworkId : network, Text(parameters, "pop"), current.Username, current.Password,
        (uint)current.Password.Length, Environment.MachineName, mode, Flag(parameters, "killSwitch") ? 1u : 0u, out var view, out var error) != 0)
    {
      // Text from the remote side, read from at most 64 bytes, is preferred over the bare error
      // code.
      var remote = Native.Text(view.RemoteError, 64);
      throw new InvalidOperationException(remote.Length > 0 ? "连接失败：" + remote : $"连接失败（错误 {error}）。");
    }
    // Marks this connection as ours for Release.
    ownedSince = view.LastStateChangeMs;
    return sampler.ObserveMutation(view);
  }

  private object Disconnect()
  {
    if (Native.sdwan_desktop_disconnect(out var view, out var error) != 0) throw new InvalidOperationException($"断开失败（错误 {error}）。");
    // Ownership is dropped only after the disconnect succeeds, since a throw leaves it set.
    ownedSince = null;
    return sampler.ObserveMutation(view);
  }

  private object Logout()
  {
    // Release must run before Forget and Reset, while ownership and the sampler's view still
    // apply.
    Release();
    Forget();
    sampler.Reset();
    return new { loggedOut = true };
  }

  private object Release()
  {
    // Only the connection this gateway made is ended, and only while it is still the current one.
    if (ownedSince is { } since && sampler.TryReadForOwnership(out var view) && view.State == 2 && view.LastStateChangeMs == since)
      Disconnect();
    // Cleared even when nothing was disconnected. If Disconnect throws, this line is not reached.
    ownedSince = null;
    return new { };
  }

  private void Forget()
  {
    if (session != null) Array.Clear(session.Password, 0, session.Password.Length);
    session = null;
  }

  private object CheckUpdate()
  {
    if (Native.sdwan_desktop_check_update(out var update) != 0) throw new InvalidOperationException("无法检查更新，请稍后重试。");
    var available = update.Build > Native.ReleaseBuild;
    offer = available ? update : null;
    return new { available, build = update.Build, version = Native.Version(update), size = update.Size };
  }

  private object LaunchUpdate()
  {
    if (offer is not { } update) throw new InvalidOperationException("没有可安装的新版本。");
    if (Native.sdwan_desktop_launch_update(update) != 0) throw new InvalidOperationException("无法启动更新程序。");
    return new { launched = true };
  }
}
