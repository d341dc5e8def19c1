/*
 * Answers socket requests for daily QA data by reading an SQL Server database and emitting the
 * results as JSON events. The constructor builds the connection string and stores the socket and
 * the requesting socket id. Each public method then opens its own connection, runs its queries,
 * fills response objects through the two number converters, serializes them into the shared
 * jsonAnswer dictionary and emits it under an event name. jsonAnswer lives as long as the
 * instance, so keys set by one call stay in every later emit. Failures go through sendError, which
 * emits an appError event and appends a line to a log file in the application folder.
 */
using Newtonsoft.Json;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Data.SqlClient;

namespace AllaLix.DailyQA3
{
    /// <summary>
    /// One instance serves one socket id: the id is stored in jsonAnswer at construction and
    /// travels with every event the instance emits.
    /// </summary>
    class SQLServerHandler
    {
        /// <summary>
        /// Built once in the constructor and reused unchanged by every method, each of which opens
        /// a fresh SqlConnection per request.
        /// </summary>
        private string ConnectionParam { get; set; }
        /// <summary>
        /// Payload sent with every emit. Keys written by any method ("socket", "variable",
        /// "databaseVersion", "results", "error") are never removed, so an event carries whatever
        /// an earlier call left, for example an "error" from a failed request.
        /// </summary>
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        /// <summary>
        /// Assigned only in the constructor and used by every emit in this class.
        /// </summary>
        private SocketIO WebSocket = null;
        /// <summary>
        /// Buffer for one log line; WriteToLog fills it, writes it to the file and clears it, so it
        /// is empty between successful writes.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Folder for the log file; "log.txt" is concatenated onto this path with no separator
        /// added, which works because BaseDirectory normally ends with one.
        /// </summary>
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Builds ConnectionParam in two steps: choose SQL credentials or none, then optionally
        /// append Integrated Security. Example: dbURI "srv", dbName "qa", empty user and password,
        /// and trustedConnection "true" give "Data Source=srv;Initial Catalog=qa;Integrated
        /// Security=true;". User "u", password "p" and an empty trustedConnection give "Data
        /// Source=srv;Initial Catalog=qa;User ID=u;Password=p;".
        /// </summary>
        public SQLServerHandler(string dbURI, string dbName, string dbUser, string dbPassword, string trustedConnection, SocketIO socket, string socketId)
        {
            this.WebSocket = socket;
            // Stored first so the socket id is in the payload of every later emit, including error
            // events.
            jsonAnswer["socket"] = socketId;
            // The user credentials in the connection param will be used by default if the integrated security is false or unspecified. If it is set to true, then the credential of the account running the client are used.
            if (dbUser != "" || dbPassword != "")
            { //Not using trusted connection for database credentials, use SQL Server credentials
                // Either a non-empty user or a non-empty password is enough to take this branch;
                // the values are placed into the string as given.
                ConnectionParam = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", dbURI, dbName, dbUser, dbPassword);
            } else
            { // using trusted connnection for database connection credentials, use local account running the process
                ConnectionParam = string.Format("Data Source={0};Initial Catalog={1};", dbURI, dbName);
            }
            if (trustedConnection != "")
            { // If trusted connection is specified, append the integrated security setting; when true, the credentials of the account running the process are used
                // trustedConnection is copied verbatim as the setting's value. A value
                // SqlConnection does not accept makes its constructor throw later, inside
                // whichever method uses the string, and that method's catch then reports it.
                ConnectionParam = string.Format("{0}Integrated Security={1};", ConnectionParam, trustedConnection);
            }
        }

        /// <summary>
        /// Reports reachability only: a connection is opened and closed and no query runs. Success
        /// emits EhCheckDailyQA3Connection with the current payload. Any exception, including a
        /// malformed connection string, emits appError with the exception message in the text and
        /// logs it with an empty exception part.
        /// </summary>
        public void CheckConnection()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionParam))
                {
                    conn.Open();
                    // Emitted inside the using block, only after Open has succeeded; the
                    // connection is disposed when the block ends.
                    WebSocket.EmitAsync("EhCheckDailyQA3Connection", jsonAnswer);
                }
            }
            catch (Exception e)
            {
                sendError("Unable to connect to SQL Server (" + e.Message + ")", "");
            }

        }

        /// <summary>
        /// Lists active templates as labelled entries and emits them under EhGetAvailableTemplates.
        /// The list is emitted even when the query fails: the catch only reports the error, and the
        /// list then holds whatever rows were read before the failure, possibly none.
        /// </summary>
        public void GetAvailableRooms(string variable)
        {
            // Stored in the payload and returned unchanged with the reply; the key also stays for
            // later emits.
            jsonAnswer["variable"] = variable;
            JsonResponse response = new JsonResponse();
            // errorCode stays empty in this method; failures are reported through the separate
            // appError event instead.
            response.errorCode = "";
            // Starts empty, so an error before the first row still serializes as a valid empty
            // list.
            response.templates = new List<Template>();

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionParam))
                {
                    conn.Open();

                    // Only templates with ACTIVE_TEMPLATE = 'Y' are returned; the inner joins also
                    // drop any template whose machine or room row is missing.
                    SqlCommand command = new SqlCommand("SELECT dqat.BEAMTYPE, dqat.BEAMENERGY, dqat.SET_KEY, dqat.TREE_NAME, r.TREE_NAME, dqam.TREE_NAME " +
                        "FROM DQA3_TEMPLATE AS dqat " +
                        "INNER JOIN DQA3_MACHINE dqam ON(dqat.MACH_KEY = dqam.MACH_KEY) " +
                        "INNER JOIN ROOM r ON(dqam.ROOM_KEY = r.ROOM_KEY) " +
                        "WHERE dqat.ACTIVE_TEMPLATE = 'Y'", conn);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        
                        while (reader.Read())
                        {
                            // The label reads machine - room - template, from columns 5, 4 and 3;
                            // for machine "M1", room "R1" and template "T6X" it is "M1 - R1 -
                            // T6X". GetString throws on a NULL in these columns, which ends the
                            // loop in the catch.
                            string templateLabel = reader.GetString(5) + " - " + reader.GetString(4) + " - " + reader.GetString(3);
                            Template newTemplate = new Template();
                            // Lowercased so the type compares with the lowercase radiation types
                            // used by the measurement methods; "PHOTON" becomes "photon".
                            newTemplate.energyType = reader.GetString(0).ToLower();
                            // Read through its string form; a NULL energy gives an empty string
                            // and therefore 0.
                            newTemplate.energyValue = ConvertValueToDouble(reader[1].ToString());
                            // SET_KEY as text; the measurement methods compare this same key
                            // against reader[15] of their trend query.
                            newTemplate.templateKey = reader[2].ToString();
                            newTemplate.label = templateLabel;
                            response.templates.Add(newTemplate);
                        }
                        
                    }
                }
            }
            catch (Exception e)
            {
                // Reports the failure with the full exception text, then falls through to emit the
                // partial list below.
                sendError("Error while fetching data from SQL Server", e.ToString());
                WriteToLog("Error while fetching data from SQL Server", e.ToString());
            }

            // Constant sent with every template list from this method. GetMeasurements() without
            // arguments does not set it, so it appears there only if this method ran earlier on
            // the instance.
            jsonAnswer["databaseVersion"] = "01.04.03.00";
            // The response is serialized to a JSON string and stored as a string value, so the
            // client receives results as text nested inside the payload object.
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);
            WebSocket.EmitAsync("EhGetAvailableTemplates", jsonAnswer);
        }
        /// <summary>
        /// Same query, mapping and event as GetAvailableRooms, but it sets neither "variable" nor
        /// "databaseVersion"; those keys keep whatever an earlier call stored, or are absent.
        /// </summary>
        public void GetMeasurements()
        {
            JsonResponse response = new JsonResponse();
            response.errorCode = "";
            response.templates = new List<Template>();

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionParam))
                {
                    conn.Open();
                    SqlCommand command = new SqlCommand("SELECT dqat.BEAMTYPE, dqat.BEAMENERGY, dqat.SET_KEY, dqat.TREE_NAME, r.TREE_NAME, dqam.TREE_NAME " +
                        "FROM DQA3_TEMPLATE AS dqat " +
                        "INNER JOIN DQA3_MACHINE dqam ON(dqat.MACH_KEY = dqam.MACH_KEY) " +
                        "INNER JOIN ROOM r ON(dqam.ROOM_KEY = r.ROOM_KEY) " +
                        "WHERE dqat.ACTIVE_TEMPLATE = 'Y'", conn);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string templateLabel = reader.GetString(5) + " - " + reader.GetString(4) + " - " + reader.GetString(3);
                            Template newTemplate = new Template();
                            newTemplate.energyType = reader.GetString(0).ToLower();
                            newTemplate.energyValue = ConvertValueToDouble(reader[1].ToString());
                            newTemplate.templateKey = reader[2].ToString();
                            newTemplate.label = templateLabel;
                            response.templates.Add(newTemplate);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // As in GetAvailableRooms, the error is reported and the list read so far is still
                // emitted below.
                sendError("Error while fetching data from SQL Server", e.ToString());
                WriteToLog("Error while fetching data from SQL Server", e.ToString());
            }

            jsonAnswer["results"] = JsonConvert.SerializeObject(response);
            WebSocket.EmitAsync("EhGetAvailableTemplates", jsonAnswer);
        }

        /// <summary>
        /// Builds one day's measurement report for a radiation type. It first collects the keys of
        /// active templates of that type, then walks that day's trend rows newest first and keeps
        /// only the first valid row per key. Each kept row becomes a TemplateObject with its
        /// results, beam settings and a Limits block of baseline, action and warning values, and
        /// the list is emitted as EhDownloadDailyQA3. No match or any exception emits appError
        /// instead, and nothing else is sent.
        /// </summary>
        public void GetMeasurements(string requestDateFilter, string radiationType, string baselineMode)
        {
            PerfomResponse performResponse = new PerfomResponse();
            try
            {
                

                performResponse.templateObjects = new List<TemplateObject>();

                // Maps an active template key to 0 (not yet reported) or 1 (already reported). It
                // both filters trend rows to active templates of the requested type and caps the
                // output at one row per template.
                Dictionary<string, int> addedList = new Dictionary<string, int>();

                string beamText = "";
                string beamType = "";
                string beamEnergy = "";
                string templateName = "";

                // requestDateFilter is milliseconds since the Unix epoch; long.Parse throws on
                // non-numeric text, and the catch turns that into an error event.
                DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0);
                DateTime requestDate = unixStart.AddMilliseconds(long.Parse(requestDateFilter));
                // The day comes from the epoch-based value with no time-zone conversion. Example:
                // 90000000 ms is 25 hours after the epoch, so start is midnight of the second day
                // and end is 23:59:59 of that same day.
                DateTime start = new DateTime(requestDate.Year, requestDate.Month, requestDate.Day, 0, 0, 0);
                DateTime end = new DateTime(requestDate.Year, requestDate.Month, requestDate.Day, 23, 59, 59);

                string existingKeyTemplate = "";

                using (SqlConnection conn = new SqlConnection(ConnectionParam))
                {
                    conn.Open();

                    // First pass: only the key of each active template matters for the filter;
                    // type, energy and name are also read for the console line.
                    SqlCommand command = new SqlCommand("SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME " +
                        "FROM DQA3_TEMPLATE " +
                        "WHERE ACTIVE_TEMPLATE = 'Y'", conn);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {

                            beamType = reader.GetString(0).ToLower();
                            beamEnergy = reader[1].ToString();
                            existingKeyTemplate = reader[2].ToString();
                            templateName = reader[3].ToString();
                            // radiationType is compared as given against the lowercased BEAMTYPE,
                            // so it has to be lowercase to match. An "fff" template counts as
                            // photon, so a photon request also returns "fff" templates; a request
                            // for "fff" itself matches only "fff".
                            if (beamType == radiationType || (beamType == "fff" && radiationType == "photon"))
                            {
                                beamText = beamType + "_" + beamEnergy;
                                Console.WriteLine("Found active energy template: " + beamText + ", Template key: " + existingKeyTemplate + ", Label: " + templateName);
                                // Guards Add, which would throw if the same key came back twice.
                                if (!addedList.ContainsKey(existingKeyTemplate))
                                {
                                    addedList.Add(existingKeyTemplate, 0);
                                }
                            }
                        }
                    }

                    // Column order fixes every reader index used below: 0 date, 1-10 results,
                    // 11-12 temperature and pressure, 13-19 template settings and key, 20-29
                    // relative baseline, 30-37 limits, 38-45 warnings, 46 baseline mode and 47-56
                    // absolute baseline. Adding or moving a column shifts these indexes.
                    string trendQuery = " SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM, dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT, " +
                        " dqat.RESULTS_XENERGY, dqat.RESULTS_EENERGY, dqat.RESULTS_XSIZE, dqat.RESULTS_XSHIFT, " +
                        " dqat.RESULTS_YSIZE, dqat.RESULTS_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE, dqatpl.BEAMTYPE, dqatpl.BEAMENERGY, " +
                        " dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY, " +
                        " dqat.REL_BASELINE_DOSE, dqat.REL_BASELINE_AXSYM, dqat.REL_BASELINE_TRSYM, dqat.REL_BASELINE_QAFLAT, " +
                        " dqat.REL_BASELINE_EENERGY, dqat.REL_BASELINE_XENERGY, dqat.REL_BASELINE_XSIZE, dqat.REL_BASELINE_XSHIFT, " +
                        " dqat.REL_BASELINE_YSIZE, dqat.REL_BASELINE_YSHIFT, " +
                        " dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM, dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM, " +
                        " dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM, " +
                        " dqatpl.CADOSE_WARN, dqatpl.QAFLAT_WARN, dqatpl.AXSYM_WARN, dqatpl.TRSYM_WARN, dqatpl.ENERGY_WARN, dqatpl.PENERGY_WARN, " +
                        " dqatpl.FSIZE_WARN, dqatpl.FSHIFT_WARN, dqatpl.BASELINE_MODE,  " +
                        " dqat.ABS_BASELINE_DOSE, dqat.ABS_BASELINE_AXSYM, dqat.ABS_BASELINE_TRSYM, dqat.ABS_BASELINE_QAFLAT, " +
                        " dqat.ABS_BASELINE_EENERGY, dqat.ABS_BASELINE_XENERGY, dqat.ABS_BASELINE_XSIZE, dqat.ABS_BASELINE_XSHIFT, " +
                        " dqat.ABS_BASELINE_YSIZE, dqat.ABS_BASELINE_YSHIFT " +
                        " FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad ON (dqat.DATA_KEY = dqad.DATA_KEY) " +
                        " INNER JOIN DQA3_TEMPLATE dqatpl ON (dqat.SET_KEY = dqatpl.SET_KEY) " +
                        " WHERE dqat.DATETIME <= @EndDate " +
                        "AND dqat.DATETIME >= @StartDate " +
                        " ORDER BY dqat.DATETIME DESC; ";

                    // The date window goes in as parameters and covers start through end
                    // inclusive. DESC ordering makes the first row seen for each template the
                    // latest one of the day.
                    command = new SqlCommand(trendQuery, conn);
                    command.Parameters.Add(new SqlParameter("EndDate", end));
                    command.Parameters.Add(new SqlParameter("StartDate", start));
                    // Set only when a row is actually added to the response; it decides between
                    // the result event and the no-match error.
                    bool foundRecords = false;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rows with an empty or negative dose are skipped before the template
                            // bookkeeping, so the next older valid row of that template can still
                            // be taken.
                            double? result_dose = ConvertValueToDoubleOrNull(reader[1].ToString());
                            if (result_dose == null || result_dose < 0)
                            {
                                continue;
                            }
                            
                            // GetString needs a non-NULL string; a NULL BEAMTYPE throws and aborts
                            // the whole request through the catch.
                            beamType = reader.GetString(13).ToLower();
                            beamEnergy = reader[14].ToString();
                            existingKeyTemplate = reader[15].ToString();
                            if (beamType == radiationType || (beamType == "fff" && radiationType == "photon"))
                            {
                                // Key present with 0 means this is the first valid row for the
                                // template, so it is marked as taken. Key present with 1 means a
                                // newer row was already used, and a missing key means the template
                                // is inactive or of another type; both of these cases are skipped.
                                if (addedList.ContainsKey(existingKeyTemplate))
                                {
                                    if (addedList[existingKeyTemplate] == 0)
                                    {
                                        addedList[existingKeyTemplate] = 1;
                                    } else
                                    {
                                        continue;
                                    }
                                } else
                                {
                                    continue;
                                }
                                foundRecords = true;
                                Console.WriteLine("Measurement found for: " + beamType + ", " + beamEnergy + ". Date: " + reader[0].ToString() + ", Template: " + existingKeyTemplate);
                                TemplateObject templateObject = new TemplateObject();
                                // Each measured value goes through ConvertValueToDoubleOrNull, so
                                // a NULL column stays null in the JSON instead of becoming 0.
                                templateObject.dose = ConvertValueToDoubleOrNull(reader[1].ToString());
                                templateObject.symmetry_axial = ConvertValueToDoubleOrNull(reader[2].ToString());
                                templateObject.symmetry_trans = ConvertValueToDoubleOrNull(reader[3].ToString());
                                templateObject.flatness = ConvertValueToDoubleOrNull(reader[4].ToString());
                                templateObject.xenergy = ConvertValueToDoubleOrNull(reader[5].ToString());
                                templateObject.eenergy = ConvertValueToDoubleOrNull(reader[6].ToString());
                                templateObject.xsize = ConvertValueToDoubleOrNull(reader[7].ToString());
                                templateObject.xshift = ConvertValueToDoubleOrNull(reader[8].ToString());
                                templateObject.ysize = ConvertValueToDoubleOrNull(reader[9].ToString());
                                templateObject.yshift = ConvertValueToDoubleOrNull(reader[10].ToString());
                                templateObject.temperature = ConvertValueToDoubleOrNull(reader[11].ToString());
                                templateObject.pressure = ConvertValueToDoubleOrNull(reader[12].ToString());
                                templateObject.beam_type = reader[13].ToString().ToLower();
                                // Energy uses the non-nullable converter, so a missing energy is
                                // sent as 0.
                                templateObject.beam_energy = ConvertValueToDouble(reader[14].ToString());
                                templateObject.ssd = ConvertValueToDoubleOrNull(reader[16].ToString());
                                templateObject.doserate = ConvertValueToDoubleOrNull(reader[17].ToString());
                                // Field size is the two collimator values joined as text: "10" and
                                // "10" give "10x10", and two NULLs give "x".
                                templateObject.fieldsize = reader[18].ToString() + "x" + reader[19].ToString();
                                templateObject.beam_id = reader[15].ToString();
                                // The date is the reader value's ToString, so its format follows
                                // the current culture.
                                templateObject.date = reader[0].ToString();

                                Limits limits = new Limits();

                                // Relative baseline values from the trend row are filled first;
                                // the absolute ones replace them below when the resolved mode is
                                // "1".
                                Baseline baseObject = new Baseline();
                                Action actionObject = new Action();
                                Warning warningObject = new Warning();

                                //Baseline
                                baseObject.dose = ConvertValueToDoubleOrNull(reader[20].ToString());
                                baseObject.symmetry_axial = ConvertValueToDoubleOrNull(reader[21].ToString());
                                baseObject.symmetry_trans = ConvertValueToDoubleOrNull(reader[22].ToString());
                                baseObject.flatness = ConvertValueToDoubleOrNull(reader[23].ToString());
                                // Photon requests take the X energy columns (25 here, 35 and 43
                                // for the limits) and all other types take the E energy columns
                                // (24, 34, 42). The choice follows the requested type, so an "fff"
                                // row fetched for a photon request also uses the photon columns.
                                if (radiationType == "photon")
                                {
                                    baseObject.xenergy = ConvertValueToDoubleOrNull(reader[25].ToString());
                                } else
                                {
                                    baseObject.xenergy = ConvertValueToDoubleOrNull(reader[24].ToString());
                                }
                                
                                baseObject.xsize = ConvertValueToDoubleOrNull(reader[26].ToString());
                                baseObject.xshift = ConvertValueToDoubleOrNull(reader[27].ToString());
                                baseObject.ysize = ConvertValueToDoubleOrNull(reader[28].ToString());
                                baseObject.yshift = ConvertValueToDoubleOrNull(reader[29].ToString());

                                // BASELINE_MODE from the template, consulted only when the request
                                // asks for mode "2".
                                string setBaselineMode = reader[46].ToString();
                                string localBaselineMode = baselineMode;
                                // Mode "2" defers to the template: "A" becomes "1", "R" becomes
                                // "0", and any other template value leaves "2". Requests with "0"
                                // or "1" ignore the template. Example: request "2" with template
                                // "A" reads the ABS_BASELINE columns.
                                if (baselineMode == "2")
                                {
                                    if (setBaselineMode == "A")
                                    {
                                        localBaselineMode = "1";
                                    } else if (setBaselineMode == "R")
                                    {
                                        localBaselineMode = "0";
                                    }
                                }

                                // The resolved mode, not the requested one, is sent with the
                                // baseline.
                                baseObject.baselineMode = localBaselineMode;
                                // Only "1" switches to the ABS_BASELINE columns 47-56; "0", an
                                // unresolved "2" or any other value keeps the relative ones.
                                if (localBaselineMode == "1")
                                {
                                    baseObject.dose = ConvertValueToDoubleOrNull(reader[47].ToString());
                                    baseObject.symmetry_axial = ConvertValueToDoubleOrNull(reader[48].ToString());
                                    baseObject.symmetry_trans = ConvertValueToDoubleOrNull(reader[49].ToString());
                                    baseObject.flatness = ConvertValueToDoubleOrNull(reader[50].ToString());
                                    if (radiationType == "photon")
                                    {
                                        baseObject.xenergy = ConvertValueToDoubleOrNull(reader[52].ToString());
                                    }
                                    else
                                    {
                                        baseObject.xenergy = ConvertValueToDoubleOrNull(reader[51].ToString());
                                    }
                                    baseObject.xsize = ConvertValueToDoubleOrNull(reader[53].ToString());
                                    baseObject.xshift = ConvertValueToDoubleOrNull(reader[54].ToString());
                                    baseObject.ysize = ConvertValueToDoubleOrNull(reader[55].ToString());
                                    baseObject.yshift = ConvertValueToDoubleOrNull(reader[56].ToString());
                                }

                                //Action
                                actionObject.dose = ConvertValueToDoubleOrNull(reader[30].ToString());
                                // Limit columns run dose, flatness, axial, transverse, which
                                // differs from the baseline block's order of dose, axial,
                                // transverse, flatness.
                                actionObject.flatness = ConvertValueToDoubleOrNull(reader[31].ToString());
                                actionObject.symmetry_axial = ConvertValueToDoubleOrNull(reader[32].ToString());
                                actionObject.symmetry_trans = ConvertValueToDoubleOrNull(reader[33].ToString());
                                if (radiationType == "photon")
                                {
                                    actionObject.xenergy = ConvertValueToDoubleOrNull(reader[35].ToString());
                                } else
                                {
                                    actionObject.xenergy = ConvertValueToDoubleOrNull(reader[34].ToString());
                                }
                                // Field size and shift limits are single values for both axes,
                                // while the measured sizes and shifts are per axis.
                                actionObject.fieldsize = ConvertValueToDoubleOrNull(reader[36].ToString());
                                actionObject.fieldshift = ConvertValueToDoubleOrNull(reader[37].ToString());

                                limits.baseline = baseObject;
                                limits.action = actionObject;

                                //Warning
                                warningObject.dose = ConvertValueToDoubleOrNull(reader[38].ToString());
                                // Warning thresholds mirror the action block at the same relative
                                // positions, 8 columns later (38-45).
                                warningObject.flatness = ConvertValueToDoubleOrNull(reader[39].ToString());
                                warningObject.symmetry_axial = ConvertValueToDoubleOrNull(reader[40].ToString());
                                warningObject.symmetry_trans = ConvertValueToDoubleOrNull(reader[41].ToString());
                                if (radiationType == "photon")
                                {
                                    warningObject.xenergy = ConvertValueToDoubleOrNull(reader[43].ToString());
                                } else
                                {
                                    warningObject.xenergy = ConvertValueToDoubleOrNull(reader[42].ToString());
                                }
                                warningObject.fieldsize = ConvertValueToDoubleOrNull(reader[44].ToString());
                                warningObject.fieldshift = ConvertValueToDoubleOrNull(reader[45].ToString());

                                limits.warning = warningObject;

                                templateObject.limits = limits;
                                // Added only after all fields are set; the map entry was already
                                // set to 1 above, so any later row of this template is skipped.
                                performResponse.templateObjects.Add(templateObject);
                            }
                        }
                    }
                    // Checked after the reader is closed; with no kept row the client receives
                    // only appError and no result event.
                    if (!foundRecords)
                    {
                        sendError("No matching measurements found", "");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure ends here, including a bad date string or a NULL read by GetString.
                // The error is emitted and logged, and no result event follows.
                sendError("Error while fetching data from SQL Server", e.ToString());
                return;
            }

            // Reached only when at least one row was kept.
            jsonAnswer["results"] = JsonConvert.SerializeObject(performResponse);
            WebSocket.EmitAsync("EhDownloadDailyQA3", jsonAnswer);
        }

        /// <summary>
        /// Proton variant of GetMeasurements: it uses the same template pass, day window and
        /// one-row-per-template rule, and adds sixteen count columns per row in a Proton object. It
        /// has no baseline-mode choice, uses only the relative baseline and does not skip rows by
        /// dose. Results go out as EhDownloadProtonDQA3. On an exception it emits appError and then
        /// rethrows, so the caller must handle the exception.
        /// </summary>
        public void DownloadProtonDQA3(string requestDateFilter, string radiationType)
        {
            PerfomResponse performResponse = new PerfomResponse();
            try
            {


                performResponse.templateObjects = new List<TemplateObject>();

                Dictionary<string, int> addedList = new Dictionary<string, int>();

                string beamText = "";
                string beamType = "";
                string beamEnergy = "";
                string templateName = "";

                // Same epoch-milliseconds conversion and day window as GetMeasurements.
                DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0);
                DateTime requestDate = unixStart.AddMilliseconds(long.Parse(requestDateFilter));
                DateTime start = new DateTime(requestDate.Year, requestDate.Month, requestDate.Day, 0, 0, 0);
                DateTime end = new DateTime(requestDate.Year, requestDate.Month, requestDate.Day, 23, 59, 59);

                string existingKeyTemplate = "";

                using (SqlConnection conn = new SqlConnection(ConnectionParam))
                {
                    conn.Open();

                    SqlCommand command = new SqlCommand("SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME " +
                        "FROM DQA3_TEMPLATE " +
                        "WHERE ACTIVE_TEMPLATE = 'Y'", conn);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            beamType = reader.GetString(0).ToLower();
                            beamEnergy = reader[1].ToString();
                            existingKeyTemplate = reader[2].ToString();
                            templateName = reader[3].ToString();
                            // Same matching rule as GetMeasurements: the lowercased BEAMTYPE must
                            // equal radiationType, or be "fff" for a photon request.
                            if (beamType == radiationType || (beamType == "fff" && radiationType == "photon"))
                            {
                                beamText = beamType + "_" + beamEnergy;
                                Console.WriteLine("Found active energy template: " + beamText + ", Template key: " + existingKeyTemplate + ", Label: " + templateName);
                                if (!addedList.ContainsKey(existingKeyTemplate))
                                {
                                    addedList.Add(existingKeyTemplate, 0);
                                }
                            }
                        }
                    }

                    // Columns 0-45 match the GetMeasurements query, but there is no BASELINE_MODE
                    // and no absolute baseline: index 46 onward holds the sixteen counts from
                    // DQA3_DATA. Index 46 therefore means a different column here than in
                    // GetMeasurements.
                    string trendQuery = "SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM, " +
                        " dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT, dqat.RESULTS_XENERGY, dqat.RESULTS_EENERGY, " +
                        " dqat.RESULTS_XSIZE, dqat.RESULTS_XSHIFT, dqat.RESULTS_YSIZE, dqat.RESULTS_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE, " +
                        " dqatpl.BEAMTYPE, dqatpl.BEAMENERGY, dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY, " +
                        " dqat.REL_BASELINE_DOSE, dqat.REL_BASELINE_AXSYM, dqat.REL_BASELINE_TRSYM, dqat.REL_BASELINE_QAFLAT, " +
                        " dqat.REL_BASELINE_EENERGY, dqat.REL_BASELINE_XENERGY, dqat.REL_BASELINE_XSIZE, dqat.REL_BASELINE_XSHIFT, " +
                        " dqat.REL_BASELINE_YSIZE, dqat.REL_BASELINE_YSHIFT, " +
                        " dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM, dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM, " +
                        " dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM, " +
                        " dqatpl.CADOSE_WARN, dqatpl.QAFLAT_WARN, dqatpl.AXSYM_WARN, dqatpl.TRSYM_WARN, dqatpl.ENERGY_WARN, dqatpl.PENERGY_WARN, " +
                        " dqatpl.FSIZE_WARN, dqatpl.FSHIFT_WARN, " +
                        //Proton info
                        " dqad.C_COUNTS, dqad.E_BR_COUNTS, dqad.E_TL_COUNTS, dqad.E_BL_COUNTS, dqad.R1_COUNTS, dqad.R2_COUNTS, dqad.R3_COUNTS, " +
                        " dqad.L1_COUNTS, dqad.L2_COUNTS, dqad.L3_COUNTS, dqad.T1_COUNTS, dqad.T2_COUNTS, dqad.T3_COUNTS, " +
                        " dqad.B1_COUNTS, dqad.B2_COUNTS, dqad.B3_COUNTS " +
                        " FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad ON(dqat.DATA_KEY = dqad.DATA_KEY) " +
                        " INNER JOIN DQA3_TEMPLATE dqatpl ON(dqat.SET_KEY = dqatpl.SET_KEY) " +
                        " WHERE dqat.DATETIME <= @EndDate " +
                        "AND dqat.DATETIME >= @StartDate " +
                        " ORDER BY dqat.DATETIME DESC; ";

                    command = new SqlCommand(trendQuery, conn);
                    command.Parameters.Add(new SqlParameter("EndDate", end));
                    command.Parameters.Add(new SqlParameter("StartDate", start));
                    bool foundRecords = false;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Unlike GetMeasurements, no dose check comes before this, so the
                            // newest row per template is taken even when its dose is empty or
                            // negative.
                            beamType = reader.GetString(13).ToLower();
                            beamEnergy = reader[14].ToString();
                            existingKeyTemplate = reader[15].ToString();
                            if (beamType == radiationType || (beamType == "fff" && radiationType == "photon"))
                            {
                                // Same bookkeeping as GetMeasurements: the first row per active
                                // key is kept, and later rows and unknown keys are skipped.
                                if (addedList.ContainsKey(existingKeyTemplate))
                                {
                                    if (addedList[existingKeyTemplate] == 0)
                                    {
                                        addedList[existingKeyTemplate] = 1;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                                foundRecords = true;
                                Console.WriteLine("Measurement found for: " + beamType + ", " + beamEnergy + ". Date: " + reader[0].ToString() + ", Template: " + existingKeyTemplate);
                                TemplateObject templateObject = new TemplateObject();
                                templateObject.dose = ConvertValueToDoubleOrNull(reader[1].ToString());
                                templateObject.symmetry_axial = ConvertValueToDoubleOrNull(reader[2].ToString());
                                templateObject.symmetry_trans = ConvertValueToDoubleOrNull(reader[3].ToString());
                                templateObject.flatness = ConvertValueToDoubleOrNull(reader[4].ToString());
                                templateObject.xenergy = ConvertValueToDoubleOrNull(reader[5].ToString());
                                templateObject.eenergy = ConvertValueToDoubleOrNull(reader[6].ToString());
                                templateObject.xsize = ConvertValueToDoubleOrNull(reader[7].ToString());
                                templateObject.xshift = ConvertValueToDoubleOrNull(reader[8].ToString());
                                templateObject.ysize = ConvertValueToDoubleOrNull(reader[9].ToString());
                                templateObject.yshift = ConvertValueToDoubleOrNull(reader[10].ToString());
                                templateObject.temperature = ConvertValueToDoubleOrNull(reader[11].ToString());
                                templateObject.pressure = ConvertValueToDoubleOrNull(reader[12].ToString());
                                templateObject.beam_type = reader[13].ToString().ToLower();
                                templateObject.beam_energy = ConvertValueToDouble(reader[14].ToString());
                                templateObject.ssd = ConvertValueToDoubleOrNull(reader[16].ToString());
                                templateObject.doserate = ConvertValueToDoubleOrNull(reader[17].ToString());
                                templateObject.fieldsize = reader[18].ToString() + "x" + reader[19].ToString();
                                templateObject.beam_id = reader[15].ToString();
                                templateObject.date = reader[0].ToString();

                                Limits limits = new Limits();

                                Baseline baseObject = new Baseline();
                                Action actionObject = new Action();
                                Warning warningObject = new Warning();

                                //Baseline
                                baseObject.dose = ConvertValueToDoubleOrNull(reader[20].ToString());
                                baseObject.symmetry_axial = ConvertValueToDoubleOrNull(reader[21].ToString());
                                baseObject.symmetry_trans = ConvertValueToDoubleOrNull(reader[22].ToString());
                                baseObject.flatness = ConvertValueToDoubleOrNull(reader[23].ToString());
                                // The X or E energy column choice follows the requested type, as
                                // in GetMeasurements.
                                if (radiationType == "photon")
                                {
                                    baseObject.xenergy = ConvertValueToDoubleOrNull(reader[25].ToString());
                                }
                                else
                                {
                                    baseObject.xenergy = ConvertValueToDoubleOrNull(reader[24].ToString());
                                }

                                baseObject.xsize = ConvertValueToDoubleOrNull(reader[26].ToString());
                                baseObject.xshift = ConvertValueToDoubleOrNull(reader[27].ToString());
                                baseObject.ysize = ConvertValueToDoubleOrNull(reader[28].ToString());
                                baseObject.yshift = ConvertValueToDoubleOrNull(reader[29].ToString());

                                //Action
                                actionObject.dose = ConvertValueToDoubleOrNull(reader[30].ToString());
                                actionObject.flatness = ConvertValueToDoubleOrNull(reader[31].ToString());
                                actionObject.symmetry_axial = ConvertValueToDoubleOrNull(reader[32].ToString());
                                actionObject.symmetry_trans = ConvertValueToDoubleOrNull(reader[33].ToString());
                                if (radiationType == "photon")
                                {
                                    actionObject.xenergy = ConvertValueToDoubleOrNull(reader[35].ToString());
                                }
                                else
                                {
                                    actionObject.xenergy = ConvertValueToDoubleOrNull(reader[34].ToString());
                                }
                                actionObject.fieldsize = ConvertValueToDoubleOrNull(reader[36].ToString());
                                actionObject.fieldshift = ConvertValueToDoubleOrNull(reader[37].ToString());

                                limits.baseline = baseObject;
                                limits.action = actionObject;

                                //Warning
                                warningObject.dose = ConvertValueToDoubleOrNull(reader[38].ToString());
                                warningObject.flatness = ConvertValueToDoubleOrNull(reader[39].ToString());
                                warningObject.symmetry_axial = ConvertValueToDoubleOrNull(reader[40].ToString());
                                warningObject.symmetry_trans = ConvertValueToDoubleOrNull(reader[41].ToString());
                                if (radiationType == "photon")
                                {
                                    warningObject.xenergy = ConvertValueToDoubleOrNull(reader[43].ToString());
                                }
                                else
                                {
                                    warningObject.xenergy = ConvertValueToDoubleOrNull(reader[42].ToString());
                                }
                                warningObject.fieldsize = ConvertValueToDoubleOrNull(reader[44].ToString());
                                warningObject.fieldshift = ConvertValueToDoubleOrNull(reader[45].ToString());

                                limits.warning = warningObject;

                                templateObject.limits = limits;

                                //Now we get the Proton data from Data_Key
                                Proton proton = new Proton();
                                // Counts are read from columns 46-61 in the query's order; a NULL
                                // count stays null.
                                proton.cax = ConvertValueToDoubleOrNull(reader[46].ToString());
                                proton.ebr = ConvertValueToDoubleOrNull(reader[47].ToString());
                                proton.etl = ConvertValueToDoubleOrNull(reader[48].ToString());
                                proton.ebl = ConvertValueToDoubleOrNull(reader[49].ToString());
                                proton.r1 = ConvertValueToDoubleOrNull(reader[50].ToString());
                                proton.r2 = ConvertValueToDoubleOrNull(reader[51].ToString());
                                proton.r3 = ConvertValueToDoubleOrNull(reader[52].ToString());
                                proton.l1 = ConvertValueToDoubleOrNull(reader[53].ToString());
                                proton.l2 = ConvertValueToDoubleOrNull(reader[54].ToString());
                                proton.l3 = ConvertValueToDoubleOrNull(reader[55].ToString());
                                proton.t1 = ConvertValueToDoubleOrNull(reader[56].ToString());
                                proton.t2 = ConvertValueToDoubleOrNull(reader[57].ToString());
                                proton.t3 = ConvertValueToDoubleOrNull(reader[58].ToString());
                                proton.b1 = ConvertValueToDoubleOrNull(reader[59].ToString());
                                proton.b2 = ConvertValueToDoubleOrNull(reader[60].ToString());
                                proton.b3 = ConvertValueToDoubleOrNull(reader[61].ToString());

                                templateObject.proton = proton;

                                performResponse.templateObjects.Add(templateObject);
                            }
                        }
                        // This check runs inside the reader's using block, so the return also
                        // disposes the reader. The outcome matches GetMeasurements: only appError
                        // is sent.
                        if (!foundRecords)
                        {
                            sendError("No matching measurements found", "");
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                sendError("Error while fetching data from SQL Server", e.ToString());
                // After the error event and log entry, a new Exception carrying the original's
                // full text is thrown. The original exception type is therefore not kept, and the
                // result event is not sent.
                throw new Exception(e.ToString());
            }

            jsonAnswer["results"] = JsonConvert.SerializeObject(performResponse);
            // Reached only when at least one row was kept; the event name differs from the one
            // GetMeasurements uses.
            WebSocket.EmitAsync("EhDownloadProtonDQA3", jsonAnswer);
        }

        /// <summary>
        /// Stores msg under "error" in the shared payload and emits appError, so the socket id and
        /// any other keys already present go along. It then logs msg with the exception text. The
        /// "error" key is not removed afterwards.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            WriteToLog(msg, exception);
        }

        /// <summary>
        /// Appends one line of the form "[timestamp] msg.exception" to log.txt; an empty exception
        /// leaves the line ending in a dot. File errors are caught and only written to the console,
        /// so logging failures do not reach the caller.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                // UTC time formatted as year-month-day, a T, hour:minute:second and a trailing Z,
                // inside brackets.
                string timestamp = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";

                sb.AppendLine(timestamp + msg + "." + exception);
                // If this throws, sb is not cleared, and the unwritten line is written again
                // together with the next entry.
                System.IO.File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
                sb.Clear();
            } catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }

        /// <summary>
        /// Returns 0 for any text TryParse rejects, including the empty string from a NULL column.
        /// NumberStyles.Any also accepts signs, thousands separators, exponents and currency
        /// symbols. Example: "6" gives 6 and "" gives 0.
        /// </summary>
        private double ConvertValueToDouble(string data)
        {
            // Reader values are turned into text by ToString under the same current culture, so
            // numbers format and parse back with the same decimal separator.
            double.TryParse(data, NumberStyles.Any, CultureInfo.CurrentCulture, out double value);
            return value;
        }

        /// <summary>
        /// Like ConvertValueToDouble, but an empty or null string gives null; a NULL column's
        /// ToString is empty, so database NULLs stay null. Non-empty text that fails to parse still
        /// gives 0, not null.
        /// </summary>
        private double? ConvertValueToDoubleOrNull(string data)
        {
            if (String.IsNullOrEmpty(data))
            {
                return null;
            }
            double.TryParse(data, NumberStyles.Any, CultureInfo.CurrentCulture, out double value);
            return value;
        }
    }
}
