using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Threading;
using WcfService;

namespace W7CallerID.Tests
{
    /// <summary>
    /// A phone on the Bluetooth stand-in's link: answers the program's first four AT commands on
    /// each connection with OK, records what the program sends and sends what Send gives.
    /// </summary>
    public sealed class PlayedPhone : IDisposable
    {
        private readonly TcpListener listener;
        /// <summary>
        /// Holds everything the program wrote, across all connections, in arrival order. It is
        /// locked on itself because Serve appends to it while tests read Received.
        /// </summary>
        private readonly StringBuilder received = new StringBuilder();
        /// <summary>
        /// The stream of the most recently accepted connection; Send writes on it, and each new
        /// accept replaces it.
        /// </summary>
        private NetworkStream link;
        /// <summary>
        /// Counts the OK replies on the current connection. It is reset at each accept, and Send
        /// waits for it to reach 4.
        /// </summary>
        private int answered;

        public PlayedPhone(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            // Starting the listener before the thread means a program that connects early is
            // queued until AcceptTcpClient runs.
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Received
        {
            get { lock (received) return received.ToString(); }
        }

        public void Send(string text)
        {
            // Blocks for up to Eventually's default of 20 seconds until the current connection has
            // been given its four OKs. It then writes on that connection, or throws with the
            // program's log if that never happens.
            Assert(TrayProgram.Eventually(() => answered == 4));
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            link.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Rings with that number, as a phone reports an incoming call.</summary>
        public void Ring(string number) => Send("\r\n+CLCC: 1,1,4,0,0,\"" + number + "\",129\r\n");

        private static void Assert(bool condition)
        {
            if (!condition)
            {
                // Appends the program's log to the message so a failed connection can be diagnosed
                // from the test output.
                throw new TimeoutException("The program did not connect to the phone.\n" + TrayProgram.LoggedText);
            }
        }

        private void Serve()
        {
            // Dispose's listener.Stop makes a pending AcceptTcpClient throw; the outer catch
            // swallows that and ends the thread.
            try
            {
                while (true)
                {
                    // Reset before accepting so that, while no connection is open, Send keeps
                    // waiting instead of writing on the previous stream.
                    answered = 0;
                    link = listener.AcceptTcpClient().GetStream();
                    var buffer = new byte[256];
                    int count;
                    try
                    {
                        // Read returns 0 when the program closes its end, and an IOException on a
                        // reset connection is swallowed. Either way only that connection ends, and
                        // the outer loop accepts the next one.
                        while ((count = link.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            lock (received) received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                            if (answered < 4)
                            {
                                // One OK is sent per Read, however many commands that chunk holds;
                                // the 6 is the byte length of "\r\nOK\r\n".
                                link.Write(Encoding.ASCII.GetBytes("\r\nOK\r\n"), 0, 6);
                                answered++;
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            // Closing the link ends a Read blocked on it; stopping the listener then ends the
            // accept loop.
            link?.Close();
            listener.Stop();
        }
    }

    /// <summary>A WCF receiver that records the callers it is sent.</summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public sealed class RecordingReceiver : IService, IDisposable
    {
        private readonly ServiceHost host;

        public RecordingReceiver(int port)
        {
            // Passing an instance to ServiceHost requires InstanceContextMode.Single, so every
            // call lands on this object and its Calls list.
            host = new ServiceHost(this);
            // Raises the message size and array length quotas above NetTcpBinding's defaults of
            // 65,536 and 16,384, so larger messages are accepted.
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 1000000 };
            binding.ReaderQuotas.MaxArrayLength = 1000000;
            host.AddServiceEndpoint(typeof(IService), binding, "net.tcp://localhost:" + port);
            // Opened on a throwaway thread for the reason given on OnItsOwnThread.
            TrayProgram.OnItsOwnThread(host.Open);
        }



        /// <summary>
        /// Callers in the order they arrived; Call locks it because calls are dispatched off the
        /// tests' thread while tests read it.
        /// </summary>
        public List<CallerID> Calls { get; } = new List<CallerID>();

        public string Call(CallerID Caller)
        {
            lock (Calls) Calls.Add(Caller);
            // Echoes the caller's name back as the reply the program receives.
            return Caller.Name;
        }

        /// <summary>
        /// Logs always answers null and HangUp does nothing; only Call records anything.
        /// </summary>
        public List<Log> Logs(string Last, string Phone) => null;

        public void HangUp(int Id)
        {
        }

        /// <summary>
        /// Closed on a throwaway thread too, matching how the host was opened.
        /// </summary>
        public void Dispose() => TrayProgram.OnItsOwnThread(host.Close);
    }

    /// <summary>
    /// An SMTP server that speaks STARTTLS with its own certificate (made by openssl) and records
    /// each message's data.
    /// </summary>
    public sealed class SmtpListener : IDisposable
    {
        private readonly TcpListener listener;

        public SmtpListener(int port)
        {
            // The certificate files go under the tests' temporary data folder.
            string folder = Path.Combine(TrayProgram.DataHome, "smtp");
            Directory.CreateDirectory(folder);
            // Makes a self-signed RSA 2048 certificate for CN=localhost, valid for one day, with
            // an unencrypted key.
            Run(folder, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=localhost");
            // Packs the key and certificate into a PKCS#12 file protected by the password "test",
            // using the legacy SHA1 and 3DES algorithms rather than openssl's newer defaults.
            Run(folder, "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg SHA1 -out cert.pfx -inkey key.pem -in cert.pem -passout pass:test");
            Certificate = new X509Certificate2(Path.Combine(folder, "cert.pfx"), "test");
            // This is process-wide: any TLS client here that consults ServicePointManager accepts
            // a server certificate only when its hash equals this certificate's hash.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate.GetCertHashString() == Certificate.GetCertHashString();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public X509Certificate2 Certificate { get; }

        public List<string> Messages { get; } = new List<string>();

        private static void Run(string folder, string arguments)
        {
            using (Process openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true }))
            {
                // Reading stderr to its end before WaitForExit keeps openssl from blocking on a
                // full pipe. Its output and exit code are not checked.
                openssl.StandardError.ReadToEnd();
                openssl.WaitForExit();
            }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Serves one connection at a time; the next client waits until this one sends
                    // QUIT or disconnects.
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        Stream stream = client.GetStream();
                        var reader = new StreamReader(stream);
                        // SMTP lines end in CRLF, and AutoFlush sends each reply before the next
                        // command is read.
                        var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                        writer.WriteLine("220 localhost");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string command = line.ToUpperInvariant();
                            if (command.StartsWith("EHLO"))
                            {
                                // Before TLS, EHLO gets a multiline reply ("250-" continues, "250
                                // " ends) that offers STARTTLS. After TLS it gets a single line
                                // with no extensions.
                                writer.WriteLine(stream is SslStream ? "250 localhost" : "250-localhost\r\n250 STARTTLS");
                            }
                            else if (command == "STARTTLS")
                            {
                                writer.WriteLine("220 ready");
                                // The TLS stream wraps the same TCP stream after the 220 reply.
                                // The reader and writer are then rebuilt on it so every later
                                // exchange is encrypted.
                                var tls = new SslStream(stream);
                                tls.AuthenticateAsServer(Certificate);
                                stream = tls;
                                reader = new StreamReader(stream);
                                writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                            }
                            else if (command == "DATA")
                            {
                                writer.WriteLine("354 go on");
                                var data = new StringBuilder();
                                // Collects lines up to the lone "." terminator, which is not
                                // stored; a closed connection also ends the message.
                                while ((line = reader.ReadLine()) != null && line != ".")
                                {
                                    data.AppendLine(line);
                                }
                                // Locked because tests read Messages from their own thread.
                                lock (Messages) Messages.Add(data.ToString());
                                writer.WriteLine("250 queued");
                            }
                            else if (command == "QUIT")
                            {
                                writer.WriteLine("221 bye");
                                // Leaving the loop disposes the client, closing the connection.
                                break;
                            }
                            else
                            {
                                // Any other command, such as MAIL or RCPT, is simply accepted with
                                // 250.
                                writer.WriteLine("250 ok");
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stopping the listener makes the blocked accept throw, which ends Serve through its outer
        /// catch.
        /// </summary>
        public void Dispose() => listener.Stop();
    }
}
