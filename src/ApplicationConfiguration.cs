namespace NextGen.Windows;

// What the Windows Forms SDK generates on .NET 6+; net48 has no generator for it.
internal static class ApplicationConfiguration
{
  public static void Initialize()
  {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
  }
}
