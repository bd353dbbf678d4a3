using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class MailTests
{
    /// <summary>Answers one SMTP session on the listener and returns the message's DATA.</summary>
    private static string ReceiveOne(TcpListener listener)
    {
        using (TcpClient client = listener.AcceptTcpClient())
        {
            var reader = new StreamReader(client.GetStream());
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            var data = new StringBuilder();
            bool inData = false;
            writer.WriteLine("220 localhost");
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                if (inData)
                {
                    inData = line != ".";
                    if (inData) data.AppendLine(line); else writer.WriteLine("250 OK");
                }
                else if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                {
                    inData = true;
                    writer.WriteLine("354 Fin con <CRLF>.<CRLF>");
                }
                else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                {
                    writer.WriteLine("221 Adios");
                    break;
                }
                else
                {
                    writer.WriteLine("250 OK");
                }
            }
            return data.ToString();
        }
    }

    [Fact]
    public void Send_DeliversSubjectAndBody()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task<string> received = Task.Run(() => ReceiveOne(listener));

        string msg = new cmSendMail().Send("empleado@example.com", "rrhh@example.com", "RRHH", "Recibo 03/2024",
                                           "<b>Su recibo esta disponible</b>", "rrhh", "clave", "127.0.0.1",
                                           ((IPEndPoint)listener.LocalEndpoint).Port);

        Assert.Equal("OK", msg);
        Assert.True(received.Wait(10000));
        Assert.Contains("Subject: Recibo 03/2024", received.Result);
        Assert.Contains("<b>Su recibo esta disponible</b>", received.Result);
        listener.Stop();
    }

    [Fact]
    public void Send_NoServer_GivesError()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        string msg = new cmSendMail().Send("a@example.com", "b@example.com", "B", "S", "C", "u", "p", "127.0.0.1", port);

        Assert.StartsWith("ERROR. ", msg);
    }
}
