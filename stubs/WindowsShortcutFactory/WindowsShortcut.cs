// Stand-in for the WindowsShortcutFactory package, which NuGet does not serve here: only what the
// PostInstaller calls. Save writes the shortcut through Windows' own shell link service
// (WScript.Shell), so it works on Windows alone.
using System;
using System.Runtime.InteropServices;

namespace WindowsShortcutFactory;

public sealed class WindowsShortcut : IDisposable
{
    public string? Path { get; set; }
    public string? Description { get; set; }
    public string? IconLocation { get; set; }

    /// <summary>Writes a .lnk file at <paramref name="path"/> that opens <see cref="Path"/>.</summary>
    public void Save(string path)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
        try
        {
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = Path;
            link.Description = Description;
            link.IconLocation = IconLocation;
            link.Save();
            Marshal.FinalReleaseComObject(link);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    public void Dispose()
    {
    }
}
