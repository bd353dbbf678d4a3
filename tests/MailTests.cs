/*
 * Runs a minimal SMTP server on a loopback port in a background task and checks that
 * cmSendMail.Send logs in and delivers the subject and body through it. ReceiveOne returns the
 * login and the DATA lines only if the client first switched to TLS, so the asserts also prove the
 * upgrade. TLS uses the certificate from SignerTests.Signer, which the process-wide validation
 * callback accepts by its hash. The second test sends to a port with nothing listening and expects
 * an error string rather than an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class MailTests
{
    private static readonly X509Certificate2 ServerCertificate = SignerTests.Signer();

    /// <summary>
    /// Answers one SMTP session on the listener, offering AUTH LOGIN only after STARTTLS. Returns the login
    /// and the message's DATA, or "" when the session never turned to TLS.
    /// </summary>
    private static string ReceiveOne(TcpListener listener)
    {
        using (TcpClient client = listener.AcceptTcpClient())
        {
            Stream stream = client.GetStream();
            var reader = new StreamReader(stream);
            var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
            var data = new StringBuilder();
            bool inData = false;
            bool tls = false;
            writer.WriteLine("220 localhost");
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                if (inData)
                {
                    // A line holding a single dot ends the message and is answered with 250; every
                    // other line, dot-stuffed ones included, is kept as received.
                    inData = line != ".";
                    if (inData) data.AppendLine(line); else writer.WriteLine("250 OK");
                }
                else if (line.StartsWith("EHLO", StringComparison.OrdinalIgnoreCase))
                {
                    // Before TLS only STARTTLS is offered and after it only AUTH LOGIN, so a
                    // client cannot log in over the plain connection.
                    writer.WriteLine(tls ? "250-localhost\r\n250 AUTH LOGIN" : "250-localhost\r\n250 STARTTLS");
                }
                else if (line.StartsWith("STARTTLS", StringComparison.OrdinalIgnoreCase))
                {
                    writer.WriteLine("220 Listo");
                    var ssl = new SslStream(stream);
                    // The handshake runs over the same network stream; the reader and writer are
                    // then rebuilt on the TLS stream so that later lines go through it.
                    ssl.AuthenticateAsServer(ServerCertificate);
                    reader = new StreamReader(ssl);
                    writer = new StreamWriter(ssl) { AutoFlush = true, NewLine = "\r\n" };
                    tls = true;
                }
                else if (line.StartsWith("AUTH LOGIN", StringComparison.OrdinalIgnoreCase))
                {
                    writer.WriteLine("334 VXNlcm5hbWU6");
                    // The line after the first prompt is the base64 login, decoded and recorded;
                    // the line after the second prompt is the password, read and dropped.
                    data.AppendLine("Login: " + Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadLine())));
                    writer.WriteLine("334 UGFzc3dvcmQ6");
                    reader.ReadLine();
                    writer.WriteLine("235 OK");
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
            return tls ? data.ToString() : "";
        }
    }

    [Fact]
    public void Send_DeliversSubjectAndBody()
    {
        // The callback is global to the process, and it accepts the test certificate by hash even
        // when the chain reports errors.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            errors == SslPolicyErrors.None || certificate.GetCertHashString() == ServerCertificate.GetCertHashString();
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for Send.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task<string> received = Task.Run(() => ReceiveOne(listener));

        string msg = new cmSendMail().Send("empleado@example.com", "rrhh@example.com", "RRHH", "Recibo 03/2024",
                                           "<b>Su recibo esta disponible</b>", "rrhh", "clave", "127.0.0.1",
                                           ((IPEndPoint)listener.LocalEndpoint).Port);

        Assert.Equal("OK", msg);
        // The server task gets up to ten seconds to finish the session before its result is read.
        Assert.True(received.Wait(10000));
        Assert.Contains("Login: rrhh", received.Result);
        Assert.Contains("Subject: Recibo 03/2024", received.Result);
        Assert.Contains("<b>Su recibo esta disponible</b>", received.Result);
        listener.Stop();
    }

    [Fact]
    public void Send_NoServer_GivesError()
    {
        // Binding and then stopping at once yields a port with nothing listening, so the
        // connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        string msg = new cmSendMail().Send("a@example.com", "b@example.com", "B", "S", "C", "u", "p", "127.0.0.1", port);

        Assert.StartsWith("ERROR. ", msg);
    }
}
