using System;
using System.IO;
using System.Text;

/// <summary>
/// Writes a Shell Link (.lnk) file directly, with its strings in UTF-16, so that Chinese names
/// survive and no COM object is needed.
/// </summary>
internal static class UnicodeShellLink
{
    private const int HasLinkInfo = 0x2, HasName = 0x4, HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;
    private const int LinkInfoHeaderSize = 0x24;

    internal static void Save(string file, string target, string workingDirectory, string iconLocation, string arguments, string description)
    {
        int flags = HasLinkInfo | HasName | HasWorkingDir | HasIconLocation | IsUnicode;
        if (!string.IsNullOrEmpty(arguments)) flags |= HasArguments;
        // The fixed-drive VolumeID: its size, drive type 3, serial 0, and an empty label at 0x10.
        byte[] volumeId = { 17, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0 };
        byte[] basePath = Encoding.Default.GetBytes(target + "\0");
        byte[] basePathUnicode = Encoding.Unicode.GetBytes(target + "\0");
        int basePathOffset = LinkInfoHeaderSize + volumeId.Length;
        int suffixOffset = basePathOffset + basePath.Length;
        int basePathUnicodeOffset = suffixOffset + 1;
        int suffixUnicodeOffset = basePathUnicodeOffset + basePathUnicode.Length;
        using (BinaryWriter writer = new BinaryWriter(new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None)))
        {
            writer.Write(0x4C);
            writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            writer.Write(flags);
            // File attributes, the three file times, file size and icon index stay zero.
            writer.Write(new byte[36]);
            // Show command 1 opens a normal window; the hot key and reserved fields stay zero.
            writer.Write(1);
            writer.Write(new byte[12]);
            writer.Write(suffixUnicodeOffset + 2);
            writer.Write(LinkInfoHeaderSize);
            // VolumeIDAndLocalBasePath, then the offsets: the VolumeID right after this header, no
            // network part.
            writer.Write(1);
            writer.Write(LinkInfoHeaderSize);
            writer.Write(basePathOffset);
            writer.Write(0);
            writer.Write(suffixOffset);
            writer.Write(basePathUnicodeOffset);
            writer.Write(suffixUnicodeOffset);
            writer.Write(volumeId);
            writer.Write(basePath);
            writer.Write((byte)0);
            writer.Write(basePathUnicode);
            writer.Write((short)0);
            WriteString(writer, description);
            WriteString(writer, workingDirectory);
            if ((flags & HasArguments) != 0) WriteString(writer, arguments);
            WriteString(writer, iconLocation);
            // The terminal block ends the (empty) extra data.
            writer.Write(0);
        }
    }

    private static void WriteString(BinaryWriter writer, string text)
    {
        writer.Write((ushort)text.Length);
        writer.Write(Encoding.Unicode.GetBytes(text));
    }
}
