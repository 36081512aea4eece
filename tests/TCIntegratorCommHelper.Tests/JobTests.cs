/*
 * End-to-end tests that start the built program once per case and check both its exit code and
 * what a local Listener received. Exit code 3 follows a plain-HTTP post that got 200, 1 an HTTPS
 * post with -sv, 4 an error status or a refused certificate, and 255 missing input that sends
 * nothing. Field pulls elements out of the single SOAP request, so each case that uses it must
 * cause exactly one post.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TCIntegratorCommHelper.Tests
{
    /// <summary>
    /// The jobs of the program, each run as a user runs it against a listener of the test's own.
    /// </summary>
    public class JobTests
    {
        private static X509Certificate2 Certificate()
        {
            // Loads the self-signed certificate from the Data folder beside the test assembly; the
            // HTTPS listeners present it.
            return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "selfsigned.pfx"), "test");
        }

        private static string Url(Listener listener, string path = "ii2Server", string scheme = "http")
        {
            // The program takes its URL as base64 with '-' in place of '=' padding, built here
            // from the listener's random port.
            return ProgramRun.Base64Url(scheme + "://127.0.0.1:" + listener.Port + "/" + path);
        }

        [Fact]
        public void AgentHeartbeatCarriesItsFieldsAndDefaultsOverPlainHttp()
        {
            using (var listener = new Listener())
            {
                // With no job flag the run posts an agent heartbeat; -et and -ttl land in
                // eventType and validity.
                ProgramRun run = ProgramRun.Start("-url", Url(listener), "-suid", "id1", "-et", "5", "-ttl", "60");
                Assert.Equal(3, run.ExitCode);
                // The envelope uses the SOAP 1.2 namespace, and the operation namespace takes its
                // ii2 prefix from the ii2Server path.
                Assert.Equal("http://www.w3.org/2003/05/soap-envelope", listener.Field("Envelope").Name.NamespaceName);
                Assert.Equal("http://ii2.nobj.vendor.example/", listener.Field("mspaHeartbeat").Name.NamespaceName);
                Assert.Equal("id1", listener.Field("uuid").Value);
                Assert.Equal("5", listener.Field("eventType").Value);
                Assert.Equal("60", listener.Field("validity").Value);
            }
            using (var listener = new Listener())
            {
                ProgramRun.Start("-url", Url(listener), "-a", "-suid", "id2", "-et", "soon");
                // A non-numeric -et becomes -1 and a missing -ttl gives a validity of 360.
                Assert.Equal("-1", listener.Field("eventType").Value);
                Assert.Equal("360", listener.Field("validity").Value);
            }
            using (var listener = new Listener(null, "500 Internal Server Error"))
            {
                // A 500 answer makes the run exit 4.
                Assert.Equal(4, ProgramRun.Start("-url", Url(listener), "-suid", "id3").ExitCode);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ViewerSessionStartOrEnd(bool isStart)
        {
            using (var listener = new Listener())
            {
                string[] args = { "-url", Url(listener), "-vs", "-sid", "S1", "-rtid", "R7" };
                // Only the presence of -isStart decides the value; it takes no argument.
                ProgramRun run = ProgramRun.Start(isStart ? args.Concat(new[] { "-isStart" }).ToArray() : args);
                Assert.Equal(3, run.ExitCode);
                Assert.Equal("S1", listener.Field("mspaSessionID").Value);
                Assert.Equal("R7", listener.Field("remoteControlTaskId").Value);
                Assert.Equal(isStart ? "true" : "false", listener.Field("isStart").Value);
                DateTimeOffset time = DateTimeOffset.Parse(listener.Field("startOrEndTime").Value);
                // The time is stamped when the program runs, so it must fall within five minutes
                // of now.
                Assert.True(Math.Abs((DateTimeOffset.Now - time).TotalMinutes) < 5);
            }
        }

        [Fact]
        public void RemoteTechnicianNameArrivesDecoded()
        {
            using (var listener = new Listener())
            {
                // The name travels base64-encoded in the arguments and must arrive as the same
                // text, its XML-special characters escaped in the body and unescaped by the
                // parser.
                ProgramRun run = ProgramRun.Start("-url", Url(listener), "-vtech", "-sid", "S1", "-tu64", ProgramRun.Base64Url("Ann <&> Tech"));
                Assert.Equal(3, run.ExitCode);
                Assert.Equal("S1", listener.Field("mspaSessionID").Value);
                Assert.Equal("Ann <&> Tech", listener.Field("remoteUserName").Value);
            }
        }

        [Theory]
        [InlineData("-svchk", "Spooler & <Co>", "1013")]
        [InlineData("-pchk", "notepad.exe", "1024")]
        public void ServiceAndProcessChecks(string flag, string name, string descriptorId)
        {
            using (var listener = new Listener())
            {
                ProgramRun run = ProgramRun.Start("-url", Url(listener), flag, "-sid", "S1", "-n", name);
                Assert.Equal(3, run.ExitCode);
                Assert.Equal("S1", listener.Field("mspaSessionID").Value);
                Assert.Equal(name, listener.Field("name").Value);
                Assert.Equal(descriptorId, listener.Field("descriptorId").Value);
            }
        }

        [Theory]
        [InlineData("ei2Server", "ei2")]
        [InlineData("services/other", "ii2")]
        public void EndpointNamespaceFollowsTheUrl(string path, string prefix)
        {
            using (var listener = new Listener())
            {
                ProgramRun.Start("-url", Url(listener, path), "-suid", "id1");
                Assert.Equal("http://" + prefix + ".nobj.vendor.example/", listener.Field("mspaHeartbeat").Name.NamespaceName);
            }
        }

        [Theory]
        [InlineData("Missing information", "-suid", "id1")]
        [InlineData("type - Agent because", "-url", "URL", "-suid", "")]
        [InlineData("type - ViewerStartEndSession because", "-url", "URL", "-vs", "-sid", "S1")]
        [InlineData("type - ViewerRemoteTechName because", "-url", "URL", "-vtech", "-sid", "S1", "-tu64", "not base64!")]
        [InlineData("type - ServiceCheck because", "-url", "URL", "-svchk", "-sid", "S1", "-n", "")]
        public void MissingInputSendsNothing(string logSays, params string[] args)
        {
            using (var listener = new Listener())
            {
                ProgramRun run = ProgramRun.Start(Array.ConvertAll(args, a => a == "URL" ? Url(listener) : a));
                Assert.Equal(255, run.ExitCode);
                Assert.Empty(listener.Requests);
                Assert.Contains(logSays, run.Log);
            }
        }

        [Fact]
        public void ProxyFromTheIniFileGetsThePostWithDecryptedCredentials()
        {
            // The listener plays the proxy: it answers the first request with 407 and a Basic
            // challenge, and the program must repeat it with the user from the ini file and the
            // password decrypted from its stored form.
            using (var proxy = new Listener(null, "407 Proxy Authentication Required", "200 OK"))
            {
                string ini = Path.GetTempFileName();
                File.WriteAllLines(ini, new[]
                {
                    "[Proxy]",
                    "HTTPProxy=127.0.0.1",
                    "HTTPProxyPort=" + proxy.Port,
                    "HTTPProxyUsername=puser",
                    "HTTPProxyPassword=AAAIDfXOIheEXNtEUR6JZhGWSIuae7xYPecx1tkqLwn-",
                });
                ProgramRun.Start("-url", ProgramRun.Base64Url("http://integrator.example.test/ii2Server"), "-suid", "id1", "-cfg", ini);
                Assert.Equal(2, proxy.Requests.Count);
                // The absolute URL in the request line shows the post went through the proxy; the
                // integrator host itself is never contacted.
                Assert.StartsWith("POST http://integrator.example.test/ii2Server HTTP/1.1", proxy.Requests[0]);
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("puser:Pr0xy-Pass"));
                Assert.Contains("Proxy-Authorization: Basic " + credentials, proxy.Requests[1]);
            }
            using (var listener = new Listener())
            {
                ProgramRun.Start("-url", Url(listener), "-suid", "id1", "-cfg", Path.Combine(Path.GetTempPath(), "no-such.ini"));
                // A missing ini file leaves the post direct, with only the path in the request
                // line.
                Assert.StartsWith("POST /ii2Server HTTP/1.1", Assert.Single(listener.Requests));
            }
            // Only the HTTP proxy is set, so an https URL goes straight to its endpoint.
            using (var listener = new Listener(Certificate()))
            {
                string ini = Path.GetTempFileName();
                File.WriteAllLines(ini, new[] { "[Proxy]", "HTTPProxy=127.0.0.1", "HTTPProxyPort=9" });
                ProgramRun run = ProgramRun.Start("-url", Url(listener, scheme: "https"), "-suid", "id1", "-sv", "-cfg", ini);
                // Exit 1 is the HTTPS result with -sv.
                Assert.Equal(1, run.ExitCode);
                Assert.StartsWith("POST /ii2Server HTTP/1.1", Assert.Single(listener.Requests));
            }
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 4)]
        public void CertificateCheckOfAnHttpsEndpoint(bool skipValidation, int exitCode)
        {
            using (var listener = new Listener(Certificate()))
            {
                string url = Url(listener, scheme: "https");
                ProgramRun run = skipValidation ? ProgramRun.Start("-url", url, "-suid", "id1", "-sv") : ProgramRun.Start("-url", url, "-suid", "id1");
                Assert.Equal(exitCode, run.ExitCode);
                // Without -sv the self-signed certificate is refused during the handshake, so no
                // request reaches the listener and the run exits 4.
                Assert.Equal(skipValidation ? 1 : 0, listener.Requests.Count);
            }
        }

        [Fact]
        public async Task EachCallChecksTheCertificateForItsOwnClientAlone()
        {
            using (var listener = new Listener())
            using (var tlsListener = new Listener(Certificate()))
            {
                var first = new IntegratorCommClient(Url(listener), true, "");
                first.SetHeartbeatForAgent("id1", -1, 360);
                await first.CallIntegrator();
                var second = new IntegratorCommClient(Url(tlsListener, scheme: "https"), true, "");
                second.SetHeartbeatForAgent("id2", -1, 360);
                await second.CallIntegrator();
                Assert.Equal(HeartbeatResult.SuccessNoTLS, second.ReturnCode);
                Assert.Equal(HeartbeatResult.InvalidCertificate, first.ReturnCode);
            }
        }

        [Fact]
        public void LogFileHoldsArgumentsStepsAndReturnCode()
        {
            using (var listener = new Listener())
            {
                ProgramRun run = ProgramRun.Start("-url", Url(listener), "-suid", "logged-id");
                // ProgramRun appends -lp and a random folder, so only the text up to -lp is
                // checked; the return code is the log's last line.
                Assert.Contains("Arguments - -url " + Url(listener) + " -suid logged-id -lp ", run.Log);
                Assert.Contains("Posting to url - http://127.0.0.1:" + listener.Port + "/ii2Server", run.Log);
                Assert.EndsWith("Closing with return code - 3", run.Log.TrimEnd());
            }
        }
    }
}
