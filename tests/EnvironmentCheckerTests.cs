/*
 * Exercises EnvironmentChecker's evaluation helpers and report assembly without a window. It
 * covers the certificate round trip against the current user's root store, Windows build
 * thresholds, the system-time wording, private address ranges, the overall verdict and the grouped
 * report text. Several tests build a fresh checker, add TestResult rows to its Results list by
 * hand and then read GetOverallStatus or BuildReportText. Those tests depend on a new checker
 * starting with empty Results and with untested certificate and LAN tests.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Xunit;

public class EnvironmentCheckerTests
{
    [Fact]
    public void InstallTestCertificate_PassesAndLeavesNoCertificateInTheStore()
    {
        EnvironmentChecker checker = new EnvironmentChecker();
        // InstallTestCertificate both imports and removes its certificate, so the store check
        // below expects no match even though the import passed.
        checker.InstallTestCertificate();

        // Passing Detail as the message makes a failing run say why the import did not pass.
        Assert.True(checker.CertificateTest.Status == TestStatus.Pass, checker.CertificateTest.Detail);
        Assert.Equal("可匯入受信任根憑證；測試憑證已自動移除", checker.CertificateTest.Detail);
        // The report joins the test name and detail with a full-width colon, so the updated
        // CertificateTest must show up in BuildReportText.
        Assert.Contains(checker.CertificateTest.Name + "：" + checker.CertificateTest.Detail, checker.BuildReportText());
        X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // With validOnly false, the search counts any certificate with the test subject name,
        // including untrusted or expired ones, so nothing left behind is missed.
        Assert.Empty(store.Certificates.Find(X509FindType.FindBySubjectName, EnvironmentChecker.TestCertificateName, false));
        store.Close();
    }

    /// <summary>
    /// Build 22000 is the lowest passing build and 21999 fails. A build of 0 means the version
    /// could not be read and only warns, but a 32-bit system fails whatever the build.
    /// </summary>
    [Theory]
    [InlineData(22000, true, (int)TestStatus.Pass, "")]
    [InlineData(21999, true, (int)TestStatus.Fail, "需 Windows 11（Build 22000 以上）")]
    [InlineData(0, true, (int)TestStatus.Warn, "無法讀取版本，請手動確認為 Windows 11")]
    [InlineData(0, false, (int)TestStatus.Fail, "需 64 位元 Windows")]
    public void EvaluateWindowsBuild_NeedsA64BitWindows11Build(int build, bool is64Bit, int expected, string expectedSuggestion)
    {
        string suggestion;
        Assert.Equal((TestStatus)expected, EnvironmentChecker.EvaluateWindowsBuild(build, is64Bit, out suggestion));
        Assert.Equal(expectedSuggestion, suggestion);
    }

    [Fact]
    public void SystemTime_StatesABoundAboveTheOffset()
    {
        EnvironmentChecker checker = new EnvironmentChecker();
        // The private reference time is set 2.4 minutes in the past, so the clock appears 2.4
        // minutes off. The expected detail gives the next whole minute, 3, as an upper bound
        // rather than the offset itself.
        typeof(EnvironmentChecker).GetField("referenceTimeUtc", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(checker, DateTime.UtcNow.AddMinutes(-2.4));
        // CheckSystemTime takes no arguments and appends exactly one row to Results, which Single
        // relies on.
        typeof(EnvironmentChecker).GetMethod("CheckSystemTime", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(checker, null);

        Assert.Equal("與網路時間相差小於 3 分鐘", checker.Results.Single().Detail);
    }

    /// <summary>
    /// The cases sit on range edges: 172.16 to 172.31 is private but 172.32 is not, 192.168 is but
    /// 192.169 is not, and link-local 169.254 counts as not private.
    /// </summary>
    [Theory]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.31.255.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.1.1", true)]
    [InlineData("192.169.1.1", false)]
    [InlineData("169.254.1.1", false)]
    public void IsPrivateAddress_MatchesThePrivateRanges(string address, bool expected)
    {
        Assert.Equal(expected, EnvironmentChecker.IsPrivateAddress(IPAddress.Parse(address)));
    }

    [Fact]
    public void GetOverallStatus_FailBeatsWarningAndUntestedButtonTestsKeepItFromAllPass()
    {
        EnvironmentChecker checker = new EnvironmentChecker();
        // With only a passing row the verdict still warns, because the certificate and LAN button
        // tests start untested.
        checker.Results.Add(new TestResult("g", "a", TestStatus.Pass, "", ""));
        Assert.Equal("大致可用（有警告，且有實測尚未執行）", checker.GetOverallStatus());

        // Once both button tests pass, the single Pass row gives the all-pass verdict.
        checker.CertificateTest.Status = TestStatus.Pass;
        checker.LanTest.Status = TestStatus.Pass;
        Assert.Equal("全部通過", checker.GetOverallStatus());

        checker.Results.Add(new TestResult("g", "b", TestStatus.Warn, "", ""));
        Assert.Equal("大致可用（有警告）", checker.GetOverallStatus());

        // A Fail row outranks the Warn row added before it.
        checker.Results.Add(new TestResult("g", "c", TestStatus.Fail, "", ""));
        Assert.Equal("未通過：請先處理 FAIL 項目", checker.GetOverallStatus());
    }

    [Fact]
    public void BuildReportText_GroupsAdjacentRowsAndSuggestsOnlyForRowsThatDidNotPass()
    {
        EnvironmentChecker checker = new EnvironmentChecker();
        checker.Results.Add(new TestResult("Group", "ok", TestStatus.Pass, "fine", "never shown"));
        checker.Results.Add(new TestResult("Group", "bad", TestStatus.Fail, "broken\r", "fix it"));
        // Splitting on newline and trimming carriage returns accepts CRLF endings. It also drops
        // the stray carriage return in the bad row's detail.
        string[] lines = checker.BuildReportText().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        // Two adjacent rows in the same group print the group header only once.
        Assert.Single(lines, "Group");
        // The status label comes from a TestResult's StatusText rather than being written out, so
        // only the bracket format is fixed here.
        Assert.Contains("[" + new TestResult("", "", TestStatus.Fail, "", "").StatusText + "] bad：broken", lines);
        // A suggestion sits on its own line, indented four spaces after a label.
        Assert.Contains("    建議：fix it", lines);
        // The passing row's suggestion must never appear.
        Assert.DoesNotContain(lines, l => l.Contains("never shown"));
        // The certificate test's group header also appears exactly once, so the button tests are
        // part of the report.
        Assert.Single(lines, checker.CertificateTest.Group);
    }

    [Fact]
    public void GetStatusColor_ShowsNotTestedAsAWarning()
    {
        // NotTested uses the warning colour, matching the overall verdict, which treats untested
        // buttons as a warning.
        Assert.Equal(StatusTheme.WarnColor, StatusTheme.GetStatusColor(TestStatus.NotTested));
        Assert.Equal(StatusTheme.FailColor, StatusTheme.GetStatusColor(TestStatus.Fail));
        Assert.Equal(StatusTheme.InfoColor, StatusTheme.GetStatusColor(TestStatus.Info));
    }
}
