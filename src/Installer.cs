/*
 * Shows a fixed-size installer dialog and, once the consent box is ticked and install is clicked,
 * runs the installation on a BackgroundWorker thread guarded by a machine-wide named mutex. The
 * worker checks the embedded resources first. PayloadStaging then verifies the embedded payload,
 * LZMA-decodes it and hashes the result as a temporary zip under Program Files. That zip stays
 * open as a StagedPayload while its entries are written into the install folder with path and link
 * checks. After the staged copy is disposed, the code registers uninstall, runs a PowerShell setup
 * script, and creates shortcuts. Status text reaches the UI only through ReportProgress, and any
 * exception surfaces in RunWorkerCompleted as an error dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class InstallerForm : Form
{
    /// <summary>
    /// Shared by the main form's red label and the error dialog, so both always show the same
    /// recovery steps.
    /// </summary>
    internal const string RecoveryInstructions = "1. 请关闭其它 VPN 或 IP 代理，并退出正在运行的领航，再安装或升级。\n2. 如果仍然失败，请重启电脑后重试。如使用 USB 无线网卡且网络异常，可重新插拔网卡后重试。\n3. 以上方法均失败，请联系在线客服。";
    private readonly Button install;
    private readonly Button close;
    private readonly Label progress;
    private readonly CheckBox accept;
    private readonly ProgressBar bar;
    private readonly BackgroundWorker worker;
    /// <summary>
    /// Fixed for the form's lifetime under Program Files; every install path, the setup script path
    /// and the shortcut targets are derived from it.
    /// </summary>
    private readonly string destination;
    /// <summary>
    /// Set in BeginInstallation and cleared in RunWorkerCompleted; while true it keeps the install
    /// button off and cancels FormClosing.
    /// </summary>
    private bool working;

    public InstallerForm()
    {
        install = new Button();
        close = new Button();
        progress = new Label();
        accept = new CheckBox();
        bar = new ProgressBar();
        worker = new BackgroundWorker();
        destination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Veldeza");
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Text = "领航·全球畅连 · Windows 安装";
        ClientSize = new Size(580, 568);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = Color.FromArgb(247, 249, 255);

        Label title = new Label();
        title.Text = "领航·全球畅连";
        title.Font = new Font(Font.FontFamily, 21F, FontStyle.Bold);
        title.Bounds = new Rectangle(28, 24, 520, 48);
        title.ForeColor = Color.FromArgb(77, 50, 152);

        Label slogan = new Label();
        slogan.Text = "领航全球畅连  一键连接世界\nWindows 客户端";
        slogan.Bounds = new Rectangle(30, 84, 510, 58);

        Label info = new Label();
        info.Text = "安装位置：" + destination + "\n安装受控网络服务；连接时才启用加密隧道。";
        info.Bounds = new Rectangle(30, 152, 520, 60);

        Label manual = new Label();
        manual.Text = RecoveryInstructions;
        manual.Bounds = new Rectangle(30, 218, 520, 146);
        manual.ForeColor = Color.Firebrick;
        manual.Font = new Font(Font.FontFamily, 9.5F);

        LinkLabel notice = new LinkLabel();
        notice.Text = "查看开源组件说明";
        notice.Bounds = new Rectangle(30, 372, 220, 25);
        LinkLabel recovery = new LinkLabel();
        recovery.Text = "下载领航断网急救箱（Windows）";
        recovery.Bounds = new Rectangle(260, 372, 290, 25);
        recovery.Visible = false;
        recovery.LinkClicked += delegate
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://downloads.example/downloads/Network-Rescue-1.0.0.exe") { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show(this, "暂时无法打开浏览器，请在联网后重试急救箱下载。", "下载暂不可用", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        notice.LinkClicked += delegate
        {
            MessageBox.Show(this, "领航包含 sing-box、Mihomo 及其 GPL 等开源许可证和上游源码资料。请查看 NETWORK-V2-NOTICE.txt、runtime/cores/core-manifest.json 和 LICENSES.chromium.html。", "开源组件说明", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };

        accept.Text = "同意安装领航系统连接组件";
        accept.Bounds = new Rectangle(30, 407, 500, 26);
        // Install is enabled only when consent is ticked and no run is active, so toggling the box
        // during a run cannot re-enable the button.
        accept.CheckedChanged += delegate { install.Enabled = accept.Checked && !working; };

        progress.Bounds = new Rectangle(30, 440, 520, 50);
        progress.Text = "安装不会删除其他 VPN，也不会替你断开现有连接。";

        bar.Bounds = new Rectangle(30, 504, 350, 20);
        bar.Style = ProgressBarStyle.Marquee;
        bar.Visible = false;

        install.Text = "安装";
        install.Bounds = new Rectangle(396, 504, 72, 35);
        install.Enabled = false;
        install.Click += delegate { BeginInstallation(); };
        close.Text = "关闭";
        close.Bounds = new Rectangle(478, 504, 72, 35);
        close.Click += delegate { Close(); };

        Controls.AddRange(new Control[] { title, slogan, info, manual, notice, recovery, accept, progress, bar, install, close });

        worker.WorkerReportsProgress = true;
        // Runs on a thread-pool thread, so Install must not touch controls directly; anything it
        // throws ends up in e.Error of RunWorkerCompleted.
        worker.DoWork += delegate
        {
            using (Mutex mutex = new Mutex(false, "Global\\VeldezaStandaloneInstaller"))
            {
                bool acquired = false;
                try
                {
                    // A zero timeout makes a second installer fail at once instead of queueing.
                    // AbandonedMutexException means the previous holder exited without releasing,
                    // and this thread now owns the mutex, so it counts as acquired.
                    try { acquired = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired)
                    {
                        throw new InvalidOperationException("另一项领航安装仍在进行，请等待原安装结束。");
                    }
                    Install();
                }
                finally
                {
                    // Released only when owned, because releasing an unowned mutex throws; acquire
                    // and release both happen on the same DoWork thread, as a Mutex requires.
                    if (acquired) mutex.ReleaseMutex();
                }
            }
        };
        // The message travels in UserState; the percentage is always 0 because the bar runs in
        // marquee style.
        worker.ProgressChanged += delegate(object s, ProgressChangedEventArgs e) { progress.Text = (string)e.UserState; };
        worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e)
        {
            working = false;
            bar.Visible = false;
            close.Enabled = true;
            if (e.Error != null)
            {
                progress.ForeColor = Color.Firebrick;
                progress.Text = "安装未完成，请按红字提示处理后重试。";
                install.Enabled = accept.Checked;
                // GetBaseException unwraps to the innermost exception, so the user sees the
                // message thrown deepest rather than a wrapper's.
                ShowInstallationError(e.Error.GetBaseException().Message);
                return;
            }
            progress.ForeColor = ForeColor;
            progress.Text = "安装完成。请从桌面打开领航，登录后连接。";
            install.Enabled = false;
            MessageBox.Show(this, "领航已安装。请关闭安装程序，从桌面图标打开领航。", "安装完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // The disabled close button does not cover the title-bar close box or Alt+F4, so
            // closing is cancelled here while a run is active.
            if (working) e.Cancel = true;
        };
    }

    /// <summary>
    /// The using disposes the dialog after ShowDialog returns, because a form shown modally is
    /// hidden, not disposed, when closed.
    /// </summary>
    private void ShowInstallationError(string message)
    {
        using (Form error = new Form())
        {
            error.Text = "安装未完成";
            error.ClientSize = new Size(600, 350);
            error.Font = Font;
            error.FormBorderStyle = FormBorderStyle.FixedDialog;
            error.StartPosition = FormStartPosition.CenterParent;
            error.MinimizeBox = false;
            error.MaximizeBox = false;
            Label messageLabel = new Label();
            messageLabel.Text = message;
            messageLabel.Bounds = new Rectangle(24, 20, 552, 108);
            Label instructionsLabel = new Label();
            instructionsLabel.Text = RecoveryInstructions;
            instructionsLabel.ForeColor = Color.Firebrick;
            instructionsLabel.Bounds = new Rectangle(24, 138, 552, 148);
            Button ok = new Button();
            ok.Text = "确定";
            ok.Bounds = new Rectangle(492, 302, 84, 32);
            ok.DialogResult = DialogResult.OK;
            error.Controls.AddRange(new Control[] { messageLabel, instructionsLabel, ok });
            error.AcceptButton = ok;
            // Both Enter and Esc close the dialog through the same button.
            error.CancelButton = ok;
            error.ShowDialog(this);
        }
    }

    /// <summary>
    /// State is flipped before RunWorkerAsync so the button cannot be clicked twice; RunWorkerAsync
    /// throws if the worker is already busy.
    /// </summary>
    private void BeginInstallation()
    {
        working = true;
        install.Enabled = false;
        close.Enabled = false;
        bar.Visible = true;
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Returns false for a path that does not exist, so callers can test paths that have not yet
    /// been created.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        return (Directory.Exists(path) || File.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    private void Install()
    {
        // Taken before anything changes, because the setup script near the end receives it as an
        // argument.
        string designatedUserSid = InstallationPreflight.DesignatedUserSid();
        InstallationPreflight.EnsureProtectedRoot(destination);
        worker.ReportProgress(0, "正在检查安装包是否完整，尚未改动已安装的领航…");
        RequirePackageResources();
        worker.ReportProgress(0, "正在解压并校验安装包（约需半分钟），尚未改动已安装的领航…");
        // The staged archive stays open until the extraction loop ends; leaving this block
        // disposes it, deleting the temporary zip and its folder.
        using (StagedPayload staged = PayloadStaging.Extract())
        {
        worker.ReportProgress(0, "正在检查旧版程序与文件占用，尚未覆盖文件…");
        InstallationPreflight.EnsureClientStopped(destination);
        InstallationPreflight.StopIdleOwnedBroker(destination);
        // The trailing separator stops the prefix check from accepting a sibling such as
        // "Veldeza2".
        string root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        if (IsReparsePoint(destination))
        {
            throw new InvalidOperationException("安装目录为链接，请联系在线客服核查。");
        }
        using (ZipArchive archive = new ZipArchive(staged.Stream, ZipArchiveMode.Read, true))
        {
        // Entries named in the returned set are skipped when writing, and the lookup uses
        // entry.FullName exactly as stored, forward slashes included.
        HashSet<string> protectedFiles = InstallationPreflight.CheckFiles(destination, archive);
        // Repeated just before the first write to narrow the window in which the client could have
        // started again since the earlier check.
        InstallationPreflight.EnsureClientStopped(destination);
        Directory.CreateDirectory(destination);
        // Applied again because the folder may only now have been created.
        InstallationPreflight.EnsureProtectedRoot(destination);
        worker.ReportProgress(0, "正在写入领航客户端与官方连接组件…");
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string name = entry.FullName;
            // Rejects backslashes, drive colons, rooted names and any ".." segment; for example
            // "app/../../x" splits to include "..", and the package is refused.
            if (name.Contains("\\") || name.Contains(":") || Path.IsPathRooted(name) || Array.IndexOf(name.Split('/'), "..") >= 0)
            {
                throw new InvalidDataException("安装包路径无效。");
            }
            // A second, independent bound: even a name that passes the textual checks must resolve
            // under root.
            string output = Path.GetFullPath(Path.Combine(destination, name.Replace('/', Path.DirectorySeparatorChar)));
            if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("安装包路径越界。");
            }
            string ancestor = output;
            // Walks from the output path up to the install folder itself. For an output of
            // ProgramFiles\dir\a\b.dll it checks b.dll, a and dir, then stops because the parent
            // is shorter than destination.
            while (ancestor.Length >= destination.Length)
            {
                if (IsReparsePoint(ancestor)) throw new InvalidOperationException("安装目录中存在链接，请联系在线客服核查。");
                ancestor = Path.GetDirectoryName(ancestor);
                if (ancestor == null) break;
            }
            // Zip directory entries end with "/" and only need the folder created.
            if (name.EndsWith("/"))
            {
                Directory.CreateDirectory(output);
                continue;
            }
            // Files selected by CheckFiles keep their current contents.
            if (protectedFiles.Contains(name)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            // FileMode.Create truncates an existing file; FileShare.None makes the write fail if
            // another process has it open.
            using (Stream input = entry.Open())
            using (FileStream fileStream = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None)) input.CopyTo(fileStream);
        }
        }
        }
        worker.ReportProgress(0, "正在注册 Windows 卸载入口…");
        // Runs only after every file has been written, so a failed extraction never leaves an
        // uninstall entry behind.
        Uninstall.Register();
        worker.ReportProgress(0, "正在校验并安装领航受控网络服务；不会启用 VPN…");
        string script = Path.Combine(destination, "resources", "app", "desktop", "setup-runtime.ps1");
        string result = Path.Combine(destination, "runtime-install-result.json");
        ProcessStartInfo startInfo = new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(script) + " -ResultFile " + Quote(result) + " -DesignatedUserSid " + Quote(designatedUserSid));
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        using (Process process = Process.Start(startInfo))
        {
            // Both pipes are drained concurrently before waiting; otherwise a full pipe buffer
            // could block the script and WaitForExit would never return.
            Task<string> stdout = process.StandardOutput.ReadToEndAsync();
            Task<string> stderr = process.StandardError.ReadToEndAsync();
            // After 90 seconds the status text changes, but the wait becomes unbounded, so the
            // mutex stays held until the script really ends.
            if (!process.WaitForExit(90000))
            {
                worker.ReportProgress(0, "系统组件仍在安装，请等待完成。为避免冲突，暂不能重复安装。");
                process.WaitForExit();
            }
            string output = stdout.Result;
            string error = stderr.Result;
            if (process.ExitCode != 0)
            {
                // Specific stdout phrases select a targeted message; any other nonzero exit code
                // gives the generic message pointing to the result file.
                if (output.Contains("Another VPN is connected"))
                {
                    throw new InvalidOperationException("另一款 VPN 仍在连接。请自行断开后重新运行安装程序。现有网卡没有被改动。");
                }
                if (output.Contains("disappeared"))
                {
                    throw new InvalidOperationException("VPN 网卡未持续存在。请先断开其他 VPN，再重新安装。");
                }
                throw new InvalidOperationException("系统连接组件尚未完成安装。详细结果保存在安装目录的 runtime-install-result.json；请将此文件交给在线客服检查。");
            }
        }

        worker.ReportProgress(0, "正在创建领航快捷方式…");
        // Common desktop and common Programs folders, so the shortcuts appear for all users.
        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "领航.lnk"));
        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "领航");
        Directory.CreateDirectory(startMenu);
        CreateShortcut(Path.Combine(startMenu, "领航.lnk"));
    }
    /// <summary>
    /// Both resources must exist and be non-empty before any existing installation is touched;
    /// Extract later verifies the payload's contents by hash.
    /// </summary>
    private static void RequirePackageResources()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        foreach (string name in new[] { "Veldeza.Payload", "Veldeza.Uninstaller" })
        {
            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null || stream.Length == 0L)
                {
                    throw new InvalidDataException(name == "Veldeza.Uninstaller" ? "安装包缺少卸载组件，请重新下载。已安装的领航没有被改动。" : "安装包内容缺失，请重新下载。已安装的领航没有被改动。");
                }
            }
        }
    }

    /// <summary>
    /// The quoted value is pasted verbatim into a command line, so a quote or line break would end
    /// or split the argument; such values are refused.
    /// </summary>
    private static string Quote(string value)
    {
        if (value.Contains("\"") || value.Contains("\r") || value.Contains("\n")) throw new ArgumentException("Invalid installation path.");
        return "\"" + value + "\"";
    }

    private void CreateShortcut(string file)
    {
        UnicodeShellLink.Save(file, Path.Combine(destination, "Veldeza.exe"), destination, Path.Combine(destination, "resources", "app", "desktop", "assets", "veldeza.ico"), "", "领航·全球畅连");
    }
}
/// <summary>
/// Owns the decoded temporary zip stream and the folder that holds it; disposing removes both.
/// </summary>
internal sealed class StagedPayload : IDisposable
{
    internal readonly FileStream Stream;
    private readonly string directory;

    internal StagedPayload(FileStream stream, string directory)
    {
        Stream = stream;
        this.directory = directory;
    }

    public void Dispose()
    {
        // The stream goes first so its DeleteOnClose file disappears and leaves the folder empty
        // for the non-recursive delete; cleanup errors are swallowed so they cannot hide the
        // install's own outcome.
        try { Stream.Dispose(); }
        finally
        {
            try
            {
                if (Directory.Exists(directory)) Directory.Delete(directory, false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

internal static class PayloadStaging
{
    /// <summary>
    /// LZMA header: 5 property bytes, then an 8-byte uncompressed size, 13 bytes in all.
    /// </summary>
    private const int HeaderLength = 13;
    /// <summary>
    /// Must match the dictionary size stored in header bytes 1–4.
    /// </summary>
    private const int DictionarySize = 64 * 1024 * 1024;
    /// <summary>
    /// Expected lowercase-hex SHA-256 of the embedded resource; ArchiveHash is the same for the
    /// decoded zip.
    /// </summary>
    private const string PayloadHash = "2123766db42bc8fad905e7d404d2500eca11c24a1561188419752d192d8e4f36";
    private const string ArchiveHash = "0752a87b09ed5ad42d37d7b7490f79352f96f36f8ded1c741b9b4437bbb1478a";
    private const string Damaged = "安装包已损坏或不完整，请重新下载。已安装的领航没有被改动。";

    private static string Hash(Stream input)
    {
        using (SHA256 hash = SHA256.Create())
        {
            // Two bytes 0xAB and 0x01, for example, become "AB-01", then "ab01".
            return BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }
    }

    internal static StagedPayload Extract()
    {
        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Veldeza.Payload"))
        {
            if (payload == null) throw new InvalidOperationException("安装包内容缺失，请重新下载。已安装的领航没有被改动。");
            // The whole resource is hashed before any decoding, which leaves the stream at its
            // end, hence the rewind.
            if (Hash(payload) != PayloadHash) throw new InvalidOperationException("安装包校验失败，请重新下载。已安装的领航没有被改动。");
            payload.Position = 0L;
            byte[] header = new byte[HeaderLength];
            // Requires a full header read, the expected dictionary size in bytes 1–4 and the
            // expected uncompressed length in bytes 5–12.
            if (payload.Read(header, 0, HeaderLength) != HeaderLength || BitConverter.ToInt32(header, 1) != DictionarySize || BitConverter.ToInt64(header, 5) != 522089667L)
            {
                throw new InvalidOperationException(Damaged);
            }
            string installRoot = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            // 589198531 >> 20 is 561, so the message asks for about 561 MB.
            long requiredFreeSpace = 589198531L;
            // Checked on the drive holding Program Files, because the temporary folder is created
            // there.
            if (new DriveInfo(Path.GetPathRoot(installRoot)).AvailableFreeSpace < requiredFreeSpace)
            {
                throw new InvalidOperationException("系统盘可用空间不足，解压安装包需要约 " + (requiredFreeSpace >> 20) + " MB 临时空间。请清理后重试。已安装的领航没有被改动。");
            }
            // A GUID in "N" format, 32 hex digits without hyphens, gives each run a fresh folder
            // name.
            string directory = Path.Combine(installRoot, "Veldeza.setup-" + Guid.NewGuid().ToString("N"));
            InstallationPreflight.EnsureProtectedRoot(directory);
            Directory.CreateDirectory(directory);
            FileStream stream = null;
            try
            {
                // Checked after creation because CreateDirectory also succeeds when the path
                // already exists.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException("临时解压目录为链接，已停止安装。已安装的领航没有被改动。");
                }
                InstallationPreflight.EnsureProtectedRoot(directory);
                // CreateNew fails if the file already exists, and DeleteOnClose removes the file
                // once the stream is disposed.
                stream = new FileStream(Path.Combine(directory, "payload.zip"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
                try
                {
                    byte[] properties = new byte[5];
                    Array.Copy(header, properties, 5);
                    SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();
                    decoder.SetDecoderProperties(properties);
                    // Input length is the resource length minus the 13 header bytes; the output
                    // size is the length the header was checked against.
                    decoder.Code(payload, stream, payload.Length - HeaderLength, 522089667L, null);
                    stream.Flush();
                }
                catch (IOException exception)
                {
                    // These two HRESULTs are treated as a full disk; any other IO error is
                    // reported as a damaged package.
                    if (exception.HResult == -2147024784 || exception.HResult == -2147024857)
                    {
                        throw new InvalidOperationException("系统盘可用空间不足，安装包未能解压。请清理后重试。已安装的领航没有被改动。");
                    }
                    throw new InvalidOperationException(Damaged);
                }
                catch (Exception exception)
                {
                    // Messages already translated for the user pass through unchanged; every other
                    // failure becomes Damaged.
                    if (exception is InvalidOperationException) throw;
                    throw new InvalidOperationException(Damaged);
                }
                // Length and hash of the decoded zip are both checked before it is handed out.
                if (stream.Length != 522089667L) throw new InvalidOperationException(Damaged);
                stream.Position = 0L;
                if (Hash(stream) != ArchiveHash) throw new InvalidOperationException(Damaged);
                stream.Position = 0L;
                StagedPayload result = new StagedPayload(stream, directory);
                // Ownership moves to the StagedPayload; nulling the local keeps the finally block
                // from disposing the returned stream.
                stream = null;
                return result;
            }
            finally
            {
                // Only reached on failure, where the stream and its folder are cleaned up here
                // because no caller will own them.
                if (stream != null)
                {
                    stream.Dispose();
                    try { Directory.Delete(directory, false); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}
