/*
 * Runs the PIPSpro and Daily QA 3 commands against the SQL Server stub, whose catalogs folder
 * holds the SQLite files made by the fixture. Server builds the shared connection fields, DailyQA3
 * adds the Daily QA 3 serial, catalog and version, and Download adds a date, radiation type and
 * baseline mode, so each test varies only what it checks. Failing cases point at port 1 or at a
 * catalog with no file, and allow 90 seconds for the error answer.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaLix.Tests
{
    // PIPSpro and Daily QA 3 version 3.1.1, on the SQL Server stand-in
    [Collection("service")]
    public class SqlServerTests
    {
        private readonly ServiceFixture service;

        public SqlServerTests(ServiceFixture service)
        {
            this.service = service;
        }

        private JObject Server(int port)
        {
            // The server is written as "host,port"; serverType is left empty, and the password and
            // user are the same for every test.
            return new JObject { ["databasePassword"] = "pw", ["externalUser"] = "qa", ["server"] = "127.0.0.1," + port, ["serverType"] = "" };
        }

        [Fact]
        public void CheckPIPSProConnectionConnectsToTheServer()
        {
            Assert.Equal("EhCheckPIPSProConnection", service.Send("CheckPIPSProConnection", Server(service.SqlPort), "EhCheckPIPSProConnection").Name);
            // Nothing is expected to listen on port 1, so connecting fails. The longer timeout
            // gives the connection attempt time to give up before the error answer arrives.
            Assert.StartsWith("Unable to retrieve list of machines from PIPSpro database (", service.Send("GetMachineList", Server(1), "EhGetMachineList", 90).Error);
            var refused = service.Send("CheckPIPSProConnection", Server(1), "EhCheckPIPSProConnection", 90);
            Assert.StartsWith("Unable to connect to PIPSpro database (", refused.Error);
            // Both errors stay in the log (beside the program's folder, under mono-service)
            string log = File.ReadAllText(service.App + "log.txt");
            Assert.Contains("Unable to retrieve list of machines from PIPSpro database (", log);
            Assert.Contains("Unable to connect to PIPSpro database (", log);
        }

        [Fact]
        public void GetMachineListListsTheActiveLinacsOfActiveDepartments()
        {
            var machines = service.Send("GetMachineList", Server(service.SqlPort), "EhGetMachineList").Results["machines"];
            // Each machine is compared as "ID name department", in the order the answer lists
            // them.
            Assert.Equal(new[] { "11 Linac 1 Radiotherapy", "12 Linac 2 Radiotherapy" }, machines.Select(m => m["ID"] + " " + m["name"] + " " + m["department"]));
        }

        [Fact]
        public void DownloadPIPSProSendsTheDaysResultsOfTheLinac()
        {
            var query = Server(service.SqlPort);
            query["room"] = "11";
            query["date"] = ServiceFixture.Day;
            var results = service.Send("DownloadPIPSPro", query, "EhDownloadPIPSPro").Results;
            var coincidence = results["stereotacticResult"]["coincidence"].Single();
            Assert.Equal(501, (long)coincidence["resultID"]);
            // Compared to six decimal places, since magnitude is a floating-point value.
            Assert.Equal(1.3, (double)coincidence["magnitude"], 6);
            // Each image coordinate is compared as "index: gantry couch dU dV" in answer order.
            Assert.Equal(new[] { "1: 0 0 0.12 -0.08", "2: 90 0 0.05 0.11" }, results["stereotacticResult"]["coincidenceImageCoords"]
                .Select(c => c["imgIndex"] + ": " + c["gantryAngle"] + " " + c["couchAngle"] + " " + c["dU"] + " " + c["dV"]));
            var field = results["radLightResult"].Single();
            Assert.Equal("rlf_0900.dcm", (string)field["imageName"]);
            Assert.True((bool)field["isAdvancedResult"]);
            Assert.Equal(0.32, (double)field["lightFieldCenterDisplacementY"]);
            Assert.Equal(new[] { "star_gantry.dcm standard gantry 0.9", "star_couch.dcm hybrid couch 0.7" },
                results["starshotResult"].Select(s => s["imageName"] + " " + s["type"] + " " + s["angleType"] + " " + s["minDiameter"]));
        }

        /// <summary>
        /// The default catalog name matches catalogs/DQA3.db made by the fixture. Any other name
        /// has no file behind it, which the failing connection check relies on.
        /// </summary>
        private JObject DailyQA3(string catalog = "DQA3")
        {
            var query = Server(service.SqlPort);
            query["serial"] = "DQA3-2";
            query["databasePath"] = "";
            query["databaseName"] = catalog;
            query["version"] = "3.1.1";
            return query;
        }

        [Fact]
        public void CheckDailyQA3ConnectionOfVersion311ConnectsToItsCatalog()
        {
            Assert.Equal("EhCheckDailyQA3Connection", service.Send("CheckDailyQA3Connection", DailyQA3(), "EhCheckDailyQA3Connection").Name);
            Assert.StartsWith("Unable to connect to SQL Server (", service.Send("CheckDailyQA3Connection", DailyQA3("NoSuchCatalog"), "EhCheckDailyQA3Connection", 90).Error);
        }

        [Fact]
        public void GetAvailableTemplatesOfVersion311ListsTheActiveTemplates()
        {
            var query = DailyQA3();
            query["variable"] = "templates-2";
            var answer = service.Send("GetAvailableTemplates", query, "EhGetAvailableTemplates");
            Assert.Equal("templates-2", (string)answer.Data["variable"]);
            Assert.Equal(new[] { "T1 TrueBeam - Room 1 - 6X", "T2 TrueBeam - Room 1 - 10FFF", "T3 TrueBeam - Room 1 - 9E", "T5 ProBeam - Room 2 - P150" },
                answer.Results["templates"].Select(t => t["templateKey"] + " " + t["label"]));
        }

        private Answer Download(string command, string date, string radiationType)
        {
            var query = DailyQA3();
            query["date"] = date;
            query["radiationType"] = radiationType;
            // Every request asks for mode "2". The test below expects each template's own baseline
            // mode, 1 or 0, in the answer instead.
            query["baselineMode"] = "2";
            return service.Send(command, query, "Eh" + command);
        }

        [Fact]
        public void DownloadDailyQA3OfVersion311TakesTheBaselineModeOfEachTemplate()
        {
            var templates = Download("DownloadDailyQA3", ServiceFixture.Day, "photon").Results["templateObjects"];
            // Only the photon templates of that day come back, T1 then T2, each with its
            // measurement time.
            Assert.Equal(new[] { "T1 12/09/2026 10:00:00", "T2 12/09/2026 08:10:00" }, templates.Select(t => t["beam_id"] + " " + t["date"]));
            Assert.Equal("1", (string)templates[0]["limits"]["baseline"]["baselineMode"]);
            Assert.Equal(108.0, (double)templates[0]["limits"]["baseline"]["dose"]);
            Assert.Equal("0", (string)templates[1]["limits"]["baseline"]["baselineMode"]);
            Assert.Equal(0.4, (double)templates[1]["limits"]["baseline"]["dose"]);
            // A day without measurements gives an error answer instead of an empty list.
            Assert.Equal("No matching measurements found", Download("DownloadDailyQA3", "1796212800000", "photon").Error);
            Assert.Equal("T3", (string)Download("DownloadDailyQA3", "1796731200000", "electron").Results["templateObjects"].Single()["beam_id"]); // at midnight
        }

        [Fact]
        public void DownloadProtonDQA3OfVersion311SendsTheProtonCounts()
        {
            var proton = Download("DownloadProtonDQA3", ServiceFixture.Day, "proton").Results["templateObjects"].Single();
            // The proton counts come back as numbers under "proton", for example cax 7000 and b3
            // 7015.
            Assert.Equal(7000.0, (double)proton["proton"]["cax"]);
            Assert.Equal(7015.0, (double)proton["proton"]["b3"]);
        }
    }
}
