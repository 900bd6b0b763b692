/*
 * Shows ServerStatusForm against a checker and checks how the LAN test is recorded. A client that
 * fetches the report marks the test passed and names the client's address. Closing the dialog
 * before any client connects leaves the test untested with a new detail.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The dialog listens only where this computer has a private IPv4 address: tests/run gives the
/// tests a network namespace with one.
/// </summary>
public class ServerStatusFormTests
{
    /// <summary>
    /// Returns only once the form's listener field is set, so callers act on a dialog that is
    /// already listening.
    /// </summary>
    private static ServerStatusForm ShowListening(EnvironmentChecker checker)
    {
        ServerStatusForm form = new ServerStatusForm(checker);
        form.Show();
        Ui.PumpUntil(() => Ui.Field<object>(form, "listener") != null);
        return form;
    }

    [Fact]
    public void ConnectingClient_IsRecordedAsPassNamingItsAddress()
    {
        Ui.Run(() =>
        {
            EnvironmentChecker checker = new EnvironmentChecker();
            // The first active address is the server address the client connects to.
            IPAddress address = EnvironmentChecker.GetActiveIpAddresses()[0];
            ServerStatusForm form = ShowListening(checker);
            // The dialog holds exactly one picture box, and it must carry an image.
            Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
            // The report loads on a background task so the UI thread stays free to serve the
            // request.
            Task<ReportLoader> client = Task.Run(() => ReportLoader.Load(address.ToString(), Ui.Field<int>(form, "port")));

            // The dialog disposes itself after serving a client, which is the condition the test
            // waits for.
            Ui.PumpUntil(() => form.IsDisposed);
            Assert.NotEmpty(client.Result.GetReportText());
            Assert.Equal(TestStatus.Pass, checker.LanTest.Status);
            Assert.Contains(address.ToString(), checker.LanTest.Detail);
            Assert.Contains(checker.LanTest.Name + "：" + checker.LanTest.Detail, checker.BuildReportText());
        });
    }

    [Fact]
    public void ClosedBeforeAnyClient_IsRecordedAsNotTested()
    {
        Ui.Run(() =>
        {
            EnvironmentChecker checker = new EnvironmentChecker();
            string untested = checker.LanTest.Detail;
            ServerStatusForm form = ShowListening(checker);
            form.Close();

            Assert.Equal(TestStatus.NotTested, checker.LanTest.Status);
            // Closing replaces the initial detail text, while the status stays NotTested and the
            // suggestion is left empty.
            Assert.NotEqual(untested, checker.LanTest.Detail);
            Assert.Equal("", checker.LanTest.Suggestion);
        });
    }
}
