/*
 * Probes a Windows machine to see whether it can host a local model-serving setup, then builds a
 * readable report. RunAllChecks clears Results and runs the hardware pass, then the environment
 * pass. Each check appends one TestResult row through Add. The hardware pass also fills Score, the
 * four tier strings and referenceTimeUtc, which the later clock check reads. The two button tests
 * live in their own fields: InstallTestCertificate updates CertificateTest in place, and
 * GetAllResults appends both button tests after Results. GetOverallStatus and BuildReportText only
 * read this shared state, so they reflect whichever checks have run so far.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal class EnvironmentChecker
{
    // ---- 版本 / 連結 ----
    public const string ProbeVersion   = "v06";
    public const string CourseUrl      = "https://training.example/course1";
    /// <summary>
    /// Four TCP ports that CheckPort examines one at a time. When one of the first two is occupied
    /// by an unrecognised program, the suggestion is shorter and leaves out the hint to choose
    /// another port.
    /// </summary>
    public const int OllamaApiPort     = 8501;
    public const int OpenWebUiPort     = 8502;
    public const int McpPort           = 8503;
    public const int PlaywrightPort    = 8504;

    // ---- 門檻 ----
    public const int MinimumRamGb      = 16;
    /// <summary>
    /// Compared against whole gigabytes produced by integer division, so 24.9 GB free counts as 24
    /// and falls short of this minimum.
    /// </summary>
    public const int MinimumFreeDiskGb = 25;

    // ---- 安裝根目錄 ----
    public const string WorkDirectory  = @"C:\PELVAREX-002";

    // ============================================================
    // 報告群組
    // ============================================================
    private const string GroupHardware    = "一、硬體";
    /// <summary>
    /// Group labels double as report section headers; BuildReportText prints a header each time
    /// this value changes between consecutive rows.
    /// </summary>
    private const string GroupEnvironment = "二、環境與權限";
    private const string GroupTests       = "三、實測（需按按鈕）";

    // 憑證測試用的 Subject（測試後會自動移除）
    public const string TestCertificateName = "PELVAREX 環境檢查測試憑證（可刪除）";

    /// <summary>
    /// Sum of the four hardware sub-scores set by RunHardwareChecks; it ranges from 20 (weakest
    /// band in every category) to 100 (strongest in every category).
    /// </summary>
    public int Score;
    /// <summary>
    /// UTC time taken from the HTTP Date header during the speed test; it stays null when that
    /// request fails, which makes CheckSystemTime report Info instead of comparing clocks.
    /// </summary>
    private DateTime? referenceTimeUtc;

    // VPN / 虛擬網卡關鍵字（比對「名稱 + 描述」的小寫字串）
    private static readonly string[] VirtualAdapterKeywords = new[] {
        "vpn", "virtual", "tap-windows", "tun", "wireguard", "wintun",
        "zerotier", "tailscale", "hamachi", "vmware", "virtualbox", "hyper-v",
        "openvpn", "fortinet", "anyconnect", "globalprotect",
    };

    /// <summary>
    /// Rows from the most recent RunAllChecks, in the order the checks ran.
    /// </summary>
    public List<TestResult> Results = new List<TestResult>();
    /// <summary>
    /// Both start as NotTested and are kept outside Results, so Results.Clear never resets them;
    /// GetOverallStatus counts NotTested as a warning.
    /// </summary>
    public TestResult CertificateTest = new TestResult(GroupTests, "SSL 憑證信任測試", TestStatus.NotTested, "尚未測試（請按按鈕）", "");
    public TestResult LanTest = new TestResult(GroupTests, "外網下載實測", TestStatus.NotTested, "尚未測試（請按按鈕）", "");
    /// <summary>
    /// Set only by RunHardwareChecks from the score band; they stay empty until a run happens, and
    /// BuildReportText prints them as they are.
    /// </summary>
    public string tierName = "";
    public string tierDescription = "";
    public string recommendedModel = "";
    public string recommendedPlan = "";

    /// <summary>
    /// Called with a single 4-byte int buffer, which is all CheckAdministrator asks for.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int informationClass, out int information, int length, out int returnLength);

    // ---- 建表工具 ----
    private void Add(string group, string name, TestStatus status, string detail, string suggestion)
    {
        // TestResult arguments follow the order group, name, status, detail, suggestion.
        Results.Add(new TestResult(group, name, status, detail, suggestion));
    }

    /// <summary>
    /// The hardware pass must run first: its speed test stores referenceTimeUtc, and
    /// CheckSystemTime near the end of the environment pass depends on that value.
    /// </summary>
    public void RunAllChecks(Action<string> log)
    {
        // Results is rebuilt on each run. The two button tests are kept separately and survive a
        // rerun.
        Results.Clear();
        log("檢測：硬體 ...");
        RunHardwareChecks(log);
        log("檢測：環境與權限 ...");
        RunEnvironmentChecks(log);
    }

    // ============================================================
    // 一、硬體
    // ============================================================
    private void RunHardwareChecks(Action<string> log)
    {
        int cores;
        // cores is the logical processor count, which is why the CPU row labels it as threads.
        string cpu = GetCpuName(out cores);
        int ramGb = GetTotalRamGb();
        int vramGb;
        string gpu = GetGraphicsInfo(out vramGb);
        int freeC, freeD;
        GetFreeSpaceGb(out freeC, out freeD);
        log("檢測：網路速度 ...");
        DateTime? serverTime;
        // Blocks on the network for up to a 5-second request and then three parallel 6-second
        // downloads before the rest continues; a result of -1 means no download succeeded.
        double mbps = MeasureDownloadSpeed(out serverTime);
        referenceTimeUtc = serverTime;

        // ---- 評分 ----
        int score = 0;
        // Scoring example: 8 GB VRAM (30) + 16 GB RAM (20) + 8 threads (10) + 60 GB free on either
        // drive (15) = 75, which lands in the 中階 band and yields Pass. VRAM below 6 GB still earns
        // 10, while RAM below 8 GB earns nothing.
        if (vramGb >= 12) score += 40;
        else if (vramGb >= 8) score += 30;
        else if (vramGb >= 6) score += 20;
        else score += 10;

        if (ramGb >= 32) score += 30;
        else if (ramGb >= 16) score += 20;
        else if (ramGb >= 8) score += 10;

        if (cores >= 12) score += 15;
        else if (cores >= 8) score += 10;
        else score += 5;

        // Disk points use the better of C and D, so 10 GB on C with 55 GB on D still earns the
        // full 15.
        if (freeC >= 50 || freeD >= 50) score += 15;
        else if (freeC >= 20 || freeD >= 20) score += 10;
        else score += 5;

        Score = score;

        Add(GroupHardware, "CPU", TestStatus.Info, string.Format("{0}（{1} 執行緒）", cpu, cores), "");
        // RAM warns only below MinimumRamGb, even though 8 to 15 GB still earns 10 points in the
        // score above.
        Add(GroupHardware, "RAM", ramGb >= MinimumRamGb ? TestStatus.Info : TestStatus.Warn,
            string.Format("{0} GB", ramGb),
            ramGb >= MinimumRamGb ? "" : string.Format("建議至少 {0} GB RAM，跑高階模型請關閉不必要程式", MinimumRamGb));
        Add(GroupHardware, "顯卡 / VRAM", TestStatus.Info, string.Format("{0}（VRAM 約 {1} GB）", gpu, vramGb), "");

        // A missing or unready D drive leaves freeD at 0, which drops the D part from the text.
        string disk = string.Format("C 槽可用 {0} GB", freeC) + (freeD > 0 ? string.Format("；D 槽可用 {0} GB", freeD) : "");
        Add(GroupHardware, "儲存空間（可用）", TestStatus.Info, disk, "");

        string speed;
        // A negative value is the measurement-failure sentinel. For example, 25.3 Mbps prints as
        // 普通 and 30.0 prints as 良好.
        if (mbps < 0)
            speed = "無法測速（可能無外網）";
        else if (mbps < 10)
            speed = string.Format("約 {0:0.0} Mbps（偏慢）", mbps);
        else if (mbps < 30)
            speed = string.Format("約 {0:0.0} Mbps（普通）", mbps);
        else
            speed = string.Format("約 {0:0.0} Mbps（良好）", mbps);
        Add(GroupHardware, "下載速度", TestStatus.Info, speed, "");

        // Tier cut-offs are 85, 65 and 45. The same 65 and 45 thresholds decide Pass, Warn or Fail
        // for the overall score row below, so both 高階 and 中階 pass.
        if (score >= 85)
        {
            tierName = "高階";
            tierDescription = "可直接在本機執行大型模型";
            recommendedModel = "大型本機模型";
            recommendedPlan = "本機模式";
        }
        else if (score >= 65)
        {
            tierName = "中階";
            tierDescription = "可在本機執行中型模型";
            recommendedModel = "中型本機模型";
            recommendedPlan = "本機模式";
        }
        else if (score >= 45)
        {
            tierName = "入門";
            tierDescription = "僅建議執行小型模型；較大模型請改用 API";
            recommendedModel = "小型本機模型";
            recommendedPlan = "本機 + API 混合";
        }
        else
        {
            tierName = "不足";
            tierDescription = "本機模型建議至少 8 GB VRAM；低規請改用 API 或雲端主機";
            recommendedModel = "API / 雲端模型";
            recommendedPlan = "雲端模式";
        }

        TestStatus overall = score >= 65 ? TestStatus.Pass : (score >= 45 ? TestStatus.Warn : TestStatus.Fail);
        Add(GroupHardware, "綜合評分", overall, string.Format("{0} 分（{1}）", score, tierName), tierDescription);
    }

    // ============================================================
    // 二、環境與權限
    // ============================================================
    private void RunEnvironmentChecks(Action<string> log)
    {
        // Each call appends exactly one row, so the environment group's row order follows this
        // call order.
        CheckWindowsVersion();
        CheckAdministrator();
        CheckWritePermission();
        CheckSystemDriveSpace();
        CheckUserProfilePath();
        CheckHostName();
        log("檢測：服務埠 ...");
        CheckPort(OllamaApiPort, "Ollama API");
        CheckPort(OpenWebUiPort, "Open WebUI");
        CheckPort(McpPort, "MCP");
        CheckPort(PlaywrightPort, "Playwright");
        log("檢測：網路與防火牆 ...");
        CheckNetworkProfile();
        CheckFirewall();
        CheckAntivirus();
        CheckLocalAddresses();
        CheckVirtualAdapters();
        CheckSystemTime();
        CheckOllamaInstall();
    }

    private void CheckWindowsVersion()
    {
        // Missing values come back as empty strings rather than null, so the string operations
        // below need no null checks.
        string product = ReadRegistryString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
        string display = ReadRegistryString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        string buildText = ReadRegistryString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber");
        int build;
        // A failed parse leaves build at 0, which EvaluateWindowsBuild reports as unreadable.
        int.TryParse(buildText, out build);
        // The stored product name can still begin with Windows 10 on builds of 22000 or more, so
        // it is relabelled from the build number: "Windows 10 Pro" becomes "Windows 11 Pro".
        if (build >= 22000 && product.StartsWith("Windows 10"))
            product = "Windows 11" + product.Substring(10);

        string detail = string.Format("{0} {1}（Build {2}，{3}）",
            product, display, buildText, Environment.Is64BitOperatingSystem ? "64 位元" : "32 位元");
        string suggestion;
        TestStatus status = EvaluateWindowsBuild(build, Environment.Is64BitOperatingSystem, out suggestion);
        Add(GroupEnvironment, "Windows 版本", status, detail, suggestion);
    }

    /// <summary>
    /// Pure rule with no machine access. The 64-bit test comes first, so a 32-bit system fails even
    /// when the build is unreadable. After that, a build of 0 or less is unreadable (Warn), a build
    /// below 22000 fails, and anything else passes.
    /// </summary>
    public static TestStatus EvaluateWindowsBuild(int build, bool is64Bit, out string suggestion)
    {
        if (!is64Bit)
        {
            suggestion = "需 64 位元 Windows";
            return TestStatus.Fail;
        }
        if (build <= 0)
        {
            suggestion = "無法讀取版本，請手動確認為 Windows 11";
            return TestStatus.Warn;
        }
        if (build < 22000)
        {
            suggestion = "需 Windows 11（Build 22000 以上）";
            return TestStatus.Fail;
        }
        suggestion = "";
        return TestStatus.Pass;
    }

    public static bool IsRunningAsAdmin()
    {
        return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private void CheckAdministrator()
    {
        // Starts from the role check. The token query can then widen the result, so an
        // administrator account running unelevated also counts; if the query fails or throws, the
        // role result stands.
        bool admin = IsRunningAsAdmin();
        try
        {
            int elevationType, returned;
            // 18 = TokenElevationType：2 = 已提升，3 = 管理員帳號但未提升
            if (GetTokenInformation(WindowsIdentity.GetCurrent().Token, 18, out elevationType, 4, out returned))
                admin = admin || elevationType == 2 || elevationType == 3;
        }
        catch { }

        if (admin)
        {
            Add(GroupEnvironment, "管理員權限", TestStatus.Pass, "目前帳號具系統管理員權限", "");
            return;
        }
        Add(GroupEnvironment, "管理員權限", TestStatus.Warn, "一般使用者", "若安裝被擋，請改用系統管理員身份開啟");
    }

    private void CheckWritePermission()
    {
        // A random 8-hex-character suffix keeps each run's probe folder separate from any leftover
        // folder of an earlier run.
        string dir = @"C:\PELVAREX-write-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "test.txt"), "test");
            File.Delete(Path.Combine(dir, "test.txt"));
            // The non-recursive Directory.Delete succeeds only because the single file was deleted
            // first.
            Directory.Delete(dir);
            // WorkDirectory is only mentioned in the text; nothing here creates or writes to it.
            string note = Directory.Exists(WorkDirectory) ? string.Format("（{0} 已存在）", WorkDirectory) : "";
            Add(GroupEnvironment, "C 槽寫入權限", TestStatus.Pass, "可建立資料夾與寫入檔案" + note, "");
        }
        catch (Exception ex)
        {
            // Cleanup is best effort; any error here is swallowed so that the original exception
            // message is the one reported.
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
            catch { }
            Add(GroupEnvironment, "C 槽寫入權限", TestStatus.Warn, "無法寫入：" + ex.Message,
                "請以系統管理員身份開啟，或確認防毒軟體未阻擋");
        }
    }

    private void CheckSystemDriveSpace()
    {
        try
        {
            // Integer division gives whole gigabytes: at least 25 passes, 15 to 24 warns, and
            // below 15 fails. Any DriveInfo error becomes an Info row rather than a failure.
            long freeGb = new DriveInfo("C:\\").AvailableFreeSpace / 1073741824L;
            if (freeGb >= MinimumFreeDiskGb)
                Add(GroupEnvironment, "C 槽可用空間", TestStatus.Pass,
                    string.Format("{0} GB（需 {1} GB）", freeGb, MinimumFreeDiskGb), "");
            else if (freeGb >= 15)
                Add(GroupEnvironment, "C 槽可用空間", TestStatus.Warn,
                    string.Format("{0} GB（需 {1} GB）", freeGb, MinimumFreeDiskGb),
                    "空間偏少；高階模型約 18 GB，安裝路徑建議 D 槽");
            else
                Add(GroupEnvironment, "C 槽可用空間", TestStatus.Fail,
                    string.Format("僅剩 {0} GB", freeGb), "請先清出空間再安裝");
        }
        catch (Exception ex)
        {
            Add(GroupEnvironment, "C 槽可用空間", TestStatus.Info, "無法讀取：" + ex.Message, "");
        }
    }

    /// <summary>
    /// Any character above code point 127 counts as non-ASCII; an empty string returns true.
    /// </summary>
    private static bool IsAscii(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] > 127)
                return false;
        }
        return true;
    }

    private void CheckUserProfilePath()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        var issues = new List<string>();

        // Only the profile folder is tested for non-ASCII characters; the desktop and documents
        // folders are tested only for the sync-folder name, ignoring case.
        if (!IsAscii(profile))
            issues.Add("使用者資料夾「" + profile + "」含中文或特殊字元");
        if (desktop.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0
            || documents.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0)
            issues.Add("桌面或文件位於 OneDrive 同步資料夾");

        // Problems here are reported as Info, never Warn, so they do not affect the overall status
        // text.
        if (issues.Count == 0)
        {
            Add(GroupEnvironment, "使用者資料夾路徑", TestStatus.Pass, profile, "");
            return;
        }
        Add(GroupEnvironment, "使用者資料夾路徑", TestStatus.Info, string.Join("；", issues.ToArray()),
            "部分工具不支援中文路徑或同步資料夾，請安裝到 C 槽根目錄下");
    }

    private void CheckHostName()
    {
        string host = Dns.GetHostName();
        // Only letters, digits and hyphens are accepted. A name such as "LAB_PC" fails on the
        // underscore and becomes an Info row.
        if (IsAscii(host) && Regex.IsMatch(host, "^[A-Za-z0-9-]+$"))
        {
            Add(GroupEnvironment, "電腦名稱", TestStatus.Pass, host, "");
            return;
        }
        Add(GroupEnvironment, "電腦名稱", TestStatus.Info, host + "（含中文或特殊字元）",
            "建議改為英文電腦名稱，以免部分服務異常");
    }

    /// <summary>
    /// Decision order is: an active TCP listener on the port first, then a system-excluded range,
    /// then an actual bind on loopback. Each branch adds one row and returns, so a port already in
    /// use is never checked against excluded ranges.
    /// </summary>
    private void CheckPort(int port, string service)
    {
        string name = string.Format("埠 {0}（{1}）", port, service);
        bool inUse = false;
        try
        {
            // If listing the listeners throws, the port is treated as free and the later steps
            // decide.
            foreach (IPEndPoint endPoint in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
            {
                if (endPoint.Port == port)
                {
                    inUse = true;
                    break;
                }
            }
        }
        catch { }

        if (inUse)
        {
            string owner = FindPortOwner(port);
            // An owner whose process name starts with either prefix is treated as an earlier
            // install and reported as Info. Any other owner, including an empty name when netstat
            // finds nothing, gives a Warn.
            bool ours = owner.StartsWith("ollama", StringComparison.OrdinalIgnoreCase)
                || owner.StartsWith("python", StringComparison.OrdinalIgnoreCase);
            Add(GroupEnvironment, name, ours ? TestStatus.Info : TestStatus.Warn,
                "已被佔用" + (owner.Length > 0 ? "：" + owner : ""),
                ours ? "可能是先前安裝的服務，可忽略"
                     : (port == OllamaApiPort || port == OpenWebUiPort ? "請關閉佔用此埠的程式" : "請關閉佔用此埠的程式，或安裝時改用其他埠"));
            return;
        }

        // Reached only when nothing is listening; the bind attempt below runs only for ports
        // outside every excluded range.
        string range = FindExcludedPortRange(port);
        if (range.Length > 0)
        {
            Add(GroupEnvironment, name, TestStatus.Warn, "位於系統保留範圍 " + range,
                "請以系統管理員執行 net stop winnat / net start winnat 後再測");
            return;
        }

        try
        {
            // Binds only to loopback and stops at once; the listener exists just long enough to
            // show the port can be opened.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            Add(GroupEnvironment, name, TestStatus.Pass, "可用", "");
        }
        catch (Exception ex)
        {
            Add(GroupEnvironment, name, TestStatus.Warn, "無法監聽：" + ex.Message, "請確認防火牆或其他程式未阻擋");
        }
    }

    /// <summary>
    /// Stdout is read to the end before WaitForExit, which avoids the known stall where the child
    /// blocks on a full output pipe; the 10-second wait applies only after output ends. Any start
    /// or read failure yields an empty string, which callers treat as no matching line.
    /// </summary>
    private static string RunCommand(string fileName, string arguments)
    {
        string output;
        try
        {
            var psi = new ProcessStartInfo(fileName, arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            using (Process process = Process.Start(psi))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(10000);
            }
        }
        catch
        {
            output = "";
        }
        return output;
    }

    private static string FindPortOwner(int port)
    {
        // Reads "netstat -ano" rows as protocol, local address, foreign address, state and PID;
        // headers and any row with fewer than five tokens are skipped.
        string[] lines = RunCommand("netstat", "-ano").Split(new[] { '\n' });
        for (int i = 0; i < lines.Length; i++)
        {
            string[] parts = lines[i].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5) continue;
            if (!parts[1].EndsWith(":" + port)) continue;
            // Only listening rows are considered, so established connections that use the same
            // local port are ignored.
            if (parts[3].ToUpperInvariant() != "LISTENING") continue;
            int pid;
            if (!int.TryParse(parts[4], out pid)) continue;
            try
            {
                // The first listening match wins. If the process has exited or cannot be opened,
                // only the PID is returned.
                return string.Format("{0}（PID {1}）", Process.GetProcessById(pid).ProcessName, pid);
            }
            catch
            {
                return string.Format("PID {0}", pid);
            }
        }
        return "";
    }

    private static string FindExcludedPortRange(int port)
    {
        // Only rows whose first two tokens are both integers count as ranges; headings and
        // separator lines fail the parse and are skipped. The bounds are inclusive: a row "8500
        // 8599" contains 8502 and returns "8500-8599".
        string[] lines = RunCommand("netsh", "interface ipv4 show excludedportrange protocol=tcp").Split(new[] { '\n' });
        for (int i = 0; i < lines.Length; i++)
        {
            string[] parts = lines[i].Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            int start, end;
            if (!int.TryParse(parts[0], out start)) continue;
            if (!int.TryParse(parts[1], out end)) continue;
            if (port < start || port > end) continue;
            return string.Format("{0}-{1}", start, end);
        }
        return "";
    }

    /// <summary>
    /// The searcher is disposed on return, but the collection it produced goes to the caller, which
    /// disposes it with a using block.
    /// </summary>
    private static ManagementObjectCollection QueryWmi(string scope, string query)
    {
        using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query)))
            return searcher.Get();
    }

    private void CheckNetworkProfile()
    {
        try
        {
            var publicProfiles = new List<string>();
            var otherProfiles = new List<string>();
            using (ManagementObjectCollection connections = QueryWmi(@"root\StandardCimv2",
                "SELECT Name, InterfaceAlias, NetworkCategory FROM MSFT_NetConnectionProfile"))
            foreach (ManagementObject mo in connections)
            {
                // NetworkCategory 0 goes to the public list; 2 is labelled domain, and any other
                // nonzero value is labelled private.
                uint category = Convert.ToUInt32(mo["NetworkCategory"]);
                string text = string.Format("{0}（{1}）", mo["InterfaceAlias"], mo["Name"]);
                if (category != 0)
                    otherProfiles.Add(text + (category == 2 ? "：網域" : "：私人"));
                else
                    publicProfiles.Add(text);
            }

            // A single public profile is enough to warn, even when other profiles are private; an
            // empty result also warns, with a connection hint.
            if (publicProfiles.Count > 0)
                Add(GroupEnvironment, "網路設定檔", TestStatus.Warn, "公用網路：" + string.Join("、", publicProfiles.ToArray()),
                    "請將網路設定為「私人」，以免區網連線被擋");
            else if (otherProfiles.Count == 0)
                Add(GroupEnvironment, "網路設定檔", TestStatus.Warn, "讀不到網路設定檔", "請確認網路已連線");
            else
                Add(GroupEnvironment, "網路設定檔", TestStatus.Pass, string.Join("、", otherProfiles.ToArray()), "");
        }
        catch (Exception ex)
        {
            Add(GroupEnvironment, "網路設定檔", TestStatus.Info, "無法讀取：" + ex.Message, "");
        }
    }

    private void CheckFirewall()
    {
        try
        {
            var profiles = new List<string>();
            // Enabled is read as an integer: 0 shows as off and any other value as on.
            using (ManagementObjectCollection firewallProfiles = QueryWmi(@"root\StandardCimv2", "SELECT Name, Enabled FROM MSFT_NetFirewallProfile"))
            foreach (ManagementObject mo in firewallProfiles)
                profiles.Add(string.Format("{0}：{1}", mo["Name"], Convert.ToInt32(mo["Enabled"]) == 0 ? "關閉" : "開啟"));

            // Third-party firewall names come from the security center namespace; an empty list
            // leaves out the extra text and hint. The row is Info whatever the profile states are.
            string products = string.Join("、", GetSecurityProducts("FirewallProduct").ToArray());
            Add(GroupEnvironment, "防火牆", TestStatus.Info,
                string.Join("；", profiles.ToArray()) + (products.Length > 0 ? "；第三方防火牆：" + products : ""),
                "安裝後若區網連不到，請允許服務埠" + (products.Length > 0 ? "，並檢查第三方防火牆設定" : ""));
        }
        catch (Exception ex)
        {
            Add(GroupEnvironment, "防火牆", TestStatus.Info, "無法讀取：" + ex.Message, "");
        }
    }

    /// <summary>
    /// Any WMI failure returns an empty list instead of throwing, so callers treat it as nothing
    /// detected.
    /// </summary>
    private static List<string> GetSecurityProducts(string productClass)
    {
        var names = new List<string>();
        try
        {
            using (ManagementObjectCollection products = QueryWmi(@"root\SecurityCenter2", "SELECT displayName FROM " + productClass))
            foreach (ManagementObject mo in products)
            {
                if (mo["displayName"] != null)
                    names.Add(mo["displayName"].ToString());
            }
        }
        catch { }
        return names;
    }

    private void CheckAntivirus()
    {
        List<string> products = GetSecurityProducts("AntiVirusProduct");
        // True when at least one reported product lacks the built-in product name. An empty list
        // gives false, so detecting no products yields Info with 未偵測到.
        bool thirdParty = products.Any(p => p.IndexOf("Windows Defender", StringComparison.OrdinalIgnoreCase) < 0);
        Add(GroupEnvironment, "防毒軟體", thirdParty ? TestStatus.Warn : TestStatus.Info,
            products.Count > 0 ? string.Join("、", products.ToArray()) : "未偵測到",
            "安裝被擋時請檢查防毒隔離區" + (thirdParty ? "；第三方防毒請將安裝資料夾加入白名單" : ""));
    }

    public static bool IsPrivateAddress(IPAddress address)
    {
        byte[] b = address.GetAddressBytes();
        if (b[0] == 10) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        if (b[0] == 192) return b[1] == 168;
        return false;
    }

    /// 列出啟用中網卡（排除 Loopback）的區網 IPv4
    public static List<IPAddress> GetActiveIpAddresses()
    {
        // Keeps only private addresses; 169.254 addresses need no separate skip here because
        // IsPrivateAddress already rejects them.
        var result = new List<IPAddress>();
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (UnicastIPAddressInformation a in nic.GetIPProperties().UnicastAddresses)
            {
                if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IsPrivateAddress(a.Address)) result.Add(a.Address);
            }
        }
        return result;
    }

    private void CheckLocalAddresses()
    {
        var lanIps = new List<string>();    // 區網 IPv4
        var wanIps = new List<string>();    // 公網 IPv4
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (UnicastIPAddressInformation a in nic.GetIPProperties().UnicastAddresses)
            {
                if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                byte[] bytes = a.Address.GetAddressBytes();
                // 169.254.x.x link-local addresses are dropped, so they are counted as neither LAN
                // nor public.
                if (bytes[0] == 169 && bytes[1] == 254) continue;
                string text = string.Format("{0}（{1}）", a.Address, nic.Name);
                // Any IPv4 that survives the skips and is not private is listed as public.
                if (!IsPrivateAddress(a.Address))
                    wanIps.Add(text);
                else
                    lanIps.Add(text);
            }
        }

        // A LAN address passes even when public addresses are also present; only a machine with no
        // private IPv4 gets a warning.
        if (lanIps.Count > 0)
            Add(GroupEnvironment, "區網 IP", TestStatus.Pass,
                string.Join(" / ", lanIps.ToArray()) + (wanIps.Count > 0 ? "；公網：" + string.Join(" / ", wanIps.ToArray()) : ""), "");
        else
            Add(GroupEnvironment, "區網 IP", TestStatus.Warn,
                wanIps.Count > 0 ? "僅有公網 IP：" + string.Join(" / ", wanIps.ToArray()) : "未偵測到區網 IP",
                "請確認網路已連線");
    }

    private void CheckVirtualAdapters()
    {
        var found = new List<string>();
        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
        for (int i = 0; i < nics.Length; i++)
        {
            NetworkInterface nic = nics[i];
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            // Name and description are lowercased and searched for each keyword as a substring, so
            // a short keyword also matches inside longer words. Only adapters that are down are
            // excluded; loopback adapters are not excluded here.
            string text = (nic.Name + " " + nic.Description).ToLowerInvariant();
            if (VirtualAdapterKeywords.Any(k => text.Contains(k)))
                found.Add(nic.Name + "（" + nic.Description + "）");
        }

        if (found.Count == 0)
            Add(GroupEnvironment, "VPN / 虛擬網卡", TestStatus.Pass, "未偵測到", "");
        else
            Add(GroupEnvironment, "VPN / 虛擬網卡", TestStatus.Warn, "偵測到：" + string.Join("、", found.ToArray()),
                "VPN 可能影響區網連線與下載，必要時請暫時關閉");
    }

    private void CheckSystemTime()
    {
        if (!referenceTimeUtc.HasValue)
        {
            Add(GroupEnvironment, "系統時間", TestStatus.Info,
                "無法取得參考時間；本機 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "外網不可達時無法比對；請確認系統時間準確");
            return;
        }

        // The absolute difference is used, so a clock that is ahead or behind counts the same. For
        // example, 3.4 minutes passes and prints 小於 4 分鐘 (floor plus one), while 12 minutes warns.
        // The reference was captured earlier in the run, so the time elapsed since the speed test
        // is part of the difference.
        double minutes = Math.Abs((DateTime.UtcNow - referenceTimeUtc.Value).TotalMinutes);
        if (minutes > 10)
            Add(GroupEnvironment, "系統時間", TestStatus.Warn, string.Format("與網路時間相差約 {0:0} 分鐘", minutes),
                "Let's Encrypt 等憑證對系統時間敏感，請校時（控制台 → 時間 / w32tm /resync）");
        else
            Add(GroupEnvironment, "系統時間", TestStatus.Pass,
                string.Format("與網路時間相差小於 {0:0} 分鐘", Math.Floor(minutes) + 1), "");
    }

    private void CheckOllamaInstall()
    {
        object value = null;
        try
        {
            // Reads the key's default (unnamed) value through the 64-bit registry view. A missing
            // key or any error leaves value null, which reports 未偵測到; the row is Info either way.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Ollama"))
            {
                if (key != null)
                    value = key.GetValue("");
            }
        }
        catch { }
        Add(GroupEnvironment, "Ollama 是否另裝", TestStatus.Info, value != null ? "偵測到：" + value : "未偵測到", "");
    }

    /// <summary>
    /// Opens the local machine hive through the 64-bit view so a 32-bit process is not redirected
    /// to the WOW64 copy. A missing key, a missing value and an error all return an empty string.
    /// </summary>
    private static string ReadRegistryString(string keyPath, string valueName)
    {
        try
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(keyPath))
            {
                object value = key != null ? key.GetValue(valueName) : null;
                return value != null ? value.ToString() : "";
            }
        }
        catch
        {
            return "";
        }
    }

    // ============================================================
    // 三、實測：憑證信任（暫時匯入 TrustedRoot，隨即移除）
    // ============================================================
    public void InstallTestCertificate()
    {
        // Creates a throwaway self-signed CA certificate, adds it to the current user's trusted
        // root store and confirms it by thumbprint. It then removes the certificate and confirms
        // the removal. Every outcome is written to CertificateTest.
        X509Certificate2 certificate;
        try
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + TestCertificateName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marked as a critical CA constraint with path length 0, so the certificate is
                // shaped as a root rather than a leaf.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
                // Validity starts one hour in the past and ends one day ahead, so a small clock
                // difference does not make the certificate not yet valid.
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddHours(-1d), DateTimeOffset.Now.AddDays(1d)))
                {
                    // Rebuilt from its public DER export, so the copy added to the store carries
                    // no private key.
                    certificate = new X509Certificate2(created.Export(X509ContentType.Cert));
                }
            }
        }
        catch (Exception ex)
        {
            SetCertificateResult(TestStatus.Warn, "無法建立測試憑證：" + ex.Message, "此系統可能不支援，略過即可");
            return;
        }

        // Uses the CurrentUser location. The outer finally closes the store on every path,
        // including the early return after a refused add.
        X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        try
        {
            try
            {
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    store.Add(certificate);
                }
                catch (CryptographicException)
                {
                    // A refused add ends the test as Fail with no removal attempt, since nothing
                    // was added.
                    SetCertificateResult(TestStatus.Fail, "無法寫入受信任的根憑證存放區",
                        "可能被公司政策或防毒封鎖；HTTPS 相關安裝可能失敗");
                    return;
                }

                // Returning from Add is not taken as proof of success; presence is confirmed by
                // thumbprint, and a miss is reported as Fail.
                bool added = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0;
                bool removed = false;
                try
                {
                    store.Remove(certificate);
                    // removed stays false if Remove throws or the thumbprint is still found; the
                    // detail then asks for manual deletion by subject name.
                    removed = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0;
                }
                catch (CryptographicException) { }

                string cleanup = removed ? "測試憑證已自動移除" : "自動移除失敗，請手動刪除「" + TestCertificateName + "」";
                if (added)
                    SetCertificateResult(TestStatus.Pass, "可匯入受信任根憑證；" + cleanup, "");
                else
                    SetCertificateResult(TestStatus.Fail, "匯入後找不到測試憑證；" + cleanup,
                        "可能被公司政策或防毒攔截；HTTPS 相關安裝可能失敗");
            }
            catch (Exception ex)
            {
                SetCertificateResult(TestStatus.Fail, "憑證測試失敗：" + ex.Message, "請以系統管理員身份重試");
            }
        }
        finally
        {
            store.Close();
        }
    }

    /// <summary>
    /// Mutates the existing CertificateTest object rather than replacing it, so GetAllResults,
    /// which appends that same instance, sees the new values.
    /// </summary>
    private void SetCertificateResult(TestStatus status, string detail, string suggestion)
    {
        CertificateTest.Status = status;
        CertificateTest.Detail = detail;
        CertificateTest.Suggestion = suggestion;
    }

    // ============================================================
    // 報告
    // ============================================================
    public string GetOverallStatus()
    {
        // Precedence: any Fail wins, then any Warn or NotTested; Info and Pass rows never lower
        // the result. Because the button tests start as NotTested, the text cannot be 全部通過 until
        // both have been given another status.
        List<TestResult> all = GetAllResults();
        if (all.Any(r => r.Status == TestStatus.Fail))
            return "未通過：請先處理 FAIL 項目";
        if (all.Any(r => r.Status == TestStatus.Warn || r.Status == TestStatus.NotTested))
            return "大致可用（有警告" + (all.Any(r => r.Status == TestStatus.NotTested) ? "，且有實測尚未執行" : "") + "）";
        return "全部通過";
    }

    public List<TestResult> GetAllResults()
    {
        var all = new List<TestResult>(Results);
        // The two button tests are always appended after Results, so they come last in the
        // report.
        all.Add(CertificateTest);
        all.Add(LanTest);
        return all;
    }

    public string BuildReportText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("============================================================");
        sb.AppendLine("PELVAREX 環境檢查報告");
        sb.AppendLine("============================================================");
        // Uses the local time, machine name and user name at the moment the report is built, not
        // when the checks ran.
        sb.AppendLine(string.Format("時間：{0:yyyy-MM-dd HH:mm:ss}｜電腦：{1}｜使用者：{2}", DateTime.Now, Environment.MachineName, Environment.UserName));
        sb.AppendLine();
        sb.AppendLine("整體結果：" + GetOverallStatus());
        sb.AppendLine();

        // Starts as null so the first row always opens a header.
        string group = null;
        foreach (TestResult r in GetAllResults())
        {
            // A header is written each time r.Group differs from the previous row, so rows sharing
            // a value must be adjacent to get a single header.
            if (r.Group != group)
            {
                group = r.Group;
                sb.AppendLine("");
                sb.AppendLine(group);
                sb.AppendLine("------------------------------------------------------------");
            }
            // Carriage returns are stripped so a multi-line detail uses bare line feeds in the
            // text output.
            sb.AppendLine(string.Format("[{0}] {1}：{2}", r.StatusText, r.Name, r.Detail.Replace("\r", "")));
            // Suggestions print for every non-Pass row with text, so a Pass row's suggestion is
            // never shown.
            if (!string.IsNullOrEmpty(r.Suggestion) && r.Status != TestStatus.Pass)
                sb.AppendLine("    建議：" + r.Suggestion.Replace("\r", ""));
        }

        sb.AppendLine("============================================================");
        // These lines print empty after the colon if RunHardwareChecks has not run.
        sb.AppendLine("硬體等級：" + tierName);
        sb.AppendLine("等級說明：" + tierDescription);
        sb.AppendLine("建議模型：" + recommendedModel);
        sb.AppendLine("建議方案：" + recommendedPlan);
        sb.AppendLine("------------------------------------------------------------");
        sb.AppendLine("狀態說明：");
        sb.AppendLine();
        sb.AppendLine("PASS：符合需求");
        sb.AppendLine("WARN：可用，但建議依說明處理");
        sb.AppendLine("FAIL：需先處理才能安裝");
        sb.AppendLine("INFO：僅供參考");
        sb.AppendLine("未測：實測尚未執行");
        sb.AppendLine("============================================================");
        // CourseUrl is a non-empty constant, so the fallback text appears only if it is set to
        // empty.
        sb.AppendLine("課程網址：" + (CourseUrl.Length > 0 ? CourseUrl : "（未設定）"));
        return sb.ToString();
    }

    // ============================================================
    // 硬體資訊
    // ============================================================
    private static string GetCpuName(out int cores)
    {
        // Set before the query, so the count is valid even when WMI fails.
        cores = Environment.ProcessorCount;
        try
        {
            using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
            {
                // Returns the first processor entry that has a name; on multi-socket machines only
                // that one name is shown.
                foreach (ManagementObject mo in searcher.Get())
                {
                    if (mo["Name"] == null) continue;
                    return mo["Name"].ToString().Trim();
                }
            }
        }
        catch { }
        return "未知 CPU";
    }

    private static int GetTotalRamGb()
    {
        try
        {
            // Sums every module's Capacity in bytes and rounds to whole GB: two 8589934592-byte
            // modules give 16. Any WMI error returns 8 instead.
            double total = 0d;
            using (var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    if (mo["Capacity"] != null)
                        total += Convert.ToDouble(mo["Capacity"]);
                }
            }
            return (int)Math.Round(total / 1073741824.0);
        }
        catch
        {
            return 8;
        }
    }

    private static string GetGraphicsInfo(out int vramGb)
    {
        vramGb = 0;
        string name = "未知顯卡";

        // 先讀顯示卡驅動的登錄值（Win32_VideoController 的 AdapterRAM 上限常被截在 4 GB）
        try
        {
            // Scans each display adapter's driver key under this device class key and keeps the
            // one reporting the most memory, taking its DriverDesc as the name.
            using (RegistryKey classKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
            {
                if (classKey != null)
                {
                    foreach (string sub in classKey.GetSubKeyNames())
                    {
                        // Adapter instances use four-character names such as 0000; all other
                        // subkeys are skipped.
                        if (sub.Length != 4) continue;
                        using (RegistryKey adapter = classKey.OpenSubKey(sub))
                        {
                            if (adapter == null) continue;
                            // Prefers the 64-bit size value; the 32-bit value is used only when
                            // the first is absent or not positive.
                            long bytes = ToRegistryLong(adapter.GetValue("HardwareInformation.qwMemorySize"));
                            if (bytes <= 0)
                                bytes = ToRegistryLong(adapter.GetValue("HardwareInformation.MemorySize"));
                            // Rounded to whole GB: 6442450944 bytes gives 6, while anything under
                            // 0.5 GB rounds to 0 and is never kept.
                            int gb = (int)Math.Round(bytes / 1073741824.0);
                            if (gb > vramGb)
                            {
                                vramGb = gb;
                                object desc = adapter.GetValue("DriverDesc");
                                if (desc != null)
                                    name = desc.ToString();
                            }
                        }
                    }
                }
            }
        }
        catch { }

        // The WMI query is a fallback used only when no registry entry reported memory.
        if (vramGb > 0)
            return name;

        try
        {
            using (var searcher = new ManagementObjectSearcher("SELECT Name, AdapterRAM FROM Win32_VideoController"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    if (mo["AdapterRAM"] == null) continue;
                    // Same largest-wins rule as above; the name changes only when a larger value
                    // is found.
                    int gb = (int)Math.Round(Convert.ToInt64(mo["AdapterRAM"]) / 1073741824.0);
                    if (gb > vramGb)
                    {
                        vramGb = gb;
                        if (mo["Name"] != null)
                            name = mo["Name"].ToString();
                    }
                }
            }
        }
        catch { }
        return name;
    }

    /// <summary>
    /// Turns a registry value into a byte count. A DWORD arrives as int and is widened as unsigned,
    /// so -2147483648 becomes 2147483648 (2 GB). Binary values of 8 or more bytes are read by
    /// BitConverter as Int64, and 4 to 7 bytes as UInt32; anything else gives 0.
    /// </summary>
    private static long ToRegistryLong(object value)
    {
        if (value == null) return 0L;
        if (value is long) return (long)value;
        if (value is int) return (uint)(int)value;
        byte[] bytes = value as byte[];
        if (bytes != null)
        {
            if (bytes.Length >= 8) return BitConverter.ToInt64(bytes, 0);
            if (bytes.Length >= 4) return BitConverter.ToUInt32(bytes, 0);
        }
        return 0L;
    }

    /// <summary>
    /// Only drives whose names start with C: or D: are read; unready drives and errors leave the
    /// value at 0.
    /// </summary>
    private static void GetFreeSpaceGb(out int freeC, out int freeD)
    {
        freeC = 0;
        freeD = 0;
        try
        {
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                if (!d.IsReady) continue;
                if (d.Name.StartsWith("C:", StringComparison.OrdinalIgnoreCase))
                    freeC = (int)(d.AvailableFreeSpace / 1073741824L);
                else if (d.Name.StartsWith("D:", StringComparison.OrdinalIgnoreCase))
                    freeD = (int)(d.AvailableFreeSpace / 1073741824L);
            }
        }
        catch { }
    }

    // 取得伺服器時間（HTTP Date）並以 3 條並行下載估算速度（Mbps）；失敗回傳 -1
    private static double MeasureDownloadSpeed(out DateTime? serverTimeUtc)
    {
        serverTimeUtc = null;
        try
        {
            // Adds TLS 1.2 to the allowed protocols without removing any already enabled; the
            // setting is process-wide.
            ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(5d);
                // Only the Date header is used; the body is not read, and any failure just leaves
                // serverTimeUtc null.
                HttpResponseMessage response = client.GetAsync("https://www.microsoft.com/").Result;
                if (response.Headers.Date.HasValue)
                    serverTimeUtc = response.Headers.Date.Value.UtcDateTime;
            }
        }
        catch { }

        try
        {
            string url = "https://download.example/speedtest.bin";
            long bytes = 0L;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Three downloads of the same file run in parallel, each with its own client and a
            // 6-second timeout. One stopwatch covers all three, so the elapsed time is that of the
            // slowest. Example: 30,000,000 bytes in total over 4 s gives 30e6 × 8 / 1e6 / 4 = 60
            // Mbps.
            Parallel.For(0, 3, i =>
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(6d);
                    try
                    {
                        // Interlocked.Add is needed because the three bodies update bytes
                        // concurrently. A failed or timed-out download adds nothing, so partial
                        // success still yields a speed.
                        Interlocked.Add(ref bytes, client.GetByteArrayAsync(url).Result.Length);
                    }
                    catch { }
                }
            });
            stopwatch.Stop();
            // The method falls through to -1 only when no download returned any bytes.
            if (bytes > 0L && stopwatch.Elapsed.TotalSeconds > 0d)
                return bytes * 8d / 1e+06 / stopwatch.Elapsed.TotalSeconds;
        }
        catch { }
        return -1d;
    }
}
