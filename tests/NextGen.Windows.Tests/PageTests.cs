namespace NextGen.Windows.Tests;

// Each test is a page talking to a freshly started program through ClientForm and the gateway.
public class PageTests
{
  /// <summary>
  /// Empty network and pop leave the choice to the profile and the bridge. The kill switch is on.
  /// </summary>
  private static readonly object Automatic = new { network = "", pop = "", mode = 0, killSwitch = true };

  [Fact]
  public void GetEnvironmentNamesBridgeAndDevice()
  {
    using var page = new Page();
    var environment = page.Result("getEnvironment");
    Assert.Equal("1.0.0", environment.GetProperty("version").GetString());
    Assert.Equal(1000u, environment.GetProperty("build").GetUInt32());
    Assert.Equal(Environment.MachineName, environment.GetProperty("deviceName").GetString());
  }

  [Fact]
  public void LoginGivesTheCatalogAndRefusesWithTheReason()
  {
    using var page = new Page();
    // An empty password is refused before the bridge is called, so the diagnostics log is still
    // empty afterwards.
    Assert.Contains("请填写", page.Error("login", new { host = "localhost", port = 8443, username = "alice", password = "" }));
    Assert.Equal(0, page.Result("diagnostics").GetProperty("log").GetArrayLength());
    Assert.Contains("HTTP 401", page.Error("login", new { host = "localhost", port = 8443, username = "alice", password = "wrong" }));
    Assert.Contains("无法连接控制器", page.Error("login", new { host = "localhost", port = 9443, username = "alice", password = "wonderland-42" }));
    var login = page.Login();
    Assert.Equal("00112233-4455-6677-8899-aabbccddeeff", login.GetProperty("platformId").GetString());
    Assert.Equal(7, login.GetProperty("entries").GetArrayLength());
    Assert.Equal("net-office", login.GetProperty("profile").GetProperty("virtualNetworkId").GetString());
  }

  [Fact]
  public void ConnectNeedsALoginAndShowsTheBridgeRefusal()
  {
    using var page = new Page();
    Assert.Contains("请先登录", page.Error("connect", Automatic));
    page.Login();
    // The bridge's remote error text ("offline") is carried into the message shown to the page.
    Assert.Contains("offline", page.Error("connect", new { network = "", pop = "pop-beijing", mode = 0, killSwitch = false }));
    var status = page.Result("connect", Automatic);
    Assert.Equal(2u, status.GetProperty("state").GetUInt32());
    Assert.Equal("pop-shanghai", status.GetProperty("popId").GetString());
    // The machine name is sent as the device name on connect, and it comes back in the summary.
    Assert.Contains(Environment.MachineName, status.GetProperty("networkSummary").GetString());
  }

  [Fact]
  public void StatusCarriesTheTrafficHistory()
  {
    using var page = new Page();
    page.Login();
    page.Result("connect", Automatic);
    var status = page.Result("status");
    Assert.Equal(2u, status.GetProperty("state").GetUInt32());
    Assert.NotEmpty(status.GetProperty("trafficEpoch").GetString()!);
    Assert.NotEqual(0, status.GetProperty("trafficHistory").GetArrayLength());
  }

  [Fact]
  public void DisconnectEndsTheConnection()
  {
    using var page = new Page();
    page.Login();
    page.Result("connect", Automatic);
    Assert.Equal(0u, page.Result("disconnect").GetProperty("state").GetUInt32());
  }

  [Fact]
  public void LogoutReleasesTheConnectionAndForgetsTheSession()
  {
    using var page = new Page();
    page.Login();
    page.Result("connect", Automatic);
    Assert.True(page.Result("logout").GetProperty("loggedOut").GetBoolean());
    // Logout released the connection that this page opened, so the state is back at 0.
    Assert.Equal(0u, page.Result("status").GetProperty("state").GetUInt32());
    Assert.Contains("请先登录", page.Error("connect", Automatic));
  }

  [Fact]
  public void DiagnosticsShowsTheLogAndClearsIt()
  {
    using var page = new Page();
    page.Login();
    var diagnostics = page.Result("diagnostics", new { clear = true });
    Assert.Equal(1000u, diagnostics.GetProperty("build").GetUInt32());
    Assert.NotEqual(0, diagnostics.GetProperty("log").GetArrayLength());
    // The first call asked for clear, so this call finds the log empty.
    Assert.Equal(0, page.Result("diagnostics").GetProperty("log").GetArrayLength());
  }

  [Fact]
  public void LaunchUpdateNeedsAnOfferThenClosesTheWindow()
  {
    using var page = new Page();
    Assert.Contains("没有可安装的新版本", page.Error("launchUpdate"));
    var update = page.Result("update");
    Assert.True(update.GetProperty("available").GetBoolean());
    Assert.Equal("1.0.1", update.GetProperty("version").GetString());
    Assert.True(page.Result("launchUpdate").GetProperty("launched").GetBoolean());
    // A successful launch ends the program, so the process must exit by itself.
    Assert.True(page.Process.WaitForExit(30_000));
  }

  [Fact]
  public void ReceiveAnswersOnlyUsableRequestsOnce()
  {
    using var page = new Page();
    // Neither a missing id nor an empty id gets a reply. The first reply read must therefore
    // belong to the shutdown call below.
    page.Send("{\"method\":\"getEnvironment\"}");
    page.Send("{\"id\":\"\",\"method\":\"getEnvironment\"}");
    // An over-long message is refused before its id is read, so it cannot be answered either.
    page.Send("{\"id\":\"long\",\"method\":\"getEnvironment\",\"params\":{\"pad\":\"" + new string('a', 17 * 1024) + "\"}}");
    // shutdown cannot be called from the page and fails like an unknown method.
    Assert.Equal("操作不可用。", page.Error("shutdown"));
    var login = "{\"id\":\"twice\",\"method\":\"login\",\"params\":{\"host\":\"localhost\",\"port\":8443,\"username\":\"alice\",\"password\":\"wonderland-42\"}}";
    // The same id sent twice in one write is answered once. Otherwise the next Result would read a
    // reply with id "twice" and fail its id check.
    page.Send(login + "\n" + login);
    Assert.Equal("twice", page.Reply().GetProperty("id").GetString());
    page.Result("getEnvironment");
  }
}
