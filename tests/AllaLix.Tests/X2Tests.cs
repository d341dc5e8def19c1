/*
 * Runs the X2 commands against the meter recording x2-sessions.json, which the fixture copies into
 * the work folder and hands to the program through X2_SESSIONS. Download sends DownloadX2 with a
 * date of the form year-month-day hour:minute, or an empty date, and waits for EhX2Results. The
 * error test briefly renames the recording, so all these tests depend on the shared fixture's
 * copy.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaLix.Tests
{
    // The X2 meter stand-in, playing tests/data/x2-sessions.json
    [Collection("service")]
    public class X2Tests
    {
        private readonly ServiceFixture service;

        public X2Tests(ServiceFixture service)
        {
            this.service = service;
        }

        private Answer Download(string date)
        {
            return service.Send("DownloadX2", new JObject { ["date"] = date }, "EhX2Results");
        }

        [Fact]
        public void StartX2SendsEachFinishedSession()
        {
            // The fixture sent StartX2 once the service was there
            var results = service.Answers("x2-listener", "EhX2SingleResults", 3).Select(a => a.Results).ToList();
            Assert.Equal(new[] { "S1-M1", "S2-M2", "S3-M1" }, results.Select(r => (string)r["measurements"].Single()["Id"]));
            Assert.Equal("RF-7711", (string)results[0]["metadata"][0]["serialNumber"]);
            Assert.Equal("BU-40123", (string)results[0]["identity"]["SerialNumber"]);

            // Listening again, on the connection that is open by now
            service.Emit("StartX2", new JObject { ["socket"] = "x2-listener-2" });
            // Answers stops early on an appError, so counting by name makes an error answer fail
            // the test.
            Assert.Equal(3, service.Answers("x2-listener-2", "EhX2SingleResults", 3).Count(a => a.Name == "EhX2SingleResults"));
        }

        [Fact]
        public void DownloadX2SendsTheSessionThatStoppedAtThatMinute()
        {
            // The minute is given without a leading zero on the hour; session 2 is the one
            // expected to have stopped then.
            var results = Download("2026-12-09 9:30").Results;
            Assert.Equal(2, (int)results["measurementSession"]["Id"]);
            Assert.Equal(new[] { "S2-M1", "S2-M2" }, results["measurements"].Select(m => (string)m["Id"]));
            Assert.Equal("2.02E-04 Gy", (string)results["measurements"][0]["Values"]["Dose"]);
            var metadata = results["metadata"].Single();
            Assert.Equal("RF-7711 2.4 R/F 2026-03-01", metadata["serialNumber"] + " " + metadata["firmware"] + " " + metadata["app"] + " " + metadata["calibration"]);
            Assert.Equal("1.9.2", (string)results["firmware"]["Version"]);
            Assert.Equal("X2 R/F", (string)results["sensors"].Single()["Name"]);
        }

        [Fact]
        public void DownloadX2WithoutADateSendsTheLatestSession()
        {
            Assert.Equal(3, (int)Download("").Results["measurementSession"]["Id"]);
        }

        [Fact]
        public void DownloadX2AnswersErrorsForAMinuteWithoutSessionAndForNoMeter()
        {
            var notFound = Download("2026-12-09 9:31");
            Assert.Equal("Did not find measurements from specified time/date", notFound.Error);
            Download(""); // answered after anything more for the one before
            // Requires that the not-found request got only its appError, with no EhX2Results
            // answer.
            Assert.DoesNotContain(service.Lines.Select(Answer.Parse), a => a != null && a.Name == "EhX2Results" && (string)a.Data["socket"] == (string)notFound.Data["socket"]);

            string recording = Path.Combine(service.Work, "x2-sessions.json");
            // Renaming the recording away makes the meter unavailable. The finally block puts it
            // back so later tests sharing the fixture still see it.
            File.Move(recording, recording + ".unplugged");
            try
            {
                Assert.Equal("No connection to X2", Download("").Error);
            }
            finally
            {
                File.Move(recording + ".unplugged", recording);
            }
        }
    }
}
