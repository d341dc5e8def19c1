/*
 * Checks the service's hub messages and its result-file import. The first test reads the lines the
 * service wrote when it started, so it relies on the fixture having started the service before any
 * test runs. The other tests send a command and wait for its answer. The import tests build result
 * folders named with a serial and a timestamp under the work folder, then check which folders the
 * service selects, how it names the files and how it encodes them.
 */
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaLix.Tests
{
    [Collection("service")]
    public class HubTests
    {
        private readonly ServiceFixture service;

        public HubTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void StartConnectsAnnouncesItsGuidAndAnswersHiWithItsVersion()
        {
            // The greeting line is hi followed by the fixture's GUID as a JSON string.
            Assert.Contains("hi \"" + ServiceFixture.Guid + "\"", service.Lines);
            // Lines that are not answers parse to null and are skipped; the first ehVersion answer
            // is used.
            var version = service.Lines.Select(Answer.Parse).First(a => a != null && a.Name == "ehVersion");
            Assert.Equal(ServiceFixture.Guid, (string)version.Data["guid"]);
            // The version must have four dot-separated numeric parts.
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", (string)version.Data["version"]);
        }

        [Fact]
        public void AliveIsAnsweredWithHubAlive()
        {
            var answer = service.Send("alive", new JObject(), "HubAlive");
            Assert.Equal("HubAlive", answer.Name);
        }

        private JArray DownloadMPC(string folder, string recursiveSearch)
        {
            // Here "databasePath" names the file to read inside each result folder, "server" is
            // the folder to search, and "room" matches the SN number in the folder names.
            var answer = service.Send("DownloadMPCImport", new JObject
            {
                ["databasePath"] = "Results.csv", ["server"] = folder, ["date"] = ServiceFixture.Day,
                ["room"] = "4321", ["recursiveSearch"] = recursiveSearch
            }, "EhDownloadMPCImport");
            Assert.Equal("EhDownloadMPCImport", answer.Name);
            return (JArray)answer.Results;
        }

        [Fact]
        public void DownloadMPCImportSendsTheResultFilesOfThatDayAndMachine()
        {
            string mpc = Path.Combine(service.Work, "mpc");
            // Two folders match the requested day and machine 4321; the other two differ in the
            // day or in the serial.
            foreach (string name in new[] { "NDS-WKS-SN4321-2026-12-09-07-10-11", "NDS-WKS-SN4321-2026-12-09-15-20-21",
                                            "NDS-WKS-SN4321-2026-12-08-07-10-11", "NDS-WKS-SN9999-2026-12-09-07-10-11" })
            {
                Directory.CreateDirectory(Path.Combine(mpc, "top", name));
                File.WriteAllText(Path.Combine(mpc, "top", name, "Results.csv"), "result of " + name);
            }

            var files = DownloadMPC(Path.Combine(mpc, "top"), "0");
            // Each file is named after its folder plus ".csv". The names are sorted because the
            // order of the answer is not asserted.
            Assert.Equal(new[] { "NDS-WKS-SN4321-2026-12-09-07-10-11.csv", "NDS-WKS-SN4321-2026-12-09-15-20-21.csv" },
                files.Select(f => (string)f["filename"]).OrderBy(n => n));
            var first = files.First(f => (string)f["filename"] == "NDS-WKS-SN4321-2026-12-09-07-10-11.csv");
            // filedata holds the file's bytes in base64.
            Assert.Equal("result of NDS-WKS-SN4321-2026-12-09-07-10-11", Encoding.UTF8.GetString(System.Convert.FromBase64String((string)first["filedata"])));

            // The folders one level down: found only by a recursive search
            Assert.Empty(DownloadMPC(mpc, "0"));
            // With recursion on, the two matching folders under "top" are found from the parent
            // folder.
            Assert.Equal(2, DownloadMPC(mpc, "1").Count);
        }

        [Fact]
        public void DownloadMPCImportFromAFolderThatDoesNotExistAnswersAnError()
        {
            var answer = service.Send("DownloadMPCImport", new JObject
            {
                ["databasePath"] = "Results.csv", ["server"] = Path.Combine(service.Work, "no-such-folder"),
                ["date"] = ServiceFixture.Day, ["room"] = "4321", ["recursiveSearch"] = "0"
            }, "EhDownloadMPCImport");
            Assert.Equal("appError", answer.Name);
            Assert.StartsWith("Error while looking up MPC Import files.", answer.Error);
        }
    }
}
