/*
 * Selects files on disk with JSON-described filters, turns each into a base64 payload with its
 * DICOM tags, posts each one over HTTP, and reports progress over a Socket.IO connection. getFiles
 * drives the whole run. It parses the filters and calls getFilesFromFilter, which for each active
 * filter lists files by folder, wildcard and date window, narrows them by DICOM tag settings,
 * duplicate UID and extension, and serializes them. All files from one DICOM filter share a series
 * GUID, while every other file gets a GUID of its own. Each file then goes to SendFileToS3, which
 * moves or deletes it according to the filter's disposition, and a final event lists the uploaded
 * series. The jsonAnswer dictionary holds the socket id and is reused and changed by every emit of
 * one handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using EvilDICOM.Core;
using EvilDICOM.Core.Enums;
using EvilDICOM.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SocketIOClient;
namespace AllaLix
{
    class FileUploadHandler
    {
        /// <summary>
        /// Every emit reuses this dictionary, so keys such as message, results, uploadButtonId or
        /// error stay set and travel with later emits from the same handler.
        /// </summary>
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIOClient.SocketIO WebSocket = null;
        public FileUploadHandler(SocketIOClient.SocketIO socket, string socketId)
        {
            this.WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }


        /// <summary>
        /// Joins the results of the active filters in list order and skips inactive ones. Duplicate
        /// UIDs are only removed within one filter, so a file matched by two filters appears twice,
        /// each time under a different series GUID.
        /// </summary>
        public List<SerializedFileWithTags> getFilesFromFilter(string jsonInput, string DateString)
        {
            FilterContainer json = convertJsonToFilterObject(jsonInput);
            List<SerializedFileWithTags> serializedFiles = new List<SerializedFileWithTags>();
            foreach (Filter filter in json.filters)
            {
                if (filter.active)
                {
                    List<String> filteredFiles = getFilteredFiles(filter, DateString, filter.matchDateFilter);
                    List<SerializedFileWithTags> serialized = SerializeFileList(filteredFiles, filter);
                    serialized.ForEach(item => serializedFiles.Add(item));
                }
            }
            return serializedFiles;
        }


        /// <summary>
        /// Parses DateString with en-US rules, so "03/04/2021" means 4 March. Value 1 for
        /// dateMatchOption tests the last write time, and any other value tests the creation time.
        /// When matchOnQADate is false every file is kept, but DateString is still parsed, so a bad
        /// date string throws either way.
        /// </summary>
        public static string[] getListOfFilesFromPath(string directory, 
            string wildcard, 
            bool recursiveSearch, 
            string DateString,
            bool matchOnQADate,
            int daysBefore,
            int daysAfter,
            int dateMatchOption)
        {
            DateTime RALNOVODate = DateTime.Parse(DateString, CultureInfo.CreateSpecificCulture("en-US"));
            DateTime RALNOVODatePlusDaysAfter = RALNOVODate.AddDays(daysAfter);
            DateTime RALNOVODateMinusDaysBefore = RALNOVODate.AddDays(-daysBefore);

            SearchOption option;

            if (recursiveSearch)
            {
                option = SearchOption.AllDirectories;
            }
            else
            {
                option = SearchOption.TopDirectoryOnly;
            }
            var matchingFiles = new List<string>();

            var dir = new DirectoryInfo(directory);

            foreach (var file in dir.GetFiles(wildcard, option))
            {
                DateTime testDate = new DateTime();
                if (dateMatchOption == 1)
                {
                    testDate = file.LastWriteTime;
                }
                else
                {
                    testDate = file.CreationTime;
                }

                // The upper bound compares only the file's date, but the lower bound compares its
                // full time. Worked example: a date of 10 March at midnight with daysBefore 2 and
                // daysAfter 1 admits a file written 11 March 15:00 (its date 11 March is not after
                // 11 March) and one written 8 March 09:00. If DateString carried 12:00, the lower
                // bound would move to 8 March 12:00 and exclude the 09:00 file.
                var MatchesDateFilter = testDate.Date <= RALNOVODatePlusDaysAfter && testDate >= RALNOVODateMinusDaysBefore;

                if (MatchesDateFilter || !matchOnQADate)
                    matchingFiles.Add(file.FullName);
            }

            return matchingFiles.ToArray();
        }

        /// <summary>
        /// Non-DICOM filters use only the extension check. For a DICOM filter, files ending in .dcm
        /// or with no extension are parsed, unreadable ones are skipped outright, and every setting
        /// must match.
        /// </summary>
        public static List<string> getFilteredFiles(Filter filter, string DateString, bool matchOnQADate)
        {
            var filteredFilesPath = new List<string>();
            var UIDs = new List<string>();

            string[] allFiles = getListOfFilesFromPath(filter.folder,
                    filter.wildcard,
                    filter.recursive,
                    DateString,
                    matchOnQADate,
                    filter.daysBefore,
                    filter.daysAfter,
                    filter.dateMatchOption
                );

            foreach (var file in allFiles)
            {
                bool fileMatchesFilter = true;
                // In a DICOM filter, a file with another extension such as .txt is not parsed
                // here, and the extension check below then rejects it.
                if (filter.fileType == "dicom" && (Path.GetExtension(file) == ".dcm" || Path.GetExtension(file) == ""))
                {
                    DICOMObject dcm;
                    try
                    {
                        dcm = DICOMObject.Read(file);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    foreach (var setting in filter.settings)
                    {
                        // Group and element are joined as plain strings, so group "0010" and
                        // element "0020" become "00100020" for FindFirst.
                        if (!IsWithinFilter(dcm, setting.group + setting.element, setting.value))
                        {
                            fileMatchesFilter = false;
                        }
                    }

                    // Under the DICOM standard, tag 00080018 is the SOP Instance UID. Files
                    // lacking it get "", so only the first of them passes.
                    string StudyUID = getFileUIDFromDicom(dcm);

                    // The UID is recorded even when a setting failed above, so any later file with
                    // the same UID is dropped as well.
                    if (UIDs.Contains(StudyUID))
                    {
                        fileMatchesFilter = false;
                    }
                    else
                    {
                        UIDs.Add(StudyUID);
                    }

                }

                if(!fileExtensionMatchesFilter(filter, file))
                {
                    fileMatchesFilter = false;
                }

                if (fileMatchesFilter)
                {
                    filteredFilesPath.Add(file);
                }

            }
            return filteredFilesPath;
        }


        /// <summary>
        /// If the JSON has no filters key, the list built in FilterContainer's constructor stays
        /// empty and nothing is matched.
        /// </summary>
        public static FilterContainer convertJsonToFilterObject(string jsonInput)
        {
            return JsonConvert.DeserializeObject<FilterContainer>(jsonInput);
        }



        /// <summary>
        /// Compares the pipe-joined values exactly and is case-sensitive. For example, values "A"
        /// and "B" match only the filter value "A|B". A missing element never matches, and an
        /// element with more than 100 values matches only an empty filter value.
        /// </summary>
        public static bool IsWithinFilter(DICOMObject dcm, string hecadecimalTag, string filterValue)
        {
            IDICOMElement element = dcm.FindFirst(hecadecimalTag);
            if (element == null)
            {
                return false;
            }
            string concatenatedTagValue = concatenateDicomArrayTag(element);
            if (concatenatedTagValue == filterValue)
            {
                return true;
            }
            return false;
        }

        public static string getFileUIDFromDicom(DICOMObject dcm)
        {
            IDICOMElement element = dcm.FindFirst("00080018");
            if (element == null)
            {
                return "";
            }
            string concatenatedTagValue = concatenateDicomArrayTag(element);
            return concatenatedTagValue;
        }

        /// <summary>
        /// Loads the whole file into memory and base64-encodes it, which grows it by about a third.
        /// Both filename and fullFilePath start as the full path, and fullFilePath stays intact for
        /// the disposition step after SendFileToS3 rewrites filename.
        /// </summary>
        private static SerializedFileWithTags SerializeFile(
            string filePath, 
            string gString,
            Dictionary<String, FileTag> fileTags,
            Filter filter,
            int currFileNo,
            int totalNoOfFilesInSeries
        )
        {
            byte[] file = File.ReadAllBytes(filePath);
            string fileString = Convert.ToBase64String(file);

            SerializedFileWithTags obj = new SerializedFileWithTags() {
                    filename = filePath,
                    filedata = fileString,
                    seriesGuid = gString,
                    fileTags = fileTags,
                    fileSize = new FileInfo(filePath).Length,
                    filter = filter,
                    fullFilePath = filePath,
                    fileNoInSeries = currFileNo,
                    totalNoOfFilesInSeries = totalNoOfFilesInSeries
            };

            return obj;
        }
        /// <summary>
        /// For DICOM, one GUID covers the whole list and files are numbered from 1. For example, 3
        /// files share a GUID and are numbered 1, 2 and 3 of 3. For other types, each file gets a
        /// fresh GUID and is 1 of 1, so three PDFs form three series and the first GUID goes
        /// unused.
        /// </summary>
        private static List<SerializedFileWithTags> SerializeFileList(List<String> filteredFileList, Filter filter)
        {
            Guid g = Guid.NewGuid();
            string gString = g.ToString();
            int currFileNo = 0;
            int totalNoOfFilesInSeries = filteredFileList.Count();
            List<SerializedFileWithTags> obj = new List<SerializedFileWithTags>();
            foreach (String filePath in filteredFileList)
            {
                if (filter.fileType != "dicom")
                {
                    g = Guid.NewGuid();
                    gString = g.ToString();
                    totalNoOfFilesInSeries = 1;
                    currFileNo = 1;
                }
                else
                {
                    currFileNo++;
                }
                // The tags come from a second read of the file from disk, separate from the parse
                // made during filtering.
                Dictionary<String, FileTag> fileTags = getFileTags(filePath, filter);
                obj.Add(SerializeFile(filePath, gString, fileTags, filter, currFileNo, totalNoOfFilesInSeries));
            }
            return obj;
        }

        /// <summary>
        /// Keys are "x" plus the lower-cased group and element, so group "0010" with element "0010"
        /// becomes "x00100010". The result is empty for non-DICOM filters, and an element without
        /// data still gets an entry with a null value.
        /// </summary>
        private static Dictionary<string, FileTag> getFileTags(string filePath, Filter filter)
        {
            Dictionary<string, FileTag> fileTags = new Dictionary<string, FileTag>();
            if (filter.fileType == "dicom")
            {
                DICOMObject dcm = DICOMObject.Read(filePath);
                foreach (IDICOMElement element in dcm.Elements)
                {
                    FileTag fileTag = new FileTag();
                    if (element.DData != null)
                    {
                        fileTag.value = concatenateDicomArrayTag(element);

                        // Dicom date (VR = DA) is a date string but EH is expecting it as year month day w/o dots
                        if (element.VR == VR.Date)
                        {
                            // A parsed date of 5 March 2021 becomes "20210305". The month and day
                            // are padded to two digits, and the year is not padded.
                            string date = element.DData.ToString();
                            DateTime dateValue = DateTime.Parse(date);
                            string day = dateValue.Day.ToString("00");
                            string month = dateValue.Month.ToString("00");
                            string year = dateValue.Year.ToString();
                            fileTag.value = year + month + day;
                        }
                        // Dicom time (VR = TM) is a date string but EH is expecting it as hours and minutes w/o dots
                        if (element.VR == VR.Time)
                        {
                            // A time of 14:07:09.250 becomes "140709.250". When the milliseconds
                            // are zero the part after the dot is left off, giving "140709".
                            string time = element.DData.ToString();
                            DateTime dateValue = DateTime.Parse(time);
                            string hour = dateValue.Hour.ToString("00");
                            string minute = dateValue.Minute.ToString("00");
                            string second = dateValue.Second.ToString("00");
                            string millisecond = "";
                            if(dateValue.Millisecond != 0)
                                millisecond = "." + dateValue.Millisecond.ToString();
                            fileTag.value = hour + minute + second + millisecond;
                        }
                    }
                    fileTags.Add("x" + element.Tag.Group.ToLower() + element.Tag.Element.ToLower(), fileTag);
                }
            }
            return fileTags;
        }

        /// <summary>
        /// Posts one file as JSON with the given Authorization header and returns true whenever
        /// nothing throws. A non-success HTTP status makes GetResponse throw WebException, which
        /// reaches getFiles' catch and stops the remaining uploads.
        /// </summary>
        public bool SendFileToS3(
            string authorization, 
            string s3Bucket, 
            string uploadUrl, 
            SerializedFileWithTags file,
            bool startProcessing,
            decimal accumulatedFileSize)
        {

            var httpWebRequestUrl = string.Format(uploadUrl);
            var httpWebRequest = WebRequest.Create(httpWebRequestUrl);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Headers.Add("Authorization", authorization);

            // This changes the shared object, so the filename becomes "<seriesGuid>/<name>" for
            // every later reader. Callers that need the bare name take Path.GetFileName of it.
            file.filename = file.seriesGuid + "/" + Path.GetFileName(file.filename);

            // The flag and the size are sent as strings, so they look like "True" and "350".
            var json = "{\"filename\": \"" + file.filename + "\",\"dicomslice\":\"" + file.filedata + "\",\"bucket\":\"" + s3Bucket + "\",\"seriesGuid\":\"" + file.seriesGuid + "\",\"startProcessing\":\"" + startProcessing.ToString() + "\",\"accumulatedFileSize\":\"" + accumulatedFileSize.ToString() + "\"}";
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {  
                streamWriter.Write(json);
                streamWriter.Flush();
                streamWriter.Close();
                // The request body has to be written and closed before GetResponse sends it. The
                // response body is read and then discarded.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                }
            }
            // The source file is moved or deleted only after the server has answered.
            doFileDisposition(file);
            return true;
        }


        /// <summary>
        /// Value 1 moves the file into the archive folder under the name
        /// "&lt;seriesGuid&gt;_&lt;name&gt;", value 2 deletes it, and any other value leaves it in
        /// place. File.Move throws if the destination file already exists.
        /// </summary>
        public bool doFileDisposition(SerializedFileWithTags file)
        {
            // Move
            if (file.filter.disposition == 1)
            {
                string sourcePath = file.fullFilePath;
                string destinationPath = Path.Combine(file.filter.archive, file.seriesGuid + "_" + Path.GetFileName(file.filename));
                File.Move(sourcePath, destinationPath);
            }
            // Delete
            if (file.filter.disposition == 2)
            {
                string path = file.fullFilePath;
                File.Delete(path);
            }
            return true;
        }

        /// <summary>
        /// Groups by GUID in order of first appearance and sums the sizes as decimal. For example,
        /// files of 100 and 250 bytes in one series give a count of 2 and a size of 350.
        /// </summary>
        public List<seriesFileCount> countFilesPerSeries(List<SerializedFileWithTags> fileList)
        {
            List<seriesFileCount> fileCount = new List<seriesFileCount>();

            var groupedFiles = fileList.GroupBy(x => x.seriesGuid);
            
            foreach (var file in groupedFiles)
            {
                decimal seriesFileSize = new decimal(0.0);
                foreach(var seriesFile in file)
                {
                    seriesFileSize += seriesFile.fileSize;
                }
                seriesFileCount seriesCount = new seriesFileCount();
                seriesCount.seriesGuid = file.Key;
                seriesCount.fileCount = file.Count();
                seriesCount.seriesSize = seriesFileSize;
                fileCount.Add(seriesCount);
            }

            return fileCount;
        }


 

        /// <summary>
        /// Joins the element's values with "|". No values gives "", and more than 100 values also
        /// gives "", so such elements never carry a tag value or match a setting.
        /// </summary>
        private static string concatenateDicomArrayTag(IDICOMElement element)
        {
            string output = "";
            if (element.DData_.Count > 100)
            {
                return "";
            }
            for (int i = 0; i < element.DData_.Count; i++)
            { 
                output += element.DData_[i].ToString();
                if (i < element.DData_.Count - 1)
                {
                    output += "|";
                }
            }
            return output;
        }

        /// <summary>
        /// Runs in four steps: match files, announce the count, upload each file, and emit a final
        /// start event. A failure in matching or uploading emits appError and ends the run. The
        /// filters array is wrapped as {"filters": ...} so that it deserializes into
        /// FilterContainer.
        /// </summary>
        public async void getFiles(JObject jsonData,
                              string s3Bucket,
                              string lambdaKey,
                              string uploadUrl)
        {
            List<SerializedFileWithTags> SerializedFiles = new List<SerializedFileWithTags>();
            try
            {
                string filters = jsonData.GetValue("filters").ToString();
                string DateString = jsonData.GetValue("dateAsString").ToString();
                filters = "{\"filters\": " + filters + "}";
 
                SerializedFiles = getFilesFromFilter(filters, DateString);
            }
            catch (Exception ex)
            {
                sendError("Unable to get files from filter. " + ex.Message, ex.ToString());
                return;
            }

            // API mode depends only on whether the calledFromAPI key is present, and its value is
            // ignored.
            bool isAPI = jsonData.ContainsKey("calledFromAPI");
            Dictionary<string, object> jsonAnswerTags = new Dictionary<string, object>();
            Dictionary<string, object> jsonAnswerStartProcessing = new Dictionary<string, object>();
            jsonAnswer["message"] = SerializedFiles.Count.ToString() + " unique files matched for upload";
            jsonAnswer["countedFiles"] = SerializedFiles.Count.ToString();

            List<seriesFileCount> seriesFileCount = countFilesPerSeries(SerializedFiles);
            if (isAPI)
            {
                // In API mode the file list is sent without filedata and with only the bare file
                // names, which keeps the payload small.
                List<SerializedFileWithTags> fileListWitoutDataStream = new List<SerializedFileWithTags>();
                List<string> seriesGuidsAPI = new List<string>();
                string currentGuidAPI = "";
                foreach (var file in SerializedFiles)
                {
                    // Finding series by watching for a change of GUID works because
                    // SerializeFileList adds all files of a series one after another.
                    if (currentGuidAPI != file.seriesGuid)
                    {
                        seriesGuidsAPI.Add(file.seriesGuid);
                        currentGuidAPI = file.seriesGuid;
                    }
                    SerializedFileWithTags fileWithoutDataStream = new SerializedFileWithTags();
                    fileWithoutDataStream.filename = Path.GetFileName(file.filename);
                    fileWithoutDataStream.seriesGuid = file.seriesGuid;
                    fileWithoutDataStream.fileTags = file.fileTags;
                    fileWithoutDataStream.fileSize= file.fileSize;
                    fileWithoutDataStream.filter = file.filter;
                    fileWithoutDataStream.fullFilePath = file.fullFilePath;
                    fileWithoutDataStream.fileNoInSeries = file.fileNoInSeries;
                    fileWithoutDataStream.totalNoOfFilesInSeries = file.totalNoOfFilesInSeries;
                    fileListWitoutDataStream.Add(fileWithoutDataStream);
                }
                jsonAnswer["results"] = JsonConvert.SerializeObject(fileListWitoutDataStream, Formatting.Indented);
                jsonAnswer["seriesGuids"] = seriesGuidsAPI;
                jsonAnswer["seriesFileCount"] = seriesFileCount;
                await this.WebSocket.EmitAsync("EhImageFileUploadSendSerializedFiles", jsonAnswer);
            }
            else
            {
                jsonAnswer["uploadButtonId"] = jsonData.GetValue("uploadButtonId").ToString();
                await this.WebSocket.EmitAsync("EhImageFileUploadMessage", jsonAnswer);
            }

            List<string> seriesGuids = new List<string>();
            List<int> equipmentIds = new List<int>();
            string currentGuid = "";
            decimal accumulatedSeriesSize = new decimal(0.0);
            try
            {
                foreach (var file in SerializedFiles)
                {
                    // The running size starts again at each new series, so every post carries the
                    // total of its series so far. For example, files of 100 and 200 bytes send 100
                    // and then 300.
                    if (currentGuid != file.seriesGuid)
                    {
                        equipmentIds.Add(file.filter.equipmentId);
                        seriesGuids.Add(file.seriesGuid);
                        currentGuid = file.seriesGuid;
                        accumulatedSeriesSize = 0;
                    }
                    accumulatedSeriesSize += file.fileSize;


                    // This is true only for the last file of a series and only in API mode.
                    // Non-DICOM files are always 1 of 1, so in API mode every one of them sets it.
                    bool startProcessing = file.fileNoInSeries == file.totalNoOfFilesInSeries && isAPI;
                    SendFileToS3(lambdaKey, s3Bucket, uploadUrl, file, startProcessing, accumulatedSeriesSize);
                    // jsonAnswerTags is reused on each pass, and it is only emitted outside API
                    // mode.
                    jsonAnswerTags["socket"] = jsonAnswer["socket"];
                    jsonAnswerTags["tags"] = JsonConvert.SerializeObject(file.fileTags, Formatting.Indented);
                    jsonAnswerTags["fileName"] = Path.GetFileName(file.filename);
                    jsonAnswerTags["fileSize"] = file.fileSize;
                    jsonAnswerTags["analysisType"] = "";
                    jsonAnswerTags["seriesGuid"] = file.seriesGuid;
                    jsonAnswerTags["filter"] = JsonConvert.SerializeObject(file.filter, Formatting.Indented);
                    if(!isAPI)
                        await this.WebSocket.EmitAsync("EhImageFileUploadSendTags", jsonAnswerTags);
                }
            }
            catch (Exception ex)
            {
                // Files uploaded before the failure have already been moved or deleted, and the
                // remaining files are not sent.
                sendError("Unable to read found files. " + ex.Message, ex.ToString());
                return;
            }

            // The final event is sent only if at least one series was uploaded. It copies
            // reportId, scheduleId and equipmentId when they are present, and sends the series
            // counts as a JSON string, unlike the API emit, which sends them as an object.
            if (seriesGuids.Count != 0)
            {
                if (jsonData.ContainsKey("reportId"))
                {
                    jsonAnswerStartProcessing["reportId"] = jsonData["reportId"].ToObject<object>();
                }
                if (jsonData.ContainsKey("scheduleId"))
                {
                    jsonAnswerStartProcessing["scheduleId"] = jsonData["scheduleId"].ToObject<object>();
                }
                if (jsonData.ContainsKey("equipmentId"))
                {
                    jsonAnswerStartProcessing["equipmentId"] = jsonData["equipmentId"].ToObject<object>();
                }
                jsonAnswerStartProcessing["seriesGuids"] = seriesGuids;
                jsonAnswerStartProcessing["equipmentIds"] = equipmentIds;
                jsonAnswerStartProcessing["socket"] = jsonAnswer["socket"];
                jsonAnswerStartProcessing["seriesFileCount"] = JsonConvert.SerializeObject(seriesFileCount, Formatting.Indented);
                Thread.Sleep(2000); // Wait for a short while to allow to file to get handled by AWS;
                await this.WebSocket.EmitAsync("EhImageFileUploadStartProcessing", jsonAnswerStartProcessing);
            }
        }

        /// <summary>
        /// The emit is not awaited, and the error key stays in jsonAnswer for later emits.
        /// </summary>
        private void sendError(string msg, string exception)
        {

            jsonAnswer["error"] = msg;
            this.WebSocket.EmitAsync("appError", jsonAnswer);
        }


        /// <summary>
        /// Maps the file type to a single extension and compares it case-sensitively, so ".DCM" and
        /// ".tiff" do not match. An unknown type leaves ext as "", so it matches only files with no
        /// extension.
        /// </summary>
        private static bool fileExtensionMatchesFilter(Filter filter, string fileName)
        {
            string ext = "";
            if (filter.fileType == "dicom")
            {
                ext = ".dcm";
            }
            if (filter.fileType == "pdf")
            {
                ext = ".pdf";
            }
            if (filter.fileType == "prm/prs")
            {
                ext = ".prm";
            }
            if (filter.fileType == "tiff")
            {
                ext = ".tif";
            }
            if (filter.fileType == "his")
            {
                ext = ".his";
            }
            string fileExt = Path.GetExtension(fileName);
            // A ".prs" file is compared as ".prm", so it passes a prm/prs filter.
            if(fileExt == ".prs") // Workaround for DoseLab VoiceRC and QA data
            {
                fileExt = ".prm";
            }
            if (fileExt == ext || (fileExt == "" && ext == ".dcm"))
            {
                return true;
            }
            return false;
        }

    }

    /// <summary>
    /// Wraps the filter array so that it deserializes as a single object.
    /// </summary>
    internal class FilterContainer
    {
        public List<Filter> filters { get; set; }
        public FilterContainer()
        {
            filters = new List<Filter>();
        }
    }

    /// <summary>
    /// One filter from the JSON. Disposition 1 means move and 2 means delete, dateMatchOption 1
    /// selects the last write time, and every setting must match.
    /// </summary>
    public class Filter
    {
        public int id { get; set; }
        public string fileType { get; set; }
        public string folder { get; set; }
        public bool recursive { get; set; }
        public string archive { get; set; }
        public string wildcard { get; set; }
        public bool matchDateFilter { get; set; }
        public int analysisType { get; set; }
        public string description { get; set; }
        public int disposition { get; set; }
        public List<Setting> settings { get; set; }
        public int equipmentId { get; set; }
        public bool active { get; set; }
        public int daysBefore { get; set; }
        public int daysAfter { get; set; }
        public int dateMatchOption { get; set; }
        public Filter()
        {
            settings = new List<Setting>();
        }
    }

    public class Setting
    {
       public string group { get; set; }
       public string element { get; set; }
       public string value { get; set; }
    }


    public class FileTag
    {
        public string value { get; set; }
    }

    /// <summary>
    /// One upload unit. filename is rewritten before posting, while fullFilePath keeps the original
    /// location on disk.
    /// </summary>
    public class SerializedFileWithTags
    {
        public string filename;
        public string filedata;
        public string seriesGuid;
        public decimal fileSize;
        public Dictionary<string, FileTag> fileTags;
        public Filter filter;
        public string fullFilePath;
        public int totalNoOfFilesInSeries;
        public int fileNoInSeries;
    }

    /// <summary>
    /// Per-series totals, built by countFilesPerSeries.
    /// </summary>
    public class seriesFileCount
    {
        public string seriesGuid { get; set; }
        public int fileCount { get; set; }
        public decimal seriesSize { get; set; }
    }
}
