/*
 * Each test starts a socat process that links a pseudo-terminal as COM<n> and joins it to a stub
 * device. It then sends a command carrying only the port number and checks the answer. The stub is
 * stopped right after the answer and before any assert, so a failing assert does not leave it
 * running. Port numbers differ between tests, and StartDevice removes a leftover link before
 * creating a new one.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaLix.Tests
{
    // The Fluke emulator on a pseudo-terminal that socat links as COM<n> in the service's working folder
    [Collection("service")]
    public class FlukeTests
    {
        private readonly ServiceFixture service;

        public FlukeTests(ServiceFixture service)
        {
            this.service = service;
        }

        private Process StartFluke(int port, string reading)
        {
            // The reading is passed to the node script as an argument inside socat's single-quoted
            // EXEC address, so it must not contain a single quote.
            return StartDevice(port, "EXEC:'node " + Path.Combine(ServiceFixture.Root, "stubs", "fluke", "fluke.js") + " " + reading + "'");
        }

        private Process StartDevice(int port, string device)
        {
            // The link is made in service.App under the name COM plus the port number; the service
            // itself is sent only the number.
            string link = Path.Combine(service.App, "COM" + port);
            File.Delete(link); // left by the one before, which was killed
            var socat = service.Start("socat", "pty,link=" + link + ",raw,echo=0 " + device, null);
            // Polls up to 100 times at 50 ms, about five seconds, for socat to create the link. On
            // timeout it returns anyway, and the command then fails to open the port.
            for (int i = 0; i < 100 && !File.Exists(link); i++) Thread.Sleep(50);
            return socat;
        }

        private Answer Send(string command, int port, string answerName)
        {
            // Only the port number goes into the query, as a string.
            return service.Send(command, new JObject { ["serialPort"] = port.ToString() }, answerName);
        }

        [Fact]
        public void CheckFlukeConnectionOpensTheSerialPort()
        {
            var fluke = StartFluke(31, "1.0E-09 C");
            var answer = Send("CheckFlukeConnection", 31, "EhCheckFlukeConnection");
            ServiceFixture.Stop(fluke);
            Assert.Equal("EhCheckFlukeConnection", answer.Name);
            string socket = (string)answer.Data["socket"];
            // The socket id from the answer picks out this request's appLog line from everything
            // the service has written.
            Assert.Contains(service.Lines.Select(Answer.Parse), a => a != null && a.Name == "appLog" && (string)a.Data["socket"] == socket && (string)a.Data["log"] == "Serial port COM31 open");

            // No stub is linked as COM39, so opening it fails.
            var missing = Send("CheckFlukeConnection", 39, "EhCheckFlukeConnection");
            Assert.StartsWith("Error opening serial port", missing.Error);
        }

        [Fact]
        public void DownloadFlukeSendsTheReadingOfTheDevice()
        {
            // Two readings on the same port show that the answer is the device's reply and not a
            // fixed text. Each round starts a fresh stub and stops it.
            foreach (string reading in new[] { "7.123E-09 C", "4.560E-10 C" })
            {
                var fluke = StartFluke(32, reading);
                var answer = Send("DownloadFluke", 32, "EhDownloadFluke");
                ServiceFixture.Stop(fluke);
                // The reply is passed through with its trailing carriage return kept.
                Assert.Equal(reading + "\r", (string)answer.Data["results"]);
            }
        }

        [Fact]
        public void DownloadFlukeWithoutAReplyHoldsThePortForAWhileOnly()
        {
            // This stub swallows everything written to it and never replies, so the download keeps
            // waiting.
            var silent = StartDevice(34, "SYSTEM:'cat >/dev/null'");
            // Emit does not wait for an answer, which lets the test act while the download holds
            // the port.
            service.Emit("DownloadFluke", new JObject { ["socket"] = "fluke-silent", ["serialPort"] = "34" });
            service.WaitFor(line => line.StartsWith("appLog {\"socket\":\"fluke-silent\"") && line.Contains("waiting for answer"));
            // While the silent download holds COM34, a second open is refused with an access
            // error.
            Assert.StartsWith("Error opening serial port Access to the port", Send("CheckFlukeConnection", 34, "EhCheckFlukeConnection").Error);
            // The port is closed after the wait ends even though no reply came.
            service.WaitFor(line => line.StartsWith("appLog {\"socket\":\"fluke-silent\"") && line.Contains("Serial port COM34 closed"));
            // Once that close has happened, the same port opens again normally.
            Assert.Equal("EhCheckFlukeConnection", Send("CheckFlukeConnection", 34, "EhCheckFlukeConnection").Name);
            ServiceFixture.Stop(silent);
        }

        [Fact]
        public void ResetFlukeResetsTheDevice()
        {
            var fluke = StartFluke(33, "1.0E-09 C");
            // The reset is answered under the name sendReset rather than an Eh name.
            var answer = Send("ResetFluke", 33, "sendReset");
            ServiceFixture.Stop(fluke);
            Assert.Equal("Device reset", (string)answer.Data["results"]);
        }
    }
}
