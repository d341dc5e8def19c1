/*
 * Runs the Daily QA 3 commands against database files on a local database server and checks the
 * template and measurement JSON. Database fills the connection fields and uses the fixture's
 * server password unless a test passes another. Download adds date, radiation type and
 * baselineMode "2", and derives the awaited answer name by putting "Eh" before the command. Two
 * files are used: dqa3.fdb, and dqa3v13.fdb, whose version answers different values and rejects
 * the proton download.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaLix.Tests
{
    // Daily QA 3 on the Firebird server (any version but "3.1.1")
    [Collection("service")]
    public class DailyQA3Tests
    {
        private readonly ServiceFixture service;

        public DailyQA3Tests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// With password null, ?? picks the fixture's password; any string that is given, such as
        /// "wrong", is sent as it is.
        /// </summary>
        private JObject Database(string file = "dqa3.fdb", string password = null)
        {
            return new JObject
            {
                ["serial"] = "DQA3-1", ["databasePath"] = Path.Combine(service.Work, file), ["databasePassword"] = password ?? service.FirebirdPassword,
                ["externalUser"] = "SYSDBA", ["server"] = "localhost", ["serverType"] = "0", ["version"] = "3.0"
            };
        }

        [Fact]
        public void CheckDailyQA3ConnectionConnectsToTheDatabase()
        {
            // On success only the answer name is checked, and no result fields are asserted.
            Assert.Equal("EhCheckDailyQA3Connection", service.Send("CheckDailyQA3Connection", Database(), "EhCheckDailyQA3Connection").Name);
            // A wrong password answers appError with a fixed connection text.
            var refused = service.Send("CheckDailyQA3Connection", Database(password: "wrong"), "EhCheckDailyQA3Connection");
            Assert.Equal("appError", refused.Name);
            Assert.Equal("Unable to connect to database", refused.Error);
        }

        [Fact]
        public void GetAvailableTemplatesListsTheActiveTemplates()
        {
            var query = Database();
            query["variable"] = "templates-1";
            var answer = service.Send("GetAvailableTemplates", query, "EhGetAvailableTemplates");
            Assert.Equal("templates-1", (string)answer.Data["variable"]);
            // The database version comes back as a dotted string alongside the templates.
            Assert.Equal("01.04.03.00", (string)answer.Data["databaseVersion"]);
            // Only the active templates are listed, in this order, each with its energy type, key
            // and a label of machine, room and energy.
            Assert.Equal(new[] { "photon T1 TrueBeam - Room 1 - 6X", "fff T2 TrueBeam - Room 1 - 10FFF", "electron T3 TrueBeam - Room 1 - 9E", "proton T5 ProBeam - Room 2 - P150" },
                answer.Results["templates"].Select(t => t["energyType"] + " " + t["templateKey"] + " " + t["label"]));
        }

        private Answer Download(string command, string file, string date, string radiationType)
        {
            var query = Database(file);
            query["date"] = date;
            query["radiationType"] = radiationType;
            // Every download here sends baselineMode "2", yet each template answers its own mode,
            // "1" or "0", as asserted below.
            query["baselineMode"] = "2";
            return service.Send(command, query, "Eh" + command);
        }

        [Fact]
        public void DownloadDailyQA3SendsTheNewestMeasurementOfEachActivePhotonTemplate()
        {
            var templates = Download("DownloadDailyQA3", "dqa3.fdb", ServiceFixture.Day, "photon").Results["templateObjects"];
            // Radiation type "photon" yields T1 and the fff template T2, but not the electron or
            // proton ones.
            Assert.Equal(new[] { "T1", "T2" }, templates.Select(t => (string)t["beam_id"]));
            var sixX = templates[0];
            Assert.Equal(101.0, (double)sixX["dose"]); // 09:00; the 10:00 measurement is flagged 9
            Assert.Equal("10x10", (string)sixX["fieldsize"]);
            // Template T1 has an absolute baseline, T2 a relative one
            Assert.Equal("1", (string)sixX["limits"]["baseline"]["baselineMode"]);
            // An absolute baseline dose of 100.0, against the relative 0.4 of T2 below.
            Assert.Equal(100.0, (double)sixX["limits"]["baseline"]["dose"]);
            Assert.Equal("0", (string)templates[1]["limits"]["baseline"]["baselineMode"]);
            Assert.Equal(0.4, (double)templates[1]["limits"]["baseline"]["dose"]);
            // The action and warning limits sit beside the baseline under "limits", each with its
            // own dose.
            Assert.Equal(2.0, (double)sixX["limits"]["action"]["dose"]);
            Assert.Equal(1.0, (double)sixX["limits"]["warning"]["dose"]);
        }

        [Fact]
        public void DownloadDailyQA3FromVersion0103UsesItsOwnQuery()
        {
            var sixX = Download("DownloadDailyQA3", "dqa3v13.fdb", ServiceFixture.Day, "photon").Results["templateObjects"][0];
            // The same template answers other values from this file: dose 109.5 and a baseline of
            // 0.5.
            Assert.Equal(109.5, (double)sixX["dose"]);
            Assert.Equal(0.5, (double)sixX["limits"]["baseline"]["dose"]);
            Assert.Equal("1", (string)sixX["limits"]["baseline"]["baselineMode"]);
            // Warning is present but holds JSON null, so ToObject returns null instead of the key
            // being absent.
            Assert.Null(sixX["limits"]["warning"].ToObject<object>());
        }

        [Fact]
        public void DownloadsAnswerErrorsForAnUnsupportedVersionAndADayWithoutMeasurements()
        {
            // The same file answers the photon download in the test above, so this error comes
            // from the proton command. StartsWith is used because the text goes on after the first
            // sentence.
            var unsupported = Download("DownloadProtonDQA3", "dqa3v13.fdb", ServiceFixture.Day, "proton");
            Assert.StartsWith("This database version is unfortunately not supported.", unsupported.Error);
            // A day without measurements gets its own error text, distinct from the
            // unsupported-version one.
            var empty = Download("DownloadDailyQA3", "dqa3.fdb", "1796212800000", "photon");
            Assert.Equal("No matching measurements found", empty.Error);
        }

        [Fact]
        public void DownloadProtonDQA3SendsTheProtonCounts()
        {
            // Single also proves that T5 is the only proton template answered.
            var proton = Download("DownloadProtonDQA3", "dqa3.fdb", ServiceFixture.Day, "proton").Results["templateObjects"].Single();
            Assert.Equal("T5", (string)proton["beam_id"]);
            // Proton counts sit under "proton", keyed by position, such as cax and b3.
            Assert.Equal(7000.0, (double)proton["proton"]["cax"]);
            Assert.Equal(7015.0, (double)proton["proton"]["b3"]);
        }
    }
}
