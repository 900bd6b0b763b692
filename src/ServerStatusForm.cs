/*
 * Builds a fixed-size dialog that shows a QR image and up to three address-and-port strings. When
 * the dialog is shown, it opens a TCP listener on all interfaces and waits for one inbound
 * connection. The accept thread reads one request with a 3-second timeout and sends a reply whose
 * wording depends on whether the peer's address belongs to this machine, then posts the pass to
 * the form. A one-second WinForms timer counts down and fails the test at zero. Finish lets only
 * the first outcome count, whether that is a connection, a timeout, a start failure or having no
 * address. A second short timer then closes the form, and the FormClosed handler stops the
 * listener and the countdown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Dialog that runs the network check. A one-shot listener waits up to 180 seconds for another
/// device to connect, and the result goes into checker.LanTest as pass, fail or not tested. All
/// result writes happen on the UI thread. The accept thread only reads finished and posts back with
/// BeginInvoke.
/// </summary>
internal class ServerStatusForm : Form
{
    /// <summary>
    /// Shared result holder. Only SetResult writes its LanTest fields, and the FormClosed handler
    /// reads the status back to decide whether to overwrite it.
    /// </summary>
    private readonly EnvironmentChecker checker;
    /// <summary>
    /// Stays null until StartServer succeeds. The accept thread uses it to wait for clients, and
    /// the FormClosed handler stops it.
    /// </summary>
    private TcpListener listener;
    /// <summary>
    /// Marked volatile because the UI thread sets it, through Finish or FormClosed, while the
    /// accept thread polls it between connections.
    /// </summary>
    private volatile bool finished;
    private readonly Label statusLabel;
    private readonly Timer countdownTimer;
    /// <summary>
    /// Chosen once in the constructor and used for the listener, the QR text and the address label,
    /// so all three agree.
    /// </summary>
    private readonly int port;
    /// <summary>
    /// Counts down from 180 on each one-second tick. Reaching zero fails the test.
    /// </summary>
    private int secondsLeft = 180;

    public ServerStatusForm(EnvironmentChecker environmentChecker)
    {
        // Fetched once here. An empty list switches the address label to a fallback text and stops
        // the listener from ever starting.
        IReadOnlyList<IPAddress> addresses = EnvironmentChecker.GetActiveIpAddresses();
        Label infoLabel = CreateLabel();
        PictureBox qrPictureBox = CreatePictureBox();
        SetText(this, Module.af<string>(2122886810));
        SetFont(this, CreateFont(Module.aj<string>(-515663088), 11F));
        SetFormSize(this, new Size(720, 820));
        SetStartPosition(this, FormStartPosition.CenterParent);
        SetBorderStyle(this, FormBorderStyle.FixedDialog);
        SetMaximizeBox(this, false);
        SetMinimizeBox(this, false);
        checker = environmentChecker;
        // If any active TCP listener on this machine already uses the API port, the dialog falls
        // back to 8599. Otherwise it reuses the API port. The fallback port itself is not probed;
        // if it is taken, StartServer reports the bind error as a fail.
        port = IsPortInUse(EnvironmentChecker.OllamaApiPort) ? 8599 : EnvironmentChecker.OllamaApiPort;
        if (addresses.Count > 0)
        {
            // The QR text is formatted from the first address and the chosen port only. Any
            // encoding or bitmap error is swallowed, which leaves the picture box empty while the
            // rest of the dialog still works.
            try { SetImage(qrPictureBox, ReportLoader.EncodeQrCode(FormatText(Module.ai<string>(-233345898), addresses[0], port), -1).ToBitmap(8, 4)); } catch { }
        }
        SetAutoSize(infoLabel, false);
        SetDock(infoLabel, DockStyle.Top);
        SetHeight(infoLabel, 130);
        SetPadding(infoLabel, new Padding(12));
        SetText(infoLabel, Module.ah<string>(232916044));
        SetDock(qrPictureBox, DockStyle.Fill);
        SetSizeMode(qrPictureBox, PictureBoxSizeMode.CenterImage);
        SetBackColor(qrPictureBox, Color.White);
        Label addressLabel = CreateLabel();
        SetAutoSize(addressLabel, false);
        SetDock(addressLabel, DockStyle.Bottom);
        SetHeight(addressLabel, 70);
        SetTextAlign(addressLabel, ContentAlignment.MiddleCenter);
        // Shows at most the first three addresses, each formatted with the port and joined by a
        // separator. For example, four active addresses still produce three entries.
        SetText(addressLabel, (addresses.Count != 0) ? Concat(Module.ah<string>(1371190323), JoinStrings(Module.af<string>(-428892419), (from x in addresses.Take(3) select FormatText(Module.ag<string>(313279031), x, port)).ToArray())) : Module.ai<string>(-1791049269));
        statusLabel = CreateLabel();
        SetAutoSize(statusLabel, false);
        SetDock(statusLabel, DockStyle.Bottom);
        SetHeight(statusLabel, 50);
        SetPadding(statusLabel, new Padding(12));
        SetTextAlign(statusLabel, ContentAlignment.MiddleCenter);
        SetFont(statusLabel, CreateStyledFont(Module.ai<string>(-1740221835), 12f, FontStyle.Bold));
        Button closeButton = CreateButton();
        SetText(closeButton, Module.aj<string>(-1283964594));
        SetDock(closeButton, DockStyle.Bottom);
        SetHeight(closeButton, 44);
        // Closing by button records no result directly. The FormClosed handler decides what is
        // stored.
        AddClickHandler(closeButton, delegate
        {
            CloseForm(this);
        });
        // WinForms lays out docking from the last-added control backwards. So the close button
        // takes the bottom edge first, the status label sits above it, and the address label above
        // that. The Fill picture box, added first, gets whatever space is left.
        AddControl(GetControls(this), qrPictureBox);
        AddControl(GetControls(this), infoLabel);
        AddControl(GetControls(this), addressLabel);
        AddControl(GetControls(this), statusLabel);
        AddControl(GetControls(this), closeButton);
        // Created here but started only by StartServer, after the listener is bound. This keeps
        // the countdown from running when binding fails.
        countdownTimer = CreateTimer();
        SetInterval(countdownTimer, 1000);
        AddTickHandler(countdownTimer, delegate
        {
            // On the first tick 180 becomes 179 and is shown. After 180 ticks the value reaches 0
            // and the test fails. Once finished, the label keeps Finish's text instead of the
            // count.
            secondsLeft--;
            if (!finished)
            {
                SetText(statusLabel, FormatWith(Module.af<string>(-678907241), secondsLeft));
            }
            if (secondsLeft <= 0)
            {
                Finish(false, Module.ai<string>(1820954121));
            }
        });
        // With no active address, the test fails as soon as the dialog is shown. Returning here
        // means neither the listener nor the FormClosed handler is ever set up.
        if (addresses.Count == 0)
        {
            AddShownHandler(this, delegate
            {
                Finish(false, Module.aj<string>(-1445602752));
            });
            return;
        }
        AddShownHandler(this, delegate
        {
            StartServer();
        });
        AddFormClosedHandler(this, delegate
        {
            // Set before the listener is stopped, so the accept loop will not wait again. Stopping
            // the listener makes a blocked AcceptTcpClient throw, which ends the thread.
            finished = true;
            StopTimer(countdownTimer);
            try { StopListener(listener); } catch { }
            // Overwrites only when no pass or fail was recorded, so the automatic close after
            // Finish keeps that result. Closing early records not tested and keeps the existing
            // suggestion.
            if (checker.LanTest.Status == TestStatus.NotTested)
            {
                SetResult(TestStatus.NotTested, Module.af<string>(1969338714), checker.LanTest.Suggestion);
            }
        });
    }

    /// <summary>
    /// Checks only the TCP listener table the system reports, on any local address. UDP use and
    /// outbound connections are not considered.
    /// </summary>
    private static bool IsPortInUse(int portNumber)
    {
        foreach (IPEndPoint endPoint in GetActiveTcpListeners(GetIPGlobalProperties()))
        {
            if (GetPort(endPoint) == portNumber)
            {
                return true;
            }
        }
        return false;
    }

    private void StartServer()
    {
        try
        {
            // Binding to IPAddress.Any accepts connections on every interface. A bind failure,
            // such as the port being taken, becomes a fail that carries the exception message.
            listener = CreateTcpListener(IPAddress.Any, port);
            StartListener(listener);
        }
        catch (Exception ex)
        {
            Finish(false, Concat(Module.aj<string>(1548570555), GetMessage(ex)));
            return;
        }
        // The countdown and the background thread start only after a successful bind. Because the
        // thread is a background thread, it cannot keep the process alive after the dialog goes
        // away.
        StartTimer(countdownTimer);
        Thread thread = CreateThread(AcceptClients);
        SetBackground(thread, true);
        StartThread(thread);
    }

    private void AcceptClients()
    {
        IReadOnlyList<IPAddress> addresses = EnvironmentChecker.GetActiveIpAddresses();
        // Built from this machine's own active addresses plus one extra entry. The accept loop
        // uses it to tell a connection from this machine apart from one coming from another
        // device.
        HashSet<string> localAddresses = new HashSet<string>(from x in addresses
                                                             select ToStringValue(x));
        localAddresses.Add(Module.ai<string>(364905618));
        // Each iteration handles one connection. Only a fully written reply leaves the loop with a
        // pass. If the reply fails, the client is closed and the loop waits for the next
        // connection.
        while (!finished)
        {
            // A fresh object per connection, so the remote address captured here is the one the
            // posted callback later reports.
            ClientSession session = new ClientSession();
            session.Owner = this;
            TcpClient client;
            try
            {
                // Throws once the listener is stopped, by close or by Finish's cleanup. That exits
                // the loop and ends the thread.
                client = AcceptClient(listener);
            }
            catch
            {
                break;
            }
            session.RemoteAddress = ToStringValue(GetAddress((IPEndPoint)GetRemoteEndPoint(GetSocket(client))));
            try
            {
                // The 3-second timeout keeps a silent client from stalling the thread. At most one
                // read of up to 4096 bytes is made, its content is ignored, and a timeout or read
                // error still leads to a reply.
                SetReceiveTimeout(client, 3000);
                NetworkStream stream = GetStream(client);
                byte[] buffer = new byte[4096];
                try
                {
                    ReadStream(stream, buffer, 0, buffer.Length);
                }
                catch
                {
                }
                // True when the peer's address is not in the local set. This picks the middle part
                // of the reply text.
                bool isRemote = !localAddresses.Contains(session.RemoteAddress);
                string response = Concat3(Module.ai<string>(1104248774), isRemote ? Module.ah<string>(603094430) : Module.af<string>(-725876603), Module.ah<string>(-1124325661));
                byte[] body = GetBytes(GetUtf8Encoding(), response);
                // The header is built from the byte length of the UTF-8 body, not its character
                // count. For example, ten characters including one two-byte character give 11.
                byte[] header = GetBytes(GetAsciiEncoding(), FormatWith(Module.ah<string>(29955556), body.Length));
                WriteStream(stream, header, 0, header.Length);
                WriteStream(stream, body, 0, body.Length);
                FlushStream(stream);
                // Posts the pass to the UI thread, where Finish runs. The return ends the thread
                // after the first successful reply, and the finally block still closes the client.
                BeginInvokeDelegate(this, new Action(session.NotifyClientConnected));
                return;
            }
            catch
            {
            }
            finally
            {
                // Runs on every path, including the successful return, so each accepted client is
                // closed exactly once.
                CloseClient(client);
            }
        }
    }

    /// <summary>
    /// Runs only on the UI thread, from the tick, Shown, StartServer or the posted callback. The
    /// first call wins, and any later call is ignored.
    /// </summary>
    private void Finish(bool passed, string message)
    {
        if (finished)
        {
            return;
        }
        finished = true;
        StopTimer(countdownTimer);
        if (passed)
        {
            SetResult(TestStatus.Pass, Concat3(Module.ai<string>(1217007274), message, Module.aj<string>(-369107720)), "");
        }
        else
        {
            // A fail always stores the same fixed suggestion, with the reason appended to the
            // detail.
            SetResult(TestStatus.Fail, Concat(Module.ag<string>(-1032693539), message), Module.af<string>(-916282053));
        }
        SetText(statusLabel, passed ? Module.af<string>(-1912750663) : Concat(Module.aj<string>(1508929888), message));
        // Closes the form after 1.5 seconds on a pass or 3 seconds on a fail, so the status stays
        // readable. By then the status is Pass or Fail, so the FormClosed handler leaves it
        // unchanged.
        ResultCloser closer = new ResultCloser();
        closer.Owner = this;
        closer.ResultTimer = CreateTimer();
        SetInterval(closer.ResultTimer, passed ? 1500 : 3000);
        AddTickHandler(closer.ResultTimer, closer.OnTimerTick);
        StartTimer(closer.ResultTimer);
    }

    /// <summary>
    /// Writes all three fields of checker.LanTest together. The suggestion is empty on pass.
    /// </summary>
    private void SetResult(TestStatus status, string detail, string suggestion)
    {
        checker.LanTest.Status = status;
        checker.LanTest.Detail = detail;
        checker.LanTest.Suggestion = suggestion;
    }

    internal static void SetText(Control control, string text)
    {
        control.Text = text;
    }

    internal static Font CreateFont(string familyName, float size)
    {
        return new Font(familyName, size);
    }

    internal static void SetFont(Control control, Font font)
    {
        control.Font = font;
    }

    internal static void SetFormSize(Form form, Size size)
    {
        form.Size = size;
    }

    internal static void SetStartPosition(Form form, FormStartPosition position)
    {
        form.StartPosition = position;
    }

    internal static void SetBorderStyle(Form form, FormBorderStyle style)
    {
        form.FormBorderStyle = style;
    }

    internal static void SetMaximizeBox(Form form, bool value)
    {
        form.MaximizeBox = value;
    }

    internal static void SetMinimizeBox(Form form, bool value)
    {
        form.MinimizeBox = value;
    }

    internal static Label CreateLabel()
    {
        return new Label();
    }

    internal static void SetAutoSize(Control control, bool value)
    {
        control.AutoSize = value;
    }

    internal static void SetDock(Control control, DockStyle dock)
    {
        control.Dock = dock;
    }

    internal static void SetHeight(Control control, int height)
    {
        control.Height = height;
    }

    internal static void SetPadding(Control control, Padding padding)
    {
        control.Padding = padding;
    }

    internal static PictureBox CreatePictureBox()
    {
        return new PictureBox();
    }

    internal static void SetSizeMode(PictureBox pictureBox, PictureBoxSizeMode mode)
    {
        pictureBox.SizeMode = mode;
    }

    internal static void SetBackColor(Control control, Color color)
    {
        control.BackColor = color;
    }

    internal static string FormatText(string format, object first, object second)
    {
        return string.Format(format, first, second);
    }

    internal static void SetImage(PictureBox pictureBox, Image image)
    {
        pictureBox.Image = image;
    }

    internal static void SetTextAlign(Label label, ContentAlignment alignment)
    {
        label.TextAlign = alignment;
    }

    internal static string JoinStrings(string separator, string[] values)
    {
        return string.Join(separator, values);
    }

    internal static string Concat(string first, string second)
    {
        return first + second;
    }

    internal static Font CreateStyledFont(string familyName, float size, FontStyle style)
    {
        return new Font(familyName, size, style);
    }

    internal static Button CreateButton()
    {
        return new Button();
    }

    internal static void AddClickHandler(Control control, EventHandler handler)
    {
        control.Click += handler;
    }

    internal static Control.ControlCollection GetControls(Control control)
    {
        return control.Controls;
    }

    internal static void AddControl(Control.ControlCollection controls, Control control)
    {
        controls.Add(control);
    }

    internal static Timer CreateTimer()
    {
        return new Timer();
    }

    internal static void SetInterval(Timer timer, int interval)
    {
        timer.Interval = interval;
    }

    internal static void AddTickHandler(Timer timer, EventHandler handler)
    {
        timer.Tick += handler;
    }

    internal static void AddShownHandler(Form form, EventHandler handler)
    {
        form.Shown += handler;
    }

    internal static void AddFormClosedHandler(Form form, FormClosedEventHandler handler)
    {
        form.FormClosed += handler;
    }

    internal static IPGlobalProperties GetIPGlobalProperties()
    {
        return IPGlobalProperties.GetIPGlobalProperties();
    }

    internal static IPEndPoint[] GetActiveTcpListeners(IPGlobalProperties properties)
    {
        return properties.GetActiveTcpListeners();
    }

    internal static int GetPort(IPEndPoint endPoint)
    {
        return endPoint.Port;
    }

    internal static TcpListener CreateTcpListener(IPAddress address, int portNumber)
    {
        return new TcpListener(address, portNumber);
    }

    internal static void StartListener(TcpListener tcpListener)
    {
        tcpListener.Start();
    }

    internal static string GetMessage(Exception exception)
    {
        return exception.Message;
    }

    internal static void StartTimer(Timer timer)
    {
        timer.Start();
    }

    internal static Thread CreateThread(ThreadStart start)
    {
        return new Thread(start);
    }

    internal static void SetBackground(Thread thread, bool value)
    {
        thread.IsBackground = value;
    }

    internal static void StartThread(Thread thread)
    {
        thread.Start();
    }

    internal static TcpClient AcceptClient(TcpListener tcpListener)
    {
        return tcpListener.AcceptTcpClient();
    }

    internal static Socket GetSocket(TcpClient client)
    {
        return client.Client;
    }

    internal static EndPoint GetRemoteEndPoint(Socket socket)
    {
        return socket.RemoteEndPoint;
    }

    internal static IPAddress GetAddress(IPEndPoint endPoint)
    {
        return endPoint.Address;
    }

    internal static string ToStringValue(object value)
    {
        return value.ToString();
    }

    internal static void SetReceiveTimeout(TcpClient client, int timeout)
    {
        client.ReceiveTimeout = timeout;
    }

    internal static NetworkStream GetStream(TcpClient client)
    {
        return client.GetStream();
    }

    internal static int ReadStream(Stream stream, byte[] buffer, int offset, int count)
    {
        return stream.Read(buffer, offset, count);
    }

    internal static string Concat3(string first, string second, string third)
    {
        return first + second + third;
    }

    internal static Encoding GetUtf8Encoding()
    {
        return Encoding.UTF8;
    }

    internal static byte[] GetBytes(Encoding encoding, string text)
    {
        return encoding.GetBytes(text);
    }

    internal static Encoding GetAsciiEncoding()
    {
        return Encoding.ASCII;
    }

    internal static string FormatWith(string format, object value)
    {
        return string.Format(format, value);
    }

    internal static void WriteStream(Stream stream, byte[] buffer, int offset, int count)
    {
        stream.Write(buffer, offset, count);
    }

    internal static void FlushStream(Stream stream)
    {
        stream.Flush();
    }

    /// <summary>
    /// Marshals the call onto the thread that owns the form's handle. The accept thread uses this
    /// so that Finish and all result writes stay on the UI thread.
    /// </summary>
    internal static IAsyncResult BeginInvokeDelegate(Control control, Delegate method)
    {
        return control.BeginInvoke(method);
    }

    internal static void CloseClient(TcpClient client)
    {
        client.Close();
    }

    internal static void StopTimer(Timer timer)
    {
        timer.Stop();
    }

    internal static void CloseForm(Form form)
    {
        form.Close();
    }

    internal static void StopListener(TcpListener tcpListener)
    {
        tcpListener.Stop();
    }

    /// <summary>
    /// Carries the remote address from the accept thread to the callback that runs on the UI
    /// thread.
    /// </summary>
    private sealed class ClientSession
    {
        public string RemoteAddress;
        public ServerStatusForm Owner;

        public void NotifyClientConnected()
        {
            // The pass detail names the connecting address between two fixed text parts.
            Owner.Finish(true, JoinText(Module.aj<string>(123992713), RemoteAddress, Module.ag<string>(-408786844)));
        }

        internal static string JoinText(string first, string second, string third)
        {
            return first + second + third;
        }
    }

    private sealed class ResultCloser
    {
        public Timer ResultTimer;
        public ServerStatusForm Owner;

        public void OnTimerTick(object sender, EventArgs e)
        {
            // Stopped before closing so the tick cannot fire a second close while the form is
            // shutting down.
            StopResultTimer(ResultTimer);
            CloseOwner(Owner);
        }

        internal static void StopResultTimer(Timer timer)
        {
            timer.Stop();
        }

        internal static void CloseOwner(Form form)
        {
            form.Close();
        }
    }
}
