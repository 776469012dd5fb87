namespace NextGen.Windows.Tests;

public class ProgramTests
{
  [Fact]
  public void ReleaseInfoReportsTheBridgeRelease()
  {
    var (code, report) = App.Report("--release-info");
    Assert.Equal(0, code);
    Assert.Equal("ok", report.GetProperty("state").GetString());
    Assert.Equal(1000u, report.GetProperty("build").GetUInt32());
    Assert.Equal("1.0.0", report.GetProperty("version").GetString());
  }

  [Fact]
  public void ReleaseInfoWithoutTheBridgeReportsAnError()
  {
    var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    // Copies every file except the bridge library, so the program starts without its bridge.
    foreach (var file in Directory.GetFiles(App.Folder).Where(file => !file.EndsWith("libsdwan-client-bridge.so")))
      File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
    var (code, report) = App.Report("--release-info", folder);
    Assert.Equal(1, code);
    Assert.NotEmpty(report.GetProperty("error").GetString()!);
  }

  [Fact]
  public void UpdateSmokeReportsTheOfferedUpdate()
  {
    var (code, report) = App.Report("--update-smoke");
    Assert.Equal(0, code);
    Assert.Equal("1.0.0", report.GetProperty("environment").GetProperty("version").GetString());
    var update = report.GetProperty("update");
    Assert.True(update.GetProperty("available").GetBoolean());
    // The offered build 1001 is newer than the running build 1000.
    Assert.Equal(1001u, update.GetProperty("build").GetUInt32());
  }

  [Fact]
  public void NativeSmokeReportsStatusAndPage()
  {
    var (code, report) = App.Report("--native-smoke");
    Assert.Equal(0, code);
    // No connection is made in this mode, so the state is 0. The resource list must include the
    // page files.
    Assert.Equal(0u, report.GetProperty("currentStatus").GetProperty("state").GetUInt32());
    var resources = report.GetProperty("resources").EnumerateArray().Select(name => name.GetString()).ToList();
    Assert.Contains("web/index.html", resources);
    Assert.Contains("web/app.js", resources);
  }

  [Fact]
  public void CaptureLoginWritesTheImageOnceThePageLoadedThenExits()
  {
    var image = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
    Assert.Equal(0, App.Run(App.Folder, "--capture-login", image));
    // The first four bytes are the PNG signature. A JSON file written beside the image is checked
    // as well.
    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(image).Take(4));
    Assert.True(File.Exists(image + ".json"));
  }
}
