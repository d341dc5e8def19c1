/*
 * Checks the PTW Quickcheck commands against the XML files in tests/data/ptw through the shared
 * running service. Each test builds a request, sends it through the fixture's hub and inspects the
 * parsed answer. GetTrends gives both trend cases the same folder and file pattern.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaLix.Tests
{
    [Collection("service")]
    public class PTWQuickcheckTests
    {
        /// <summary>
        /// Sent as "server" beside the "*.xml" pattern, so the service is expected to read every
        /// XML file of this folder and merge what it finds.
        /// </summary>
        private static readonly string Folder = Path.Combine(ServiceFixture.Root, "tests", "data", "ptw");
        private readonly ServiceFixture service;

        public PTWQuickcheckTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void GetAllTreatmentUnitsPTWQuickcheckMergesTheUnitsAndSettingsOfAllFiles()
        {
            // The "variable" field is expected back unchanged in the answer's data, which the
            // first assertion checks.
            var answer = service.Send("GetAllTreatmentUnitsPTWQuickcheck", new JObject { ["databasePath"] = "*.xml", ["server"] = Folder, ["variable"] = "units-1" },
                "EhGetAllTreatmentUnitsPTWQuickcheck");
            Assert.Equal("units-1", (string)answer.Data["variable"]);
            Assert.Equal(new[] { "Linac A", "Linac B", "Linac C" }, answer.Results["units"].Select(u => (string)u).OrderBy(u => u));
            // Each room becomes a sorted list of "worklist modality energy fieldsize" strings, so
            // the order of files and energies does not matter. ToDictionary throws on a repeated
            // RoomName, so each merged room must appear only once.
            var rooms = answer.Results["rooms"].ToDictionary(r => (string)r["RoomName"], r => r["Energies"].Select(e => e["WorklistName"] + " " + e["Modality"] + " " + e["Energy"] + " " + e["Fieldsize"]).OrderBy(e => e).ToArray());
            Assert.Equal(new[] { "Linac A", "Linac B", "Linac C" }, rooms.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "Daily Electrons 9 10x10", "Daily Photons 6 10x10", "Weekly Photons 15 20x20" }, rooms["Linac A"]);
            Assert.Equal(new[] { "Daily Photons 10 10x10" }, rooms["Linac B"]);
        }

        private Answer GetTrends(string unit, string date)
        {
            return service.Send("DownloadPTWQuickcheck", new JObject { ["databasePath"] = "*.xml", ["server"] = Folder, ["roomLabel"] = unit, ["date"] = date },
                "EhDownloadPTWQuickcheck");
        }

        [Fact]
        public void DownloadPTWQuickcheckSendsTheUnitsTrendRecordsOfThatDay()
        {
            var records = GetTrends("Linac A", ServiceFixture.Day).Results;
            Assert.Equal(new[] { "2026-12-09 08:00:00", "2026-12-09 08:30:00" }, records.Select(r => (string)r["TrendData"]["@date"]));
            Assert.Equal("100.1", (string)records[0]["TrendData"]["MeasData"]["AnalyzeValues"]["CAX"]);
            // With no records the answer's results is an empty string, so the raw value is read
            // instead of parsing it through Results.
            Assert.Equal("", (string)GetTrends("Linac B", "1796212800000").Data["results"]);
        }
    }
}
