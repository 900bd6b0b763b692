/*
 * Drives MainForm through its visible behaviour: the check run that starts when the form is shown,
 * error display, the certificate prompt, saving and copying the report, and rerunning. Buttons
 * stay disabled until a run finishes. The rerun button's Enabled state is the condition each test
 * waits on before reading the form's checker. Every test closes its form at the end.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class MainFormTests
{
    /// <summary>
    /// These five buttons must all be disabled before the first run and enabled after it.
    /// </summary>
    private static readonly string[] ButtonFields =
    {
        "_installCertificateButton", "_serverStatusButton", "_saveReportButton", "_copyReportButton", "_rerunButton"
    };

    [Fact]
    public void Shown_RunsChecksRendersReportAndEnablesButtons()
    {
        Ui.Run(() =>
        {
            MainForm form = new MainForm();
            Assert.All(ButtonFields, f => Assert.False(Ui.Field<Button>(form, f).Enabled));
            form.Show();
            // Waiting on the rerun button ties the test to the end of the run that showing the
            // form started.
            Ui.PumpUntil(() => Ui.Field<Button>(form, "_rerunButton").Enabled);

            EnvironmentChecker checker = Ui.Field<EnvironmentChecker>(form, "_checker");
            Assert.NotEmpty(checker.Results);
            Assert.All(ButtonFields, f => Assert.True(Ui.Field<Button>(form, f).Enabled));
            // The status label carries exactly the overall verdict text.
            Assert.Equal(checker.GetOverallStatus(), Ui.Field<Label>(form, "_statusLabel").Text);
            string shown = Ui.Field<RichEditTextBox>(form, "_output").Text;
            // Every result that GetAllResults returns must be named in the output box.
            Assert.All(checker.GetAllResults(), r => Assert.Contains(r.Name, shown));
            form.Close();
        });
    }

    [Fact]
    public void ChecksThatThrow_ShowTheErrorInTheStatusLabel()
    {
        Ui.Run(() =>
        {
            MainForm form = Ui.ShowMainForm();
            Label status = Ui.Field<Label>(form, "_statusLabel");
            // OnChecksCompleted receives a task that has already faulted, so the failure path runs
            // without any real check throwing.
            typeof(MainForm).GetMethod("OnChecksCompleted", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { Task.FromException(new InvalidOperationException("checks broke")) });

            // The exception's message becomes the label text, shown in the fail colour. Rerun is
            // enabled again so the user can retry.
            Ui.PumpUntil(() => status.Text == "checks broke", 5000);
            Assert.Equal(StatusTheme.FailColor, status.ForeColor);
            Assert.True(Ui.Field<Button>(form, "_rerunButton").Enabled);
            form.Close();
        });
    }

    [Fact]
    public void CertificateButton_CancelledLeavesTheTestUntested()
    {
        Ui.Run(() =>
        {
            MainForm form = Ui.ShowMainForm();
            // Answering Cancel to the prompt that the click raises must leave the certificate test
            // NotTested and the rerun button usable.
            Func<string> asked = Ui.Answer(form, DialogResult.Cancel);
            Ui.Field<Button>(form, "_installCertificateButton").PerformClick();

            Assert.NotNull(asked());
            Assert.Equal(TestStatus.NotTested, Ui.Field<EnvironmentChecker>(form, "_checker").CertificateTest.Status);
            Assert.True(Ui.Field<Button>(form, "_rerunButton").Enabled);
            form.Close();
        });
    }

    [Fact]
    public void SaveReport_WritesTheReportToTheDesktopWithBom()
    {
        Ui.Run(() =>
        {
            MainForm form = Ui.ShowMainForm();
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The desktop folder may not exist on a test machine, so it is created before listing.
            Directory.CreateDirectory(desktop);
            // Listing the files first lets the new report be found as the one path that was not
            // there before.
            string[] before = Directory.GetFiles(desktop);
            Func<string> told = Ui.Answer(form, DialogResult.OK);
            Ui.Field<Button>(form, "_saveReportButton").PerformClick();
            Assert.NotNull(told());

            string[] saved = Array.FindAll(Directory.GetFiles(desktop), f => Array.IndexOf(before, f) < 0);
            string path = Assert.Single(saved);
            // ReadWithBom checks for the UTF-8 byte-order mark and deletes the saved file.
            string text = ProgramTests.ReadWithBom(path);
            Assert.All(Ui.Field<EnvironmentChecker>(form, "_checker").GetAllResults(), r => Assert.Contains(r.Name, text));
            form.Close();
        });
    }

    [Fact]
    public void CopyReport_PutsTheReportOnTheClipboard()
    {
        Ui.Run(() =>
        {
            MainForm form = Ui.ShowMainForm();
            Func<string> told = Ui.Answer(form, DialogResult.OK);
            Ui.Field<Button>(form, "_copyReportButton").PerformClick();
            Assert.NotNull(told());

            // The clipboard text is read back and must name every result.
            string copied = Clipboard.GetText();
            Assert.All(Ui.Field<EnvironmentChecker>(form, "_checker").GetAllResults(), r => Assert.Contains(r.Name, copied));
            form.Close();
        });
    }

    [Fact]
    public void Rerun_RunsTheChecksAgain()
    {
        Ui.Run(() =>
        {
            MainForm form = Ui.ShowMainForm();
            EnvironmentChecker checker = Ui.Field<EnvironmentChecker>(form, "_checker");
            TestResult firstRun = checker.Results[0];
            Ui.Field<Button>(form, "_rerunButton").PerformClick();
            // The rerun button is disabled as soon as the click starts a run, before that run
            // finishes.
            Assert.False(Ui.Field<Button>(form, "_rerunButton").Enabled);

            Ui.PumpUntil(() => Ui.Field<Button>(form, "_rerunButton").Enabled);
            // The first row is a new object with the same name, so a rerun rebuilds the results
            // instead of keeping the old rows.
            Assert.NotSame(firstRun, checker.Results[0]);
            Assert.Equal(firstRun.Name, checker.Results[0].Name);
            form.Close();
        });
    }
}
