/*
 * Tests OnlineLookup.Run and OnlineLookup.Lookup. Run fills OnlineStatus, OnlineMessage and Online
 * on an AnalysisResult. Lookup returns an OnlineOutcome holding either a Result or an Error. One
 * test starts the Python lookup service from stubs/lookup-service through StandIn and checks the
 * parsed catalogue answers. Other tests point at a port where nothing listens, or at a one-request
 * TcpListener thread that returns a chosen status and body, to check each failure reason. A blank
 * battery name makes Run report skipped instead of unavailable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BatteryAnalyzer.Tests {
    public class OnlineLookupTests {
        [Fact]
        public void FindsTheDemoBatteryInTheStandInCatalogue() {
            using (StandIn s = StandIn.Start()) {
                // Besides the name, the request carries the manufacturer, design capacity and
                // laptop model. The answer's Laptop and Part entries are checked below.
                AnalysisResult r = new AnalysisResult { BatteryName = "01AV431", Manufacturer = "SMP", DesignMWh = 57000, LaptopModel = "LENOVO 20L5CTO1WW" };
                OnlineLookup.Run(r, s.Base);

                Assert.Equal("ok", r.OnlineStatus);
                OnlineResult o = r.Online;
                Assert.Equal("01AV431", o.Query);
                // The three catalogue matches all share the queried part number. The first one is
                // listed as an original battery.
                Assert.Equal(3, o.Batteries.Count);
                Assert.All(o.Batteries, b => Assert.Equal("01AV431", b.PartNumber));
                OnlineBattery first = o.Batteries[0];
                Assert.Equal("original", first.Kind);
                Assert.Equal(11.52, first.VoltageV);
                Assert.Equal(57.0, first.CapacityWh);
                Assert.Equal(4950, first.CapacityMah);
                Assert.Contains("ThinkPad T480", first.TopModels);
                Assert.StartsWith("https://lanmelio.com/battery/", first.Url);
                Assert.Equal("Lenovo ThinkPad T480", o.Laptop.Name);
                Assert.Equal(4, o.Laptop.BatteryCount);
                // The part link keeps its query parameter, so the whole URL is compared rather
                // than just its prefix.
                Assert.Equal("https://lanmelio.com/part/01av431?utm_source=analyzer", o.Part.Url);
                Assert.Equal(3, o.Part.BatteryCount);
                Assert.StartsWith("https://lanmelio.com/search?q=01AV431", o.SearchUrl);
                Assert.NotNull(o.GuideUrl);

                // A battery the catalogue lacks: an answer, without matches.
                AnalysisResult missing = new AnalysisResult { BatteryName = "ZZ-0000", Manufacturer = "Nobody", DesignMWh = 40000 };
                OnlineLookup.Run(missing, s.Base);
                // A name that is not in the catalogue is still a successful lookup: status ok,
                // with an empty battery list and no Part.
                Assert.Equal("ok", missing.OnlineStatus);
                Assert.Empty(missing.Online.Batteries);
                Assert.Null(missing.Online.Part);
            }
        }

        [Fact]
        public void NoServerMeansUnavailableWithTheReason() {
            AnalysisResult r = new AnalysisResult { BatteryName = "01AV431" };
            // FreePort returns a port that was just released, so the connection is refused. The
            // message names only the host, not the port.
            OnlineLookup.Run(r, new Uri("http://127.0.0.1:" + FreePort()));
            Assert.Equal("unavailable", r.OnlineStatus);
            Assert.Equal("no connection to 127.0.0.1", r.OnlineMessage);
            Assert.Null(r.Online);
        }

        [Theory]
        [InlineData("200 OK", "{\"batteries\": [", "unexpected answer")]
        [InlineData("200 OK", "[1, 2]", "unexpected answer")]
        [InlineData("200 OK", "{\"batteries\": [{\"capacity_wh\": \"lots\"}]}", "unexpected answer")]
        [InlineData("500 Internal Server Error", "{}", "HTTP 500")]
        public void BadAnswersMeanUnavailable(string status, string body, string reason) {
            // Port 0 asks the operating system for any free port. That port is read back from
            // LocalEndpoint before the client connects to it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Answers one request with the given status and body.
            Thread server = new Thread(() => {
                using (TcpClient c = listener.AcceptTcpClient()) {
                    NetworkStream ns = c.GetStream();
                    StringBuilder request = new StringBuilder();
                    byte[] buf = new byte[4096];
                    // Reads until the blank line that ends the HTTP headers, so the reply is sent
                    // only after the client has written its request. A read of zero bytes means
                    // the connection closed and stops the loop.
                    while (!request.ToString().Contains("\r\n\r\n")) {
                        int n = ns.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        request.Append(Encoding.ASCII.GetString(buf, 0, n));
                    }
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    // Content-Length counts the UTF-8 body bytes, and Connection: close ends the
                    // exchange after one reply. Only the status line and body vary between cases;
                    // for example, 500 must give the reason HTTP 500.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
                    ns.Write(head, 0, head.Length);
                    ns.Write(data, 0, data.Length);
                }
            });
            server.Start();
            try {
                // The first three data rows are cut-off JSON, an array instead of an object, and a
                // text capacity_wh. All three must be reported as unexpected answer, with a null
                // Result.
                OnlineOutcome o = OnlineLookup.Lookup(new Uri("http://127.0.0.1:" + port + "/"), "01AV431", "SMP", 57000, null, null);
                Assert.Null(o.Result);
                Assert.Equal(reason, o.Error);
            } finally {
                // Waits at most five seconds for the server thread before stopping the listener.
                server.Join(5000);
                listener.Stop();
            }
        }

        [Fact]
        public void RunSkipsWithoutABatteryName() {
            // A name of a single space counts as absent, so Run sets skipped and this message even
            // though a manufacturer is given.
            AnalysisResult r = new AnalysisResult { BatteryName = " ", Manufacturer = "SMP" };
            OnlineLookup.Run(r, new Uri("http://127.0.0.1:" + FreePort()));
            Assert.Equal("skipped", r.OnlineStatus);
            Assert.Equal("no battery part number or name to look up", r.OnlineMessage);
        }

        static int FreePort() {
            // Binds port 0 to get a port assigned by the operating system, then stops, so nothing
            // listens on the returned port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // The lookup stand-in of stubs/lookup-service, on a port it picks itself.
        sealed class StandIn : IDisposable {
            /// <summary>
            /// Handle of the python3 process; Dispose kills it if it is still running.
            /// </summary>
            Process process;
            public Uri Base { get; private set; }

            public static StandIn Start() {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
                // Runs the script with python3, quoting its path and passing 0. Output is
                // redirected so the address line can be read.
                ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "lookup-service", "lookup_service.py") + "\" 0") {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
                };
                StandIn s = new StandIn { process = Process.Start(psi) };
                // Reading standard error in the background keeps a full error pipe from blocking
                // the service while only standard output is read here.
                s.process.BeginErrorReadLine();
                // The first line names the address once the server listens.
                Match m = Regex.Match(s.process.StandardOutput.ReadLine() ?? string.Empty, @"http://127\.0\.0\.1:\d+");
                // If the process exits early, ReadLine returns null, which becomes an empty
                // string. The failure then shows as this assertion rather than a null reference.
                Assert.True(m.Success, "the lookup stand-in did not start");
                s.Base = new Uri(m.Value);
                return s;
            }

            public void Dispose() {
                // Kills the process only if it is still running, then waits for it to exit before
                // releasing the handle.
                if (!process.HasExited) process.Kill();
                process.WaitForExit();
                process.Dispose();
            }
        }
    }
}
