using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;
using Xunit;

public class PayloadTests
{
    [Fact]
    public void ExtractRefusesAnInstallerWithoutItsPayload()
    {
        InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => PayloadStaging.Extract());
        Assert.StartsWith("安装包内容缺失", error.Message);
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("folder\\file.txt")]
    [InlineData("c:file.txt")]
    [InlineData("/rooted.txt")]
    public void CheckFilesRefusesUnsafeEntryNamesBeforeWriting(string name)
    {
        string destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) archive.CreateEntry(name);
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read))
        {
            Assert.Equal("安装包路径无效。", Assert.Throws<InvalidDataException>(() => InstallationPreflight.CheckFiles(destination, archive)).Message);
        }
        Assert.False(Directory.Exists(destination));
    }
}

public class ShortcutTests
{
    [Fact]
    public void LinkWithChineseNamesReadsBackAsWritten()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "领航.lnk");
        UnicodeShellLink.Save(file, @"C:\Program Files\领航\Veldeza.exe", @"C:\Program Files\领航", @"C:\Program Files\领航\veldeza.ico", "", "领航·全球畅连");
        using (BinaryReader reader = new BinaryReader(File.OpenRead(file), Encoding.Unicode))
        {
            Assert.Equal(0x4C, reader.ReadInt32());
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(reader.ReadBytes(16)));
            // HasLinkInfo, HasName, HasWorkingDir, HasIconLocation and IsUnicode; no arguments.
            Assert.Equal(0xD6, reader.ReadInt32());
            reader.BaseStream.Position = 0x4C;
            int linkInfoSize = reader.ReadInt32();
            reader.BaseStream.Position = 0x4C + 28;
            reader.BaseStream.Position = 0x4C + reader.ReadInt32();
            StringBuilder target = new StringBuilder();
            for (char next = reader.ReadChar(); next != '\0'; next = reader.ReadChar()) target.Append(next);
            Assert.Equal(@"C:\Program Files\领航\Veldeza.exe", target.ToString());
            reader.BaseStream.Position = 0x4C + linkInfoSize;
            foreach (string expected in new[] { "领航·全球畅连", @"C:\Program Files\领航", @"C:\Program Files\领航\veldeza.ico" })
            {
                Assert.Equal(expected, new string(reader.ReadChars(reader.ReadUInt16())));
            }
        }
    }
}

// Program Files is empty under Mono, so Uninstall.Destination is the folder Veldeza beside the
// test run, shared by these tests; xunit runs one class's tests one at a time.
public class UninstallTests
{
    private static Process StartClient(string folder)
    {
        // Any small executable under the client's name stands for the client.
        Directory.CreateDirectory(folder);
        string client = Path.GetFullPath(Path.Combine(folder, "Veldeza.exe"));
        File.Copy("/bin/sleep", client, true);
        return Process.Start(client, "30");
    }

    [Fact]
    public void RegisterWritesTheUninstallerAndAnEntryThatStartsIt()
    {
        Directory.CreateDirectory(Uninstall.Destination);
        Uninstall.Register();
        MemoryStream resource = new MemoryStream();
        typeof(Uninstall).Assembly.GetManifestResourceStream("Veldeza.Uninstaller").CopyTo(resource);
        string uninstaller = Path.Combine(Uninstall.Destination, "uninstall.exe");
        Assert.Equal(resource.ToArray(), File.ReadAllBytes(uninstaller));
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Veldeza"))
        {
            Assert.Equal("\"" + uninstaller + "\" /uninstall", key.GetValue("UninstallString"));
        }
    }

    [Fact]
    public void RemovalRefusesWhileTheClientRunsFromTheDestinationAndKeepsItsFiles()
    {
        using (Process client = StartClient(Uninstall.Destination))
        {
            try
            {
                Assert.Equal(InstallationPreflight.RunningMessage, Assert.Throws<InvalidOperationException>(() => Uninstall.Remove()).Message);
                Assert.True(File.Exists(Path.Combine(Uninstall.Destination, "Veldeza.exe")));
            }
            finally { client.Kill(); client.WaitForExit(); }
        }
    }

    [Fact]
    public void ClientCheckPassesWhileTheClientRunsFromElsewhere()
    {
        using (Process client = StartClient(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))))
        {
            try { InstallationPreflight.EnsureClientStopped(Uninstall.Destination); }
            finally { client.Kill(); client.WaitForExit(); }
        }
    }
}
