/*
 * ProgramRun starts the built assembly under mono as a child process in the temp folder, waits for
 * it and returns its exit code with the day's log file from a folder named for that run. Listener
 * is a minimal HTTP/1.1 server on a loopback port, served one connection at a time by a background
 * thread: it reads the head and the Content-Length body, records them, answers from a status list
 * and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using TCIntegratorCommHelper.Common;

namespace TCIntegratorCommHelper.Tests
{
    /// <summary>
    /// One run of the built program as a user starts it: mono, MONO_IOMAP=all, the flags and a
    /// -lp folder of its own, named relative to the working folder.
    /// </summary>
    internal sealed class ProgramRun
    {
        public int ExitCode;
        public string Log;

        public static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).Replace('=', '-');
        }

        public static ProgramRun Start(params string[] args)
        {
            // Relative, so with the working folder set to the temp path the log is looked for
            // under a fresh folder there.
            string logDir = "tcich-" + Guid.NewGuid().ToString("N");
            string exe = typeof(BABase64).Assembly.Location;
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Concat(new[] { "-lp", logDir }).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all has Mono resolve backslashes and case-mismatched names in the paths
            // the program uses.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                // Draining standard output before waiting keeps a full pipe from stalling the
                // child.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The log file name carries today's date in yyyyMMdd form.
                string logFile = Path.Combine(Path.GetTempPath(), logDir, "TCIntegratorCommClient_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                return new ProgramRun { ExitCode = process.ExitCode, Log = File.ReadAllText(logFile) };
            }
        }
    }

    /// <summary>
    /// A listener on 127.0.0.1 that records each request and answers it with the next status of
    /// its list (the last one repeats), over TLS when it has a certificate.
    /// </summary>
    internal sealed class Listener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
        private readonly X509Certificate2 certificate;
        private readonly string[] statuses;
        private readonly List<string> requests = new List<string>();

        public Listener(X509Certificate2 certificate = null, params string[] statuses)
        {
            this.certificate = certificate;
            // With no statuses given, every request gets 200 OK.
            this.statuses = statuses.Length > 0 ? statuses : new[] { "200 OK" };
            tcp.Start();
            // A background thread does not keep the test process alive while accept is still
            // blocked.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)tcp.LocalEndpoint).Port;

        public List<string> Requests
        {
            // A copy taken under the lock, since the serving thread adds to the list.
            get { lock (requests) { return requests.ToList(); } }
        }

        /// <summary>An element of the single request's SOAP body, found by its local name.</summary>
        public XElement Field(string localName)
        {
            string request = Requests.Single();
            XDocument body = XDocument.Parse(request.Substring(request.IndexOf("\r\n\r\n") + 4));
            return body.Descendants().First(e => e.Name.LocalName == localName);
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Stop makes this call throw, which ends the loop.
                    client = tcp.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (Exception)
                    {
                        // A refused TLS handshake ends the connection before any request.
                    }
                }
            }
        }

        private void Serve(Stream stream)
        {
            if (certificate != null)
            {
                var ssl = new SslStream(stream);
                ssl.AuthenticateAsServer(certificate);
                stream = ssl;
            }
            var head = new StringBuilder();
            // Reading one byte at a time stops exactly at the blank line, so no body byte is taken
            // from the stream early.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int next = stream.ReadByte();
                if (next < 0)
                {
                    return;
                }
                head.Append((char)next);
            }
            string length = head.ToString().Split('\n').Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
            // The prefix "Content-Length:" is 15 characters; a head without it means an empty
            // body.
            byte[] body = new byte[length == null ? 0 : int.Parse(length.Substring(15).Trim())];
            for (int read = 0; read < body.Length; )
            {
                read += stream.Read(body, read, body.Length - read);
            }
            string status;
            lock (requests)
            {
                requests.Add(head + Encoding.UTF8.GetString(body));
                // The n-th request gets statuses[n-1] until the list runs out, then the last one:
                // with 407 and 200 the first request gets 407 and the second and later ones get
                // 200.
                status = statuses[Math.Min(requests.Count, statuses.Length) - 1];
            }
            string challenge = status.StartsWith("407") ? "Proxy-Authenticate: Basic realm=\"proxy\"\r\n" : "";
            // No body and Connection: close, so each connection carries one exchange.
            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + challenge + "Content-Length: 0\r\nConnection: close\r\n\r\n");
            stream.Write(answer, 0, answer.Length);
            stream.Flush();
        }

        public void Dispose()
        {
            tcp.Stop();
        }
    }
}
