using System.Text;

namespace Installer;

/// <summary>
/// Writes a Windows shortcut (.lnk) in the Shell Link binary format [MS-SHLLINK], in managed code,
/// so no shell COM object is needed and the same file is written on every OS. The link names its
/// target by full path in the LinkInfo and carries the working directory in the StringData; no
/// item ID list is written, so the shell resolves the target from that path.
/// </summary>
public static class ShellShortcut
{
    // ShellLinkHeader.LinkCLSID. Guid.ToByteArray gives the field's on-disk byte order.
    private static readonly Guid ShellLinkClsid = new("00021401-0000-0000-C000-000000000046");

    // LinkFlags.
    private const uint HasLinkInfo = 0x00000002;
    private const uint HasWorkingDir = 0x00000010;
    private const uint IsUnicode = 0x00000080;

    // LinkInfoFlags: a VolumeID and a LocalBasePath follow.
    private const uint VolumeIdAndLocalBasePath = 0x00000001;

    private const uint DriveFixed = 3;
    private const uint ShowNormal = 1;

    // The LinkInfo header with the two optional Unicode offsets, so a non-ASCII path (a user name
    // under %LOCALAPPDATA%) survives in LocalBasePathUnicode.
    private const uint LinkInfoHeaderSize = 0x24;

    /// <summary>
    /// Overwrites any file already at <paramref name="shortcutPath"/>; its folder must exist.
    /// </summary>
    public static void Create(string shortcutPath, string targetPath, string workingDirectory)
    {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream))
        {
            WriteHeader(writer);
            WriteLinkInfo(writer, targetPath);
            // StringData: only WORKING_DIR is present, as a character count and UTF-16 text with no
            // terminator.
            writer.Write(checked((ushort)workingDirectory.Length));
            writer.Write(Encoding.Unicode.GetBytes(workingDirectory));
            // ExtraData holds only the TerminalBlock.
            writer.Write(0u);
        }
        File.WriteAllBytes(shortcutPath, stream.ToArray());
    }

    private static void WriteHeader(BinaryWriter writer)
    {
        writer.Write(0x4Cu); // HeaderSize
        writer.Write(ShellLinkClsid.ToByteArray());
        writer.Write(HasLinkInfo | HasWorkingDir | IsUnicode);
        writer.Write(0u); // FileAttributes
        writer.Write(0L); // CreationTime
        writer.Write(0L); // AccessTime
        writer.Write(0L); // WriteTime
        writer.Write(0u); // FileSize
        writer.Write(0); // IconIndex
        writer.Write(ShowNormal);
        writer.Write((ushort)0); // HotKey
        writer.Write((ushort)0); // Reserved1
        writer.Write(0u); // Reserved2
        writer.Write(0u); // Reserved3
    }

    private static void WriteLinkInfo(BinaryWriter writer, string targetPath)
    {
        // VolumeID: VolumeIDSize, DriveType, DriveSerialNumber, VolumeLabelOffset, then an empty
        // VolumeLabel.
        const uint volumeIdSize = 0x11;
        // The ANSI LocalBasePath turns non-ASCII characters into '?'; the Unicode copy keeps them.
        byte[] localBasePath = Encoding.ASCII.GetBytes(targetPath + "\0");
        byte[] localBasePathUnicode = Encoding.Unicode.GetBytes(targetPath + "\0");

        uint volumeIdOffset = LinkInfoHeaderSize;
        uint localBasePathOffset = volumeIdOffset + volumeIdSize;
        uint commonPathSuffixOffset = localBasePathOffset + (uint)localBasePath.Length;
        uint localBasePathOffsetUnicode = commonPathSuffixOffset + 1;
        uint commonPathSuffixOffsetUnicode = localBasePathOffsetUnicode + (uint)localBasePathUnicode.Length;
        uint linkInfoSize = commonPathSuffixOffsetUnicode + 2;

        writer.Write(linkInfoSize);
        writer.Write(LinkInfoHeaderSize);
        writer.Write(VolumeIdAndLocalBasePath);
        writer.Write(volumeIdOffset);
        writer.Write(localBasePathOffset);
        writer.Write(0u); // CommonNetworkRelativeLinkOffset
        writer.Write(commonPathSuffixOffset);
        writer.Write(localBasePathOffsetUnicode);
        writer.Write(commonPathSuffixOffsetUnicode);

        writer.Write(volumeIdSize);
        writer.Write(DriveFixed);
        writer.Write(0u); // DriveSerialNumber
        writer.Write(0x10u); // VolumeLabelOffset
        writer.Write((byte)0); // VolumeLabel

        writer.Write(localBasePath);
        writer.Write((byte)0); // CommonPathSuffix, empty
        writer.Write(localBasePathUnicode);
        writer.Write((ushort)0); // CommonPathSuffixUnicode, empty
    }
}
