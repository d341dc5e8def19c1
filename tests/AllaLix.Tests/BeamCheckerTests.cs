/*
 * Drives the service's beam-checker commands against database files in the fixture's work folder
 * and checks the JSON each one answers. Database builds the connection fields the commands share.
 * The helpers add a serial, date or file and call service.Send with the command name and the
 * answer name to wait for. The tests share seeded data: serial QABC-7001 with rooms 10 and 20,
 * plus a second database file whose dynamic action levels repeat. A missing file and an empty day
 * check the error texts the service answers.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaLix.Tests
{
    /// <summary>
    /// Joining the "service" collection keeps these tests from running in parallel with other
    /// classes in it, and xUnit passes the collection's shared ServiceFixture to the constructor.
    /// </summary>
    [Collection("service")]
    public class BeamCheckerTests
    {
        private readonly ServiceFixture service;

        public BeamCheckerTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Returns a fresh JObject on each call because callers add their own fields to it. The
        /// file name is joined to service.Work, so a name with no seeded file, such as
        /// "missing.db", is expected to give the connection error.
        /// </summary>
        private JObject Database(string file = "beamchecker.db")
        {
            return new JObject { ["databasePath"] = Path.Combine(service.Work, file), ["databasePassword"] = "secret" };
        }

        private string CheckConnection(string serial, JObject database)
        {
            // The serial is written into the caller's object, so each call below passes a new
            // Database() rather than sharing one.
            database["serial"] = serial;
            // Data["results"] is a plain string: "Yes" when the serial is found, otherwise the
            // error text the test compares.
            return (string)service.Send("CheckBeamcheckerConnection", database, "EhCheckBeamcheckerConnection").Data["results"];
        }

        [Fact]
        public void CheckBeamcheckerConnectionLooksForTheSerialInTheDatabase()
        {
            Assert.Equal("Yes", CheckConnection("QABC-7001", Database()));
            // A serial that is absent from a reachable database still gets the normal answer name,
            // with a not-found text in place of "Yes".
            Assert.Equal("Given serial number was not found in database", CheckConnection("QABC-0000", Database()));
            Assert.Equal("Unable to connect to database", CheckConnection("QABC-7001", Database("missing.db")));
        }

        [Fact]
        public void ListRoomsAndEnergiesListsEachRoomWithItsEnergies()
        {
            var query = Database();
            // This command reads "Serial" with a capital S, unlike "serial" in the connection
            // check and "serialNumber" in the downloads.
            query["Serial"] = "QABC-7001";
            // The variable value comes back unchanged in Data["variable"], as asserted below.
            query["variable"] = "rooms-1";
            var answer = service.Send("ListRoomsAndEnergies", query, "EhListRoomsAndEnergies");
            Assert.Equal("rooms-1", (string)answer.Data["variable"]);
            var rooms = answer.Results["rooms"];
            Assert.Equal(new[] { "Linac A", "Linac B" }, rooms.Select(r => (string)r["roomName"]));
            // Energies keep the order the service lists them in and are not sorted by type or
            // value: 6, 9 and then 600 for the first room.
            Assert.Equal(new[] { "photon 6", "electron 9", "photon 600" }, rooms[0]["energies"].Select(e => e["type"] + " " + e["energy"]));
            Assert.Equal(new[] { "photon 10", "photon 1000" }, rooms[1]["energies"].Select(e => e["type"] + " " + e["energy"]));
        }

        [Fact]
        public void GetDynamicQABCDeliveryListsDynamicEnergiesWithTheirNewestBaseline()
        {
            var query = Database();
            query["Serial"] = "QABC-7001";
            query["variable"] = "dynamic-1";
            var rooms = service.Send("GetDynamicQABCDelivery", query, "EhGetDynamicQABCDelivery").Results["rooms"];
            // Only dynamic energies appear, one per room here, each with the description of its
            // newest baseline. Joining roomId, energy and description into one string checks that
            // the three belong together.
            Assert.Equal(new[] { "10: 600 VMAT new", "20: 1000 Dyn B" },
                rooms.SelectMany(r => r["energies"].Select(e => r["roomId"] + ": " + e["energy"] + " " + e["description"])));
        }

        /// <summary>
        /// When ignoreOmit is null the field is left out of the query entirely, which is how the
        /// no-data test calls it.
        /// </summary>
        private Answer Download(string date, bool? ignoreOmit)
        {
            var query = Database();
            query["serialNumber"] = "QABC-7001";
            query["date"] = date;
            if (ignoreOmit != null) query["ignoreOmit"] = ignoreOmit;
            return service.Send("DownloadBeamChecker", query, "EhDownloadBeamChecker");
        }

        [Fact]
        public void DownloadBeamCheckerGroupsTheDaysMeasurementsByRoom()
        {
            var machines = Download(ServiceFixture.Day, true).Results["machines"];
            // Room ids come back as the strings "10" and "20".
            Assert.Equal(new[] { "10", "20" }, machines.Select(m => (string)m["roomId"]));
            var roomA = machines[0]["measurements"];
            // With ignoreOmit true, room A's electron measurement is not among these four. It
            // appears only when ignoreOmit is false, as the next test checks.
            Assert.Equal(new[] { "2026-12-09T07:00:00Z", "2026-12-09T08:00:00Z", "2026-12-09T09:00:00Z", "2026-12-09T11:00:00Z" }, roomA.Select(m => (string)m["dateTime"]));
            var measurement = roomA[1];
            // Each reading is an object with a "value" field rather than a bare number, and the
            // baseline nests its field size and action level the same way.
            Assert.Equal(22.1, (double)measurement["temperature"]["value"]);
            Assert.Equal(761.2, (double)measurement["pressure"]["value"]);
            Assert.Equal(100.12, (double)measurement["constancy"]["value"]);
            Assert.Equal("Photon", (string)measurement["beam"]["beamType"]);
            Assert.Equal(10.0, (double)measurement["baseline"]["fieldSizeY"]["value"]);
            Assert.Equal(3, (int)measurement["baseline"]["actionLevel"]["value"]);
        }

        [Fact]
        public void DownloadBeamCheckerKeepsOmittedMeasurementsOnlyWhenAsked()
        {
            var machines = Download(ServiceFixture.Day, false).Results["machines"];
            Assert.Equal(2, machines.Count());
            // Single also proves that room A holds exactly one electron measurement in this mode.
            var electron = machines[0]["measurements"].Single(m => (string)m["beam"]["beamType"] == "Electron");
            Assert.Equal("2026-12-09T08:30:00Z", (string)electron["dateTime"]);
        }

        [Fact]
        public void DownloadBeamCheckerOfADayWithoutDataAnswersAnError()
        {
            var answer = Download("1796212800000", null); // 2026-12-02
            // An empty day answers appError instead of the Eh answer, and Send still returns it,
            // with the text in Error.
            Assert.Equal("appError", answer.Name);
            Assert.Equal("No data found for given device in selected period", answer.Error);
        }

        private JToken DownloadDynamic(string file)
        {
            // The file parameter lets the same query run against the regular database and the
            // version-23 one.
            var query = Database(file);
            query["serialNumber"] = "QABC-7001";
            query["date"] = ServiceFixture.Day;
            return service.Send("DownloadDynamicQABC", query, "EhDownloadDynamicQABC").Results["machines"];
        }

        [Fact]
        public void DownloadDynamicQABCSendsDetectorValuesAndTenActionLevels()
        {
            var machines = DownloadDynamic("beamchecker.db");
            Assert.Equal(new[] { "10", "20" }, machines.Select(m => (string)m["roomId"])); // room A measured again after room B
            // The first measurement of room 10 carries detector readings and its baseline,
            // including ten action levels.
            var measurement = machines[0]["measurements"].First();
            Assert.Equal(101.5, (double)measurement["centerDetector"]["value"]);
            Assert.Equal(93.2, (double)measurement["bottomDetector"]["value"]);
            Assert.Equal("VMAT new", (string)measurement["baseline"]["description"]);
            var levels = measurement["baseline"]["actionLevels"];
            // The ten levels are keyed "one" to "ten". From the regular file they are 3 and 2,
            // then 13 to 20.
            Assert.Equal(new[] { 3, 2, 13, 14, 15, 16, 17, 18, 19, 20 },
                new[] { "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" }.Select(n => (int)levels[n]));
        }

        [Fact]
        public void DownloadDynamicQABCFromVersion23RepeatsTheFirstTwoActionLevels()
        {
            // From this file the same pair, 3 and 2, fills all ten keys.
            var levels = DownloadDynamic("beamchecker23.db")[0]["measurements"].First()["baseline"]["actionLevels"];
            Assert.Equal(new[] { 3, 2, 3, 2, 3, 2, 3, 2, 3, 2 },
                new[] { "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" }.Select(n => (int)levels[n]));
        }
    }
}
