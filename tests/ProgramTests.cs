/*
 * Runs the program's entry point in its command-line modes, each of which writes one result file,
 * and checks what lands in that file. The modes produce the full report with a byte-order mark, a
 * single Windows build verdict, and the raw reply read from a TCP server. The private Program.Main
 * is reached by reflection, and ReadWithBom both validates and removes the files the modes write.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// Program.Main is private, so it is found by reflection. Invoke wraps any thrown exception in
    /// a TargetInvocationException, which is unwrapped here so tests see the program's own
    /// exception; the SocketException check depends on this.
    /// </summary>
    private static int Main(params string[] args)
    {
        MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        try
        {
            return (int)main.Invoke(null, new object[] { args });
        }
        catch (TargetInvocationException ex)
        {
            throw ex.InnerException;
        }
    }

    /// <summary>
    /// Reads a file that must start with the UTF-8 byte-order mark, and deletes it.
    /// </summary>
    internal static string ReadWithBom(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // The file is deleted before the checks, so a failing assertion still leaves no file
        // behind.
        File.Delete(path);
        // The first three bytes must be the UTF-8 byte-order mark, and decoding starts after them.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
        return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
    }

    [Fact]
    public void ReportMode_SavesTheWholeReportWithBom()
    {
        // GetTempFileName creates an empty file, so the program writes over an existing path.
        string path = Path.GetTempFileName();
        Assert.Equal(0, Main(Module.ag<string>(-219160856), path));

        string report = ReadWithBom(path);
        Assert.All(new EnvironmentChecker().GetAllResults(), r => Assert.Contains(r.Name, report));
        // The report must end with the course URL and a line break.
        Assert.EndsWith(EnvironmentChecker.CourseUrl + Environment.NewLine, report);
    }

    [Fact]
    public void WindowsBuildMode_SavesTheStatusAndSuggestion()
    {
        string path = Path.GetTempFileName();
        Assert.Equal(0, Main(Module.aj<string>(-1946889144), path, "19045", Module.ah<string>(-2010763687)));

        string suggestion;
        EnvironmentChecker.EvaluateWindowsBuild(19045, true, out suggestion);
        // Build 19045 is below 22000, so the file holds the status name Fail, then a separator,
        // then the suggestion that EvaluateWindowsBuild gives for that build on 64-bit Windows.
        Assert.Equal(TestStatus.Fail + Module.aj<string>(239341990) + suggestion, ReadWithBom(path));
    }

    [Fact]
    public void NetworkMode_SavesTheWholeReplyOrFailsToConnect()
    {
        // Port 0 lets the system pick a free loopback port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Task server = Task.Run(() =>
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                // One read takes the request. The reply then goes out in two writes 200 ms apart,
                // so the program must keep reading until the connection closes to capture both
                // parts.
                stream.Read(new byte[4096], 0, 4096);
                stream.Write(Encoding.UTF8.GetBytes("part one, "), 0, 10);
                Thread.Sleep(200);
                // The 11 bytes include the two-byte UTF-8 encoding of é.
                stream.Write(Encoding.UTF8.GetBytes("part two é"), 0, 11);
            }
        });
        string path = Path.GetTempFileName();
        Assert.Equal(0, Main(Module.af<string>(-2110474450), path, "127.0.0.1", port.ToString()));
        server.Wait();
        listener.Stop();

        // The expected text is a formatted header naming the host and port, followed by both reply
        // parts decoded as UTF-8.
        Assert.Equal(string.Format(Module.af<string>(1615804498), "127.0.0.1", port) + "part one, part two é", File.ReadAllText(path));
        File.Delete(path);
        // With the listener stopped nothing accepts on that port, so the same call must throw a
        // SocketException.
        Assert.ThrowsAny<SocketException>(() => Main(Module.af<string>(-2110474450), path, "127.0.0.1", port.ToString()));
    }
}
