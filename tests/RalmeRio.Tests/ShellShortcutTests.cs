using System.Text;
using Installer;

namespace RalmeRio.Tests;

/// <summary>The Installer's .lnk shortcuts, read back as the Windows shell reads them.</summary>
public class ShellShortcutTests
{
    [Fact]
    public void AShortcutNamesItsTargetAndWorkingDirectoryEvenOutsideAscii()
    {
        string folder = TestEnvironment.TempFolder("shortcut");
        string installDirectory = Path.Combine(folder, "Jörg's Spiele");
        string shortcutPath = Path.Combine(folder, "Taskbar Fantasy.lnk");

        ShellShortcut.Create(shortcutPath, Path.Combine(installDirectory, "RalmeRio.exe"), installDirectory);

        Assert.Equal((Path.Combine(installDirectory, "RalmeRio.exe"), installDirectory), Read(shortcutPath));
    }

    /// <summary>
    /// A small [MS-SHLLINK] reader: the target from the LinkInfo's LocalBasePathUnicode and the
    /// working directory from the StringData, for a link with no item ID list, name or relative
    /// path before them.
    /// </summary>
    internal static (string Target, string WorkingDirectory) Read(string shortcutPath)
    {
        byte[] link = File.ReadAllBytes(shortcutPath);
        Assert.Equal(0x4C, BitConverter.ToInt32(link, 0));
        Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(link.AsSpan(4, 16)));
        // HasLinkInfo, HasWorkingDir and IsUnicode.
        Assert.Equal(0x92u, BitConverter.ToUInt32(link, 20));

        const int linkInfo = 0x4C;
        Assert.True(BitConverter.ToInt32(link, linkInfo + 4) >= 0x24);
        int target = linkInfo + BitConverter.ToInt32(link, linkInfo + 28);
        int targetEnd = target;
        while (link[targetEnd] != 0 || link[targetEnd + 1] != 0)
        {
            targetEnd += 2;
        }

        int workingDirectory = linkInfo + BitConverter.ToInt32(link, linkInfo);
        int length = BitConverter.ToUInt16(link, workingDirectory);
        return (
            Encoding.Unicode.GetString(link, target, targetEnd - target),
            Encoding.Unicode.GetString(link, workingDirectory + 2, 2 * length));
    }
}
