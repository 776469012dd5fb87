using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace NextGen.Windows.Tests;

// Starts the built program as the README does: under Mono, with the stand-in controller.
internal static class App
{
  internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// Five levels up from the test output folder to the repository's stubs folder.
  /// </summary>
  internal static readonly string Controller = Path.GetFullPath(Path.Combine(Folder, "../../../../../stubs/controller.txt"));

  internal static Process Start(string folder, params string[] arguments)
  {
    // Each argument is wrapped in double quotes, so a path with spaces stays one argument.
    var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(folder, "NextGen.Windows.exe") }.Concat(arguments).Select(argument => "\"" + argument + "\"")))
    {
      UseShellExecute = false,
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      StandardOutputEncoding = Encoding.UTF8
    };
    start.EnvironmentVariables["SDWAN_BRIDGE_CONTROLLER"] = Controller;
    return Process.Start(start)!;
  }

  internal static int Run(string folder, params string[] arguments)
  {
    using var process = Start(folder, arguments);
    // A program that hangs fails the test after 60 seconds instead of blocking it.
    Assert.True(process.WaitForExit(60_000), "the program did not exit");
    return process.ExitCode;
  }

  internal static (int Code, JsonElement Report) Report(string mode, string? folder = null)
  {
    var output = Path.GetTempFileName();
    var code = Run(folder ?? Folder, mode, output);
    // Clone gives an element that is independent of the parsed document.
    return (code, JsonDocument.Parse(File.ReadAllText(output)).RootElement.Clone());
  }
}

// The page's side of the message channel: JSON lines on the program's standard streams.
internal sealed class Page : IDisposable
{
  internal readonly Process Process = App.Start(App.Folder);
  /// <summary>
  /// Gives ids "1", "2" and so on, one per Call.
  /// </summary>
  private int next;

  internal void Send(string line) => Process.StandardInput.WriteLine(line);

  internal JsonElement Reply()
  {
    // Waiting on the task with a 30-second bound turns a missing reply into a failure rather than
    // a hang.
    var line = Process.StandardOutput.ReadLineAsync();
    Assert.True(line.Wait(30_000), "no reply");
    return JsonDocument.Parse(line.Result).RootElement.Clone();
  }

  internal JsonElement Call(string method, object? parameters = null)
  {
    var id = (++next).ToString();
    Send(JsonSerializer.Serialize(new { id, method, @params = parameters ?? new { } }));
    var reply = Reply();
    // Replies must come back in request order, since each one is matched against the id just sent.
    Assert.Equal(id, reply.GetProperty("id").GetString());
    return reply;
  }

  internal JsonElement Result(string method, object? parameters = null)
  {
    var reply = Call(method, parameters);
    Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
    return reply.GetProperty("result");
  }

  internal string Error(string method, object? parameters = null)
  {
    var reply = Call(method, parameters);
    Assert.False(reply.GetProperty("ok").GetBoolean(), reply.ToString());
    return reply.GetProperty("error").GetString()!;
  }

  internal JsonElement Login() => Result("login", new { host = "localhost", port = 8443, username = "alice", password = "wonderland-42" });

  public void Dispose()
  {
    if (!Process.HasExited) Process.Kill();
    Process.Dispose();
  }
}
