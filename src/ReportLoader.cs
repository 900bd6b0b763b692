using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Net.Codecrete.QrCodeGenerator;

/// <summary>
/// The other device's side of the network test, and the QR code that ServerStatusForm shows for
/// its address.
/// </summary>
internal class ReportLoader
{
    public string Host;

    public int Port;

    private string reportText;

    private QrCode qrCode;

    /// <summary>
    /// Connects to the listener at host:port, sends a short request and keeps the whole reply, read
    /// until the listener closes the connection, as UTF-8 text.
    /// </summary>
    public static ReportLoader Load(string host, int port)
    {
        ReportLoader loader = new ReportLoader();
        loader.Host = host;
        loader.Port = port;
        using (TcpClient client = new TcpClient(host, port))
        {
            NetworkStream stream = client.GetStream();
            byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\n\r\n");
            stream.Write(request, 0, request.Length);
            using (MemoryStream reply = new MemoryStream())
            {
                stream.CopyTo(reply);
                loader.reportText = Encoding.UTF8.GetString(reply.ToArray());
            }
        }
        return loader;
    }

    public string GetReportText()
    {
        return reportText;
    }

    /// <summary>
    /// Holds the QR code of text. A version of -1 leaves the smallest version that holds the text
    /// to the package.
    /// </summary>
    public static ReportLoader EncodeQrCode(string text, int version)
    {
        ReportLoader loader = new ReportLoader();
        loader.qrCode = QrCode.EncodeText(text, QrCode.Ecc.Medium);
        return loader;
    }

    /// <summary>
    /// Draws the QR code dark on light, scale pixels per module inside a light margin of border
    /// modules.
    /// </summary>
    public Bitmap ToBitmap(int scale, int border)
    {
        // GDI+ reads the image from the stream lazily, so the stream stays open with the bitmap.
        return new Bitmap(new MemoryStream(qrCode.ToPngBitmap(border, scale)));
    }
}
