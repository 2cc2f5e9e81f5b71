using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

internal static class InstallationPreflight {
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus {
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
    }

    internal const string RunningMessage =
        "检测到领航仍在运行，安装尚未开始。\n\n" +
        "请先在领航中主动断开连接，再退出领航，然后返回安装器点击“安装”。\n" +
        "本安装器不会自动断开 VPN 或强制结束程序。";

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int information, out IntPtr buffer, out int bytes);
    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(IntPtr buffer);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(SafeHandle service, out ServiceStatus status);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);

    /// <summary>
    /// Returns the SID of the account signed in to this process's session. It is accepted only when
    /// it has the S-1-5-21 shape of a personal account, so built-in and service accounts are
    /// rejected.
    /// </summary>
    internal static string DesignatedUserSid() {
        string[] values = new string[2];
        int[] types = { 5, 7 };
        for (int index = 0; index < types.Length; index += 1) {
            IntPtr text; int length;
            if (!WTSQuerySessionInformation(IntPtr.Zero, Process.GetCurrentProcess().SessionId, types[index], out text, out length)) {
                throw new InvalidOperationException("无法确定当前桌面的账号，安装未开始。");
            }
            try {
                values[index] = Marshal.PtrToStringUni(text);
            } finally {
                WTSFreeMemory(text);
            }
        }
        if (string.IsNullOrWhiteSpace(values[0])) {
            throw new InvalidOperationException("无法确定当前桌面的账号，安装未开始。");
        }
        // values[1] is passed as the domain and values[0] as the account name. Translate throws if
        // the pair cannot be resolved.
        string sid = ((SecurityIdentifier)new NTAccount(values[1], values[0]).Translate(typeof(SecurityIdentifier))).Value;
        if (!Regex.IsMatch(sid, @"\AS-1-5-21-(?:\d+-){2}\d+-\d+\z")) {
            throw new InvalidOperationException("网络服务必须绑定当前桌面的个人账号。");
        }
        return sid;
    }

    /// <summary>
    /// A stop counts as clean only when the raw state is 1 and both exit codes are zero. A service
    /// that stopped after an error fails here.
    /// </summary>
    private static void RequireCleanStop(ServiceController service) {
        ServiceStatus status;
        if (!QueryServiceStatus(service.ServiceHandle, out status)) {
            throw new Win32Exception();
        }
        if (status.CurrentState != 1 || status.Win32ExitCode != 0 || status.ServiceSpecificExitCode != 0) {
            throw new InvalidOperationException("网络服务未确认干净停止。请等待服务恢复，再回领航恢复本地网络，之后重试。");
        }
    }
    /// <summary>
    /// Returns quietly when the service cannot be read, for example when it is not installed. Fails
    /// when it is starting or stopping, when ownership.json exists, or when the broker reports
    /// active use.
    /// </summary>
    internal static void StopIdleOwnedBroker(string destination) {
        string ownership = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VeldezaNetworkV2", "wfp", "ownership.json");
        if (File.Exists(ownership)) {
            throw new InvalidOperationException("上次断线保护尚未恢复。请用对应版本主动恢复本地网络后再升级，安装尚未开始。");
        }
        using (ServiceController service = new ServiceController("VeldezaNetworkV2")) {
            ServiceControllerStatus state;
            try { state = service.Status; } catch (InvalidOperationException) { return; }
            if (state == ServiceControllerStatus.Stopped) {
                RequireCleanStop(service);
                return;
            }
            if (state != ServiceControllerStatus.Running) {
                throw new InvalidOperationException("领航网络服务仍在启动或停止，请稍后重试。安装尚未开始。");
            }
            // A failed status read gets one retry after 100 ms, and a second IOException ends the
            // install. InvalidOperationException from the check is never retried.
            for (int attempt = 0; ; attempt += 1) {
                try { RequireIdleOwnedBroker(destination); break; }
                catch (IOException) {
                    if (attempt != 0) {
                        throw new InvalidOperationException("无法读取原网络服务状态，请稍后重试。安装尚未开始。");
                    }
                    Thread.Sleep(100);
                }
            }
            service.Stop();
            // If the service has not stopped within 15 seconds, this throws instead of continuing.
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
            RequireCleanStop(service);
        }
    }

    private static void RequireIdleOwnedBroker(string destination) {
        // Identification level lets the server identify this client but not act as it.
        using (NamedPipeClientStream client = new NamedPipeClientStream(".", "VeldezaNetworkV2", PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Identification)) {
            try { client.Connect(3000); }
            catch { throw new InvalidOperationException("领航网络服务仍被占用。请先主动断开并退出领航，再重试；没有停止连接。"); }
            uint serverPid;
            // The pipe server's process must be the service executable inside destination. Any
            // other process holding the pipe name stops the upgrade before a status request is
            // sent.
            if (!GetNamedPipeServerProcessId(client.SafePipeHandle, out serverPid) || serverPid == 0) {
                throw new InvalidOperationException("无法核对原网络服务身份，已停止升级。");
            }
            using (Process process = Process.GetProcessById((int)serverPid)) {
                if (!string.Equals(Path.GetFullPath(process.MainModule.FileName),
                    Path.GetFullPath(Path.Combine(destination, "resources", "app", "desktop", "runtime", "VeldezaNetworkService.exe")), StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException("原网络服务的程序路径不符，已停止升级。");
                }
            }
            // Both wrappers leave the pipe open, so only the outer using closes it.
            using (StreamWriter writer = new StreamWriter(client, new UTF8Encoding(false), 4096, true)) {
                writer.AutoFlush = true;
                using (StreamReader reader = new StreamReader(client, new UTF8Encoding(false), false, 4096, true)) {
                    writer.WriteLine("{\"action\":\"status\"}");
                    Task<string> response = reader.ReadLineAsync();
                    // A null line means the server closed the pipe. Closing and timing out both
                    // throw IOException, so the caller's single retry covers them.
                    if (!response.Wait(3000) || response.Result == null) {
                        throw new IOException("Idle broker query closed or timed out");
                    }
                    Dictionary<string, object> result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response.Result);
                    // The reply must carry boolean true for ok and boolean false for busy. A
                    // missing key or a string value fails the check.
                    if (!result.ContainsKey("ok") || !Equals(result["ok"], true) ||
                        !result.ContainsKey("busy") || !Equals(result["busy"], false)) {
                        throw new InvalidOperationException("领航网络服务仍有连接，安装未开始。请主动断开后重试。");
                    }
                    // A missing protectionHeld key counts as not held.
                    if (result.ContainsKey("protectionHeld") && Equals(result["protectionHeld"], true)) {
                        throw new InvalidOperationException("领航断线保护尚未完成恢复，请先恢复本地网络后重试。");
                    }
                }
            }
        }
    }

    /// <summary>
    /// The target must lie strictly below Program Files; Program Files itself is rejected. Every
    /// existing folder from the target up to the root must be free of links, owned by a trusted
    /// SID, and grant no risky rights to anyone else.
    /// </summary>
    internal static void EnsureProtectedRoot(string destination) {
        string root = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).TrimEnd(Path.DirectorySeparatorChar);
        string target = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("系统服务只能安装在受保护的 Program Files 目录。");
        }
        HashSet<string> trusted = new HashSet<string>(new string[] { "S-1-5-18", "S-1-5-32-544", "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464" });
        uint risky = 0x00000002 | 0x00000004 | 0x00000010 | 0x00000040 | 0x00000100 | 0x00010000 | 0x00040000 | 0x00080000 | 0x10000000 | 0x40000000;
        // Levels that do not exist yet are skipped, so a new destination is judged by its existing
        // ancestors.
        for (string path = target; path != null && path.Length >= root.Length; path = Path.GetDirectoryName(path)) {
            if (!Directory.Exists(path)) { continue; }
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                throw new InvalidOperationException("安装目录包含链接，已停止安装。");
            }
            DirectorySecurity security = Directory.GetAccessControl(path);
            if (!trusted.Contains(((SecurityIdentifier)security.GetOwner(typeof(SecurityIdentifier))).Value)) {
                throw new InvalidOperationException("安装目录所有者不安全，已停止安装。");
            }
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                // Deny entries and inherit-only entries are ignored. Only Allow entries that apply
                // to this folder itself count.
                if (rule.AccessControlType == AccessControlType.Allow &&
                    (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
                    ((uint)rule.FileSystemRights & risky) != 0 &&
                    !trusted.Contains(((SecurityIdentifier)rule.IdentityReference).Value)) {
                    throw new InvalidOperationException("安装目录允许普通账号写入，已停止安装。");
                }
            }
        }
    }

    /// <summary>
    /// Only a Veldeza process running from this destination blocks the install. If a process's
    /// module path cannot be read, it is treated as running from here.
    /// </summary>
    internal static void EnsureClientStopped(string destination) {
        string expected = Path.GetFullPath(Path.Combine(destination, "Veldeza.exe"));
        foreach (Process process in Process.GetProcessesByName("Veldeza")) {
            using (process) {
                try {
                    if (string.Equals(Path.GetFullPath(process.MainModule.FileName), expected, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidOperationException(RunningMessage);
                    }
                } catch (Win32Exception) {
                    throw new InvalidOperationException(RunningMessage);
                }
            }
        }
    }

    /// <summary>
    /// Returns the names of entries whose existing file already matches the package by length and
    /// SHA-256. Every other existing file must be free to open exclusively. Any bad path, link,
    /// unsafe ACL or locked file throws before anything is written.
    /// </summary>
    internal static HashSet<string> CheckFiles(string destination, ZipArchive archive) {
        HashSet<string> unchanged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        foreach (ZipArchiveEntry entry in archive.Entries) {
            string name = entry.FullName;
            // Rejects backslashes, drive letters, rooted names and any ".." segment before the
            // prefix check below.
            if (name.Contains("\\") || name.Contains(":") || Path.IsPathRooted(name) || Array.IndexOf(name.Split('/'), "..") >= 0) {
                throw new InvalidDataException("安装包路径无效。");
            }
            string path = Path.GetFullPath(Path.Combine(destination, name.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("安装包路径越界。");
            }
            // Each entry's parent folder must itself pass the Program Files protection checks.
            EnsureProtectedRoot(Path.GetDirectoryName(path));
            for (string existing = path; existing != null && existing.Length >= destination.Length; existing = Path.GetDirectoryName(existing)) {
                if ((File.Exists(existing) || Directory.Exists(existing)) && (File.GetAttributes(existing) & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidOperationException("安装目录中存在链接，请联系在线客服核查。");
                }
            }
            // Names ending in "/" are folder entries and carry no file to compare.
            if (!name.EndsWith("/") && File.Exists(path)) {
                FileSecurity security = File.GetAccessControl(path);
                HashSet<string> trusted = new HashSet<string>(new string[] { "S-1-5-18", "S-1-5-32-544", "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464" });
                uint risky = 0x00000002 | 0x00000004 | 0x00000010 | 0x00000040 | 0x00000100 | 0x00010000 | 0x00040000 | 0x00080000 | 0x10000000 | 0x40000000;
                if (!trusted.Contains(((SecurityIdentifier)security.GetOwner(typeof(SecurityIdentifier))).Value)) {
                    throw new InvalidOperationException("安装文件所有者不安全，已停止安装。");
                }
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                    if (rule.AccessControlType == AccessControlType.Allow &&
                        (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
                        ((uint)rule.FileSystemRights & risky) != 0 &&
                        !trusted.Contains(((SecurityIdentifier)rule.IdentityReference).Value)) {
                        throw new InvalidOperationException("安装文件允许普通账号写入，已停止安装。");
                    }
                }
                try {
                    // A length mismatch skips hashing and goes straight to the lock test.
                    if (new FileInfo(path).Length == entry.Length) {
                        using (SHA256 hash = SHA256.Create())
                        using (FileStream existingFile = File.OpenRead(path))
                        using (Stream package = entry.Open()) {
                            if (BitConverter.ToString(hash.ComputeHash(existingFile)) == BitConverter.ToString(hash.ComputeHash(package))) {
                                // Matching files skip the lock test, so an identical file that is
                                // in use does not block the install.
                                unchanged.Add(name); continue;
                            }
                        }
                    }
                    // FileShare.None fails with IOException while any other process has the file
                    // open.
                    using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                } catch (IOException) {
                    throw new InvalidOperationException("安装尚未开始，文件“" + Path.GetFileName(path) + "”仍被占用。请关闭领航及相关程序后重试；现有文件尚未被覆盖。");
                } catch (UnauthorizedAccessException) {
                    throw new InvalidOperationException("安装尚未开始，无法更新“" + Path.GetFileName(path) + "”。请确认已退出领航，并以管理员身份运行安装器；现有文件尚未被覆盖。");
                }
            }
        }
        return unchanged;
    }
}
