/*
 * Exercises the ImageFileUpload command. Tests write files into folders under the work folder and
 * describe with filters which files to take and what to do with them afterwards. The service
 * answers with several messages on one socket and posts each file to an HTTP endpoint on the
 * fixture's hub port. Posts reads those uploads back from the lines the fixture logs and groups
 * them by the series GUID in each body. Files matched by one filter share a series, a copy with
 * the same instance UID is not counted again, and API calls answer with a file list and per-series
 * counts instead of tag messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaLix.Tests
{
    [Collection("service")]
    public class ImageFileUploadTests
    {
        private readonly ServiceFixture service;

        public ImageFileUploadTests(ServiceFixture service)
        {
            this.service = service;
        }

        // A small DICOM Part 10 file, explicit VR little endian, with a sequence of undefined length
        private static void WriteDicom(string path, string sopInstanceUid, string modality)
        {
            var file = new MemoryStream();
            // A 128-byte zero preamble followed by "DICM" makes up the Part 10 file header.
            file.Write(new byte[128], 0, 128);
            file.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
            // element writes one explicit-VR element with a two-byte length, which is enough for
            // these short values.
            Action<ushort, ushort, string, string> element = (group, number, vr, value) =>
            {
                // Odd-length values are padded to an even length, with a NUL for UI values and a
                // space for the others. For example, "1.2.826.1.1" has 11 characters, gets one NUL
                // and is written as 12 bytes.
                if (value.Length % 2 == 1) value += vr == "UI" ? "\0" : " ";
                file.Write(BitConverter.GetBytes(group), 0, 2);
                file.Write(BitConverter.GetBytes(number), 0, 2);
                file.Write(Encoding.ASCII.GetBytes(vr), 0, 2);
                // The length is taken after padding, so it always matches the bytes written next.
                file.Write(BitConverter.GetBytes((ushort)value.Length), 0, 2);
                file.Write(Encoding.ASCII.GetBytes(value), 0, value.Length);
            };
            element(0x0002, 0x0010, "UI", "1.2.840.10008.1.2.1");
            element(0x0008, 0x0018, "UI", sopInstanceUid);
            element(0x0008, 0x0020, "DA", "20261209");
            element(0x0008, 0x0030, "TM", "081530");
            element(0x0008, 0x0060, "CS", modality);
            // These bytes are written directly rather than through element. The patient name
            // written after them is asserted in the first test, so reading the tags must step past
            // this sequence to reach it.
            file.Write(new byte[] { 0x08, 0x00, 0x40, 0x11, (byte)'S', (byte)'Q', 0, 0, 0xFF, 0xFF, 0xFF, 0xFF }, 0, 12);
            file.Write(new byte[] { 0xFE, 0xFF, 0x00, 0xE0, 0xFF, 0xFF, 0xFF, 0xFF }, 0, 8);
            element(0x0008, 0x1155, "UI", "1.2.3.4.99");
            file.Write(new byte[] { 0xFE, 0xFF, 0x0D, 0xE0, 0, 0, 0, 0, 0xFE, 0xFF, 0xDD, 0xE0, 0, 0, 0, 0 }, 0, 16);
            element(0x0010, 0x0010, "PN", "Phantom^QA");
            File.WriteAllBytes(path, file.ToArray());
        }

        private string Folder(string name)
        {
            // Each test uses its own folder under "upload", so one test's filters never see
            // another test's files.
            string folder = Path.Combine(service.Work, "upload", name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// equipmentId is 40 plus the filter id, so filters 1 and 2 come back as 41 and 42. The
        /// defaults give disposition 0, an empty archive, an active filter, no date matching and no
        /// tag settings.
        /// </summary>
        private static JObject Filter(int id, string fileType, string folder, string wildcard, int disposition = 0, string archive = "", bool active = true)
        {
            return new JObject
            {
                ["id"] = id, ["fileType"] = fileType, ["folder"] = folder, ["recursive"] = false, ["archive"] = archive, ["wildcard"] = wildcard,
                ["matchDateFilter"] = false, ["daysBefore"] = 0, ["daysAfter"] = 0, ["dateMatchOption"] = 1, ["settings"] = new JArray(),
                ["disposition"] = disposition, ["equipmentId"] = 40 + id, ["active"] = active
            };
        }

        private JObject Upload(params JObject[] filters)
        {
            // The upload URL points at the fixture's HTTP endpoint on HubPort, and the lambda key
            // comes back as each post's authorization value.
            return new JObject
            {
                ["s3Bucket"] = "qa-bucket", ["lambdaKey"] = "key-123", ["uploadUrl"] = "http://127.0.0.1:" + service.HubPort + "/upload",
                ["dateAsString"] = "12/09/2026", ["filters"] = new JArray(filters), ["uploadButtonId"] = "button-1"
            };
        }

        // What each POST to the upload endpoint carried, for the files of one series
        private List<JObject> Posts(string seriesGuid)
        {
            // "POST /upload " is 13 characters, so Substring(13) leaves the JSON record of one
            // post. Its body is a JSON string that is parsed a second time to read the series
            // GUID.
            return service.Lines.Where(l => l.StartsWith("POST /upload ")).Select(l => (JObject)Answer.ParseJson(l.Substring(13)))
                .Where(p => (string)Answer.ParseJson((string)p["body"])["seriesGuid"] == seriesGuid).ToList();
        }

        private static JObject Body(JObject post)
        {
            return (JObject)Answer.ParseJson((string)post["body"]);
        }

        [Fact]
        public void ImageFileUploadPostsEachMatchingFileAndSendsItsTags()
        {
            string dicom = Folder("dicom"), pdf = Folder("pdf"), inactive = Folder("inactive");
            WriteDicom(Path.Combine(dicom, "a.dcm"), "1.2.826.1.1", "RTIMAGE");
            WriteDicom(Path.Combine(dicom, "b.dcm"), "1.2.826.1.2", "RTIMAGE");
            // It has the same SOP instance UID as a.dcm, so it does not count as a further unique
            // file.
            WriteDicom(Path.Combine(dicom, "copy-of-a.dcm"), "1.2.826.1.1", "RTIMAGE");
            // Its modality is CT, so it fails the RTIMAGE setting on the DICOM filter.
            WriteDicom(Path.Combine(dicom, "ct.dcm"), "1.2.826.1.3", "CT");
            // It has a .dcm name but not the file format, and it is not among the matched files.
            File.WriteAllText(Path.Combine(dicom, "not-dicom.dcm"), "plain text");
            File.WriteAllText(Path.Combine(pdf, "report.pdf"), "%PDF-1.4 test");
            // It sits in the inactive filter's folder; the last assert checks that it was left in
            // place.
            File.WriteAllText(Path.Combine(inactive, "other.pdf"), "%PDF-1.4 other");
            var dicomFilter = Filter(1, "dicom", dicom, "*");
            // A setting names a tag by group and element in hex, along with the value a file must
            // have to match.
            dicomFilter["settings"] = new JArray(new JObject { ["group"] = "0008", ["element"] = "0060", ["value"] = "RTIMAGE" });

            var command = Upload(dicomFilter, Filter(2, "pdf", pdf, "*.pdf"), Filter(3, "pdf", inactive, "*.pdf", active: false));
            var message = service.Send("ImageFileUpload", command, "EhImageFileUploadMessage");
            // The three files are a.dcm, b.dcm and report.pdf.
            Assert.Equal("3 unique files matched for upload", (string)message.Data["message"]);
            Assert.Equal("button-1", (string)message.Data["uploadButtonId"]);

            string socket = (string)message.Data["socket"];
            // One tag message is expected for each unique file.
            var tags = service.Answers(socket, "EhImageFileUploadSendTags", 3);
            var start = service.Answers(socket, "EhImageFileUploadStartProcessing", 1)[0];
            // There is one series per filter with files: the DICOM files first, then the PDF.
            var series = start.Data["seriesGuids"].Select(g => (string)g).ToList();
            Assert.Equal(2, series.Count);
            // Only 41 and 42 appear, because the inactive filter 3 contributes nothing.
            Assert.Equal(new[] { 41, 42 }, start.Data["equipmentIds"].Select(i => (int)i));

            // The DICOM files share one series, the PDF has its own
            Assert.Equal(new[] { "a.dcm", "b.dcm" }, tags.Where(t => (string)t.Data["seriesGuid"] == series[0]).Select(t => (string)t.Data["fileName"]).OrderBy(n => n));
            Assert.Equal("report.pdf", (string)tags.Single(t => (string)t.Data["seriesGuid"] == series[1]).Data["fileName"]);
            // The tags field is a JSON string, and its keys are "x" followed by the group and
            // element in hex.
            var aTags = Answer.ParseJson((string)tags.Single(t => (string)t.Data["fileName"] == "a.dcm").Data["tags"]);
            Assert.Equal("20261209", (string)aTags["x00080020"]["value"]);
            Assert.Equal("081530", (string)aTags["x00080030"]["value"]);
            Assert.Equal("1.2.826.1.1", (string)aTags["x00080018"]["value"]);
            Assert.Equal("Phantom^QA", (string)aTags["x00100010"]["value"]);

            var posts = Posts(series[0]);
            Assert.Equal(2, posts.Count);
            Assert.All(posts, p => Assert.Equal("key-123", (string)p["authorization"]));
            // The body's filename is the series GUID, a slash and the file name.
            var body = Body(posts.First(p => ((string)Body(p)["filename"]).EndsWith("/a.dcm")));
            Assert.Equal(series[0] + "/a.dcm", (string)body["filename"]);
            Assert.Equal("qa-bucket", (string)body["bucket"]);
            // Outside an API call, a.dcm's post carries startProcessing "False". Compare the API
            // test, where the last file of a series carries "True".
            Assert.Equal("False", (string)body["startProcessing"]);
            // dicomslice holds the whole file in base64, byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(dicom, "a.dcm")), Convert.FromBase64String((string)body["dicomslice"]));
            Assert.Single(Posts(series[1]));
            Assert.True(File.Exists(Path.Combine(inactive, "other.pdf")));
        }

        [Fact]
        public void ImageFileUploadMovesOrDeletesTheSentFilesAsTheFilterSays()
        {
            string move = Folder("move"), archive = Folder("archive"), delete = Folder("delete");
            File.WriteAllText(Path.Combine(move, "moved.pdf"), "%PDF-1.4 moved");
            File.WriteAllText(Path.Combine(delete, "deleted.pdf"), "%PDF-1.4 deleted");
            // Filter 1 has disposition 1 with an archive folder, and the file is moved; filter 2
            // has disposition 2, and the file is deleted.
            var message = service.Send("ImageFileUpload", Upload(Filter(1, "pdf", move, "*.pdf", 1, archive), Filter(2, "pdf", delete, "*.pdf", 2)), "EhImageFileUploadMessage");
            var start = service.Answers((string)message.Data["socket"], "EhImageFileUploadStartProcessing", 1)[0];
            string movedSeries = (string)start.Data["seriesGuids"][0];
            Assert.False(File.Exists(Path.Combine(move, "moved.pdf")));
            // The moved file is renamed with its series GUID and an underscore in front of its own
            // name.
            Assert.True(File.Exists(Path.Combine(archive, movedSeries + "_moved.pdf")));
            Assert.False(File.Exists(Path.Combine(delete, "deleted.pdf")));
        }

        [Fact]
        public void ImageFileUploadCalledFromTheAPISendsTheFileListAndStartsEachSeriesOnItsLastFile()
        {
            string dicom = Folder("api"), pdf = Folder("api-pdf");
            WriteDicom(Path.Combine(dicom, "1.dcm"), "1.2.826.2.1", "RTIMAGE");
            WriteDicom(Path.Combine(dicom, "2.dcm"), "1.2.826.2.2", "RTIMAGE");
            File.WriteAllText(Path.Combine(pdf, "api.pdf"), "%PDF-1.4 api");
            var command = Upload(Filter(1, "dicom", dicom, "*.dcm"), Filter(2, "pdf", pdf, "*.pdf"));
            // With no button id and calledFromAPI set, the first answer is the serialized file
            // list instead of a message.
            command.Remove("uploadButtonId");
            command["calledFromAPI"] = true;
            command["reportId"] = 77;
            command["scheduleId"] = "sch-5";
            command["equipmentId"] = 12;
            var answer = service.Send("ImageFileUpload", command, "EhImageFileUploadSendSerializedFiles");
            var files = answer.Results;
            Assert.Equal(new[] { "1.dcm", "2.dcm", "api.pdf" }, files.Select(f => (string)f["filename"]).OrderBy(n => n));
            // The list carries file names but no file data.
            Assert.All(files, f => Assert.Null((string)f["filedata"]));

            string socket = (string)answer.Data["socket"];
            var start = service.Answers(socket, "EhImageFileUploadStartProcessing", 1)[0];
            // ToString with Formatting.None shows the JSON form: reportId and equipmentId come
            // back as numbers and scheduleId as a string, just as they were sent.
            Assert.Equal("77", start.Data["reportId"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("\"sch-5\"", start.Data["scheduleId"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("12", start.Data["equipmentId"].ToString(Newtonsoft.Json.Formatting.None));

            // One count per series: the two DICOM files, then the PDF
            var series = start.Data["seriesGuids"].Select(g => (string)g).ToList();
            // seriesSize is the sum of the byte sizes of the series' files. For the DICOM series,
            // that is the two FileInfo lengths added together.
            var counts = answer.Data["seriesFileCount"].Select(c => new { guid = (string)c["seriesGuid"], count = (int)c["fileCount"], size = (decimal)c["seriesSize"] });
            Assert.Equal(new[] {
                new { guid = series[0], count = 2, size = (decimal)(new FileInfo(Path.Combine(dicom, "1.dcm")).Length + new FileInfo(Path.Combine(dicom, "2.dcm")).Length) },
                new { guid = series[1], count = 1, size = (decimal)new FileInfo(Path.Combine(pdf, "api.pdf")).Length } }, counts);
            var posts = Posts(series[0]).Select(Body).ToList();
            // Within a series, only the last post has startProcessing "True".
            Assert.Equal(new[] { "False", "True" }, posts.Select(p => (string)p["startProcessing"]));
            // An API call sends no tag messages on its socket.
            Assert.DoesNotContain(service.Lines, l => l.StartsWith("EhImageFileUploadSendTags") && l.Contains(socket));
        }

        [Fact]
        public void ImageFileUploadFromAFolderThatDoesNotExistAnswersAnError()
        {
            var answer = service.Send("ImageFileUpload", Upload(Filter(1, "pdf", Path.Combine(service.Work, "no-such-folder"), "*.pdf")), "EhImageFileUploadMessage");
            // The error text starts with a fixed prefix, and the rest is not asserted.
            Assert.StartsWith("Unable to get files from filter. ", answer.Error);
        }
    }
}
