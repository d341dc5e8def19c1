/*
 * Answers socket requests by reading daily QA measurements and templates from a Firebird database
 * and sending the results as JSON over a Socket.IO connection. Each public request method opens a
 * fresh connection through connect() and runs its SQL through executeDBCommand. It maps the
 * returned columns by position into response objects, then emits either a result event or an
 * "appError" event through sendError, and finishes with close(). The instance keeps one payload
 * dictionary, jsonAnswer, which every emit sends; the socket id set at construction stays in it,
 * and so do any keys written by earlier calls. Numeric columns are read as text and converted with
 * the current culture, and messages and failures are appended to log.txt in the application's base
 * directory.
 */
using System;
using FirebirdSql.Data.FirebirdClient;
using System.Text;
using SocketIOClient;
using System.Collections.Generic;
using Newtonsoft.Json;
using AllaLix.DailyQA3;
using Action = AllaLix.DailyQA3.Action;

namespace AllaLix
{
    /// <summary>
    /// Holds the connection settings, the current connection and the shared reply payload for one
    /// socket client. Requests on the same instance share dbConnection and jsonAnswer, so each
    /// request assumes no other request is running on the instance at the same time.
    /// </summary>
    class DailyQA3Handler
    {
        /// <summary>
        /// Built once in the constructor from the settings after defaults are applied. connect()
        /// reads only this string, so later changes to the public properties do not affect new
        /// connections.
        /// </summary>
        private string connectionString;
        public string DBUser { get; set; }
        public string DBPassword { get; set; }
        public string Database { get; set; }
        public string DataSource { get; set; }
        public string ServerType { get; set; }
        /// <summary>
        /// Replaced with a new connection on every connect(). close() closes it but keeps the
        /// reference.
        /// </summary>
        private FbConnection dbConnection = null;
        /// <summary>
        /// Payload sent with every emit, including errors. It starts with the socket id and
        /// collects the "error", "results", "variable" and "databaseVersion" keys, which are never
        /// removed.
        /// </summary>
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        /// <summary>
        /// Buffer for one log line. WriteToLog clears it only after a successful append.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Application base directory. The log file name is appended to it directly, so this relies
        /// on the path ending with a separator.
        /// </summary>
        string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Stores the settings and socket, records the socket id in the payload, replaces an empty
        /// database, data source or server type with a default, and then builds the connection
        /// string. Only empty strings get defaults; a null value is concatenated as empty text.
        /// Example: empty database, data source and server type give
        /// "Database=SNCData;DataSource=localhost;ServerType=0" after the user and password parts.
        /// </summary>
        public DailyQA3Handler(string dbUser, string dbPassword, string database, string dataSource, string serverType, SocketIO socket, string socketId)
        {
            this.DBUser = dbUser;
            this.DBPassword = dbPassword;
            this.Database = database;
            this.DataSource = dataSource;
            this.ServerType = serverType;
            this.WebSocket = socket;
            jsonAnswer["socket"] = socketId;
            if (this.Database == "")
            {
                this.Database = "SNCData";
            }
            if (this.DataSource == "")
            {
                this.DataSource = "localhost";
            }
            if (this.ServerType == "")
            {
                this.ServerType = "0";
            }
            this.connectionString = "User=" + this.DBUser + ";Password=" + this.DBPassword + ";Database=" + this.Database + ";DataSource=" + this.DataSource + ";ServerType=" + this.ServerType;
        }

        /// <summary>
        /// Creates a fresh connection on each call and opens it. On failure it emits "appError",
        /// logs the exception text and returns false, leaving the unopened connection in
        /// dbConnection. Callers then just return without emitting anything else.
        /// </summary>
        public bool connect()
        {
            dbConnection = new FbConnection(connectionString);
            try
            {
                dbConnection.Open();
            }
            catch (Exception e)
            {
                sendError("Unable to connect to database", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the connection if one was ever created, and logs that it did. Errors are printed
        /// and logged instead of thrown, so close() can be called from catch blocks and from every
        /// early-return path.
        /// </summary>
        public void close()
        {
            try
            {
                if (dbConnection != null)
                {
                    dbConnection.Close();
                    WriteToLog("Connection to database closed", "");
                }
            } catch (Exception e)
            {
                Console.WriteLine("Error closing DailyQA3 db");
                WriteToLog("Error closing DailyQA3 db", e.ToString());
            }
        }

        // Download measurement(s) from the DailyQA3 database
        public void DownloadMultiDailyQA3(string requestDateFilter, string radiationType, string baselineMode)
        {
            // Variables used in the request to the local database
            PerfomResponse response = new PerfomResponse();

            // Everything from connecting to building the response runs inside this try. A
            // malformed date filter, a missing version row or any SQL error therefore ends in the
            // catch below, which emits one error and closes.
            try
            {
                // connect() has already emitted the error and the connection never opened, so the
                // method just returns.
                if (!connect())
                {
                    return;
                }

                // List to store all objects with the queried measurement data
                response.templateObjects = new List<TemplateObject>();

                // Dictionary storing the available energies, which are associated the any existing measurement value
                Dictionary<string, int> uniqueEnergies = new Dictionary<string, int>();
                // currentEnergyKey and label are used only for console output. The other three
                // hold the current row's values in both loops.
                string currentEnergyKey = "";
                string currentBeamType = "";
                string currentBeamEnergy = "";
                string currentTemplateKey = "";
                string label = "";

                // Create DateTime objects of the filter dates to use within the SQL request
                DateTime start = new DateTime(1970, 1, 1, 0, 0, 0);
                // The filter is milliseconds since the 1970 epoch, given as text; Int64.Parse
                // throws on non-numeric text, and the outer catch reports that. Example:
                // "90000000" is 25 hours after the epoch, so dt falls on the second day at 01:00.
                DateTime dt = start.AddMilliseconds(Int64.Parse(requestDateFilter));
                // Only the calendar day of dt is kept, so the time of day in the filter does not
                // affect the window.
                DateTime dtStart = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
                // The query below uses only the dd.MM.yyyy part of these dates and writes 00:00:00
                // and 23:59:59 as literal text.
                DateTime dtEnd = new DateTime(dt.Year, dt.Month, dt.Day, 23, 59, 59);

                FbDataReader fbReader = null;

                // Query the indivudal energies
                FbDataReader versionReader = executeDBCommand(" SELECT am.DB_VERSION FROM ATLAS_MASTER am ORDER BY am.DATETIME DESC;");
                string databaseVersion = "";
                if (versionReader != null)
                {
                    // Grab first (and should be only) row
                    versionReader.Read();
                    // If the table has no rows, GetString throws here and the outer catch sends
                    // the fetch error.
                    databaseVersion = versionReader.GetString(0);
                    versionReader.Close();
                }

                // Gives each active template of the requested type a counter of 0, with "fff"
                // templates counting as photon. Later, these counters admit only the first
                // (newest) measurement per template key, and rows whose key is not in this set are
                // ignored.
                FbDataReader templateReader = executeDBCommand(" SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME FROM DQA3_TEMPLATE WHERE ACTIVE_TEMPLATE = 'Y';");
                while (templateReader.Read())
                {
                    currentBeamType = templateReader.GetString(0).ToLower();
                    currentBeamEnergy = templateReader.GetString(1);
                    currentTemplateKey = templateReader.GetString(2);
                    label = templateReader.GetString(3);
                    // BEAMTYPE is lowercased but radiationType is compared as given. Example:
                    // "photon" accepts BEAMTYPE "Photon" or "FFF", while "electron" accepts only
                    // electron templates.
                    if (currentBeamType == radiationType || (currentBeamType == "fff" && radiationType == "photon"))
                    {
                        currentEnergyKey = currentBeamType + "_" + currentBeamEnergy;
                        Console.WriteLine("Found active energy template: " + currentEnergyKey + ", Template key: " + currentTemplateKey + ", Label: " + label);
                        // A template key that appears more than once is added only once.
                        if (!uniqueEnergies.ContainsKey(currentTemplateKey))
                        {
                            uniqueEnergies.Add(currentTemplateKey, 0);
                        }
                    }
                }
                // Closed once all template rows are read; the main query then runs on the same
                // connection.
                templateReader.Close();

                // Query data from the database using the relevant query
                // Create FbDataReader object
                if (databaseVersion == "01.03.00.00")
                {
                    // Layout: 0 date; 1 to 10 the AB_ values, with 5 AB_PENERGY and 6 AB_ENERGY;
                    // 11 and 12 temperature and pressure; 13 to 19 template beam and setup fields;
                    // 20 to 29 the differences; 30 to 37 the _LIM limits. The day window is
                    // spliced in as dd.MM.yyyy text, so matching depends on Firebird accepting
                    // that literal format.
                    fbReader = executeDBCommand(" SELECT dqat.DATETIME, dqat.AB_DOSE, dqat.AB_AXIALSYM, dqat.AB_TRSYM, dqat.AB_QAFLAT, " +
                        " dqat.AB_PENERGY, dqat.AB_ENERGY, dqat.AB_XSIZE, dqat.AB_XSHIFT, " +
                        " dqat.AB_YSIZE, dqat.AB_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE, dqatpl.BEAMTYPE, dqatpl.BEAMENERGY" +
                        ", dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY, " +
                        " dqat.AB_DOSE + (-1 * dqat.DOSE), dqat.AB_AXIALSYM + (-1 * dqat.AXIALSYM), " +
                        " dqat.AB_TRSYM + (-1 * dqat.TRSYM), dqat.AB_QAFLAT + (-1 * dqat.QAFLAT), " +
                        " dqat.AB_ENERGY + (-1* dqat.ENERGY), dqat.AB_PENERGY + (-1* dqat.PENERGY), dqat.AB_XSIZE + (-1 * dqat.XSIZE), " +
                        " dqat.AB_XSHIFT + (-1 * dqat.XSHIFT), dqat.AB_YSIZE + (-1 * dqat.YSIZE), " +
                        " dqat.AB_YSHIFT + (-1 * dqat.YSHIFT), dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM" +
                        ", dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM, " +
                        " dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM " +
                        " FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad ON (dqat.DATA_KEY = dqad.DATA_KEY) " +
                        " INNER JOIN DQA3_TEMPLATE dqatpl ON (dqat.SET_KEY = dqatpl.SET_KEY)" +
                        " WHERE dqat.DATETIME <= '" + dtEnd.ToString("dd.MM.yyyy") + " 23:59:59'" +
                        " AND dqat.DATETIME >= '" + dtStart.ToString("dd.MM.yyyy") + " 00:00:00' " +
                        " ORDER BY dqat.DATETIME DESC;");
                }
                else if (databaseVersion == "01.04.03.00" || databaseVersion == "01.04.04.00")
                {
                    // Newer layout: positions 0 to 37 hold the RESULTS_ and REL_BASELINE_ columns
                    // and the same limits as the older one. After them come 38 to 45 the _WARN
                    // limits, 46 the template's BASELINE_MODE, and 47 to 56 the ABS_BASELINE_
                    // values. Rows with FLAGS 9 are excluded.
                    fbReader = executeDBCommand(" SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM, dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT, " +
                        " dqat.RESULTS_XENERGY, dqat.RESULTS_EENERGY, dqat.RESULTS_XSIZE, dqat.RESULTS_XSHIFT, " +
                        " dqat.RESULTS_YSIZE, dqat.RESULTS_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE, dqatpl.BEAMTYPE, dqatpl.BEAMENERGY" +
                        ", dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY, " +
                        " dqat.REL_BASELINE_DOSE, dqat.REL_BASELINE_AXSYM, dqat.REL_BASELINE_TRSYM, dqat.REL_BASELINE_QAFLAT, " +
                        " dqat.REL_BASELINE_EENERGY, dqat.REL_BASELINE_XENERGY, dqat.REL_BASELINE_XSIZE, dqat.REL_BASELINE_XSHIFT, " +
                        " dqat.REL_BASELINE_YSIZE, dqat.REL_BASELINE_YSHIFT, " +
                        " dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM" +
                        ", dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM, " +
                        " dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM, " +
                        " dqatpl.CADOSE_WARN, dqatpl.QAFLAT_WARN, dqatpl.AXSYM_WARN, dqatpl.TRSYM_WARN" +
                        ", dqatpl.ENERGY_WARN, dqatpl.PENERGY_WARN, " +
                        " dqatpl.FSIZE_WARN, dqatpl.FSHIFT_WARN, dqatpl.BASELINE_MODE, " +
                        " dqat.ABS_BASELINE_DOSE, dqat.ABS_BASELINE_AXSYM, dqat.ABS_BASELINE_TRSYM, dqat.ABS_BASELINE_QAFLAT, " +
                        " dqat.ABS_BASELINE_EENERGY, dqat.ABS_BASELINE_XENERGY, dqat.ABS_BASELINE_XSIZE, dqat.ABS_BASELINE_XSHIFT, " +
                        " dqat.ABS_BASELINE_YSIZE, dqat.ABS_BASELINE_YSHIFT" +
                        " FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad ON (dqat.DATA_KEY = dqad.DATA_KEY) " +
                        " INNER JOIN DQA3_TEMPLATE dqatpl ON (dqat.SET_KEY = dqatpl.SET_KEY)" +
                        " WHERE dqat.DATETIME <= '" + dtEnd.ToString("dd.MM.yyyy") + " 23:59:59'" +
                        " AND dqat.DATETIME >= '" + dtStart.ToString("dd.MM.yyyy") + " 00:00:00' " +
                        " AND dqat.FLAGS != 9 " +
                        " ORDER BY dqat.DATETIME DESC;");
                }
                else
                {
                    // Also reached when the version query gave nothing, because databaseVersion
                    // then stays empty.
                    sendError("This database version is unfortunately not supported. Please contact technical support", "");
                    close();
                    return;
                }
                // Rows arrive newest first, so for each template key the first row that passes the
                // checks is the latest one of that day.
                if (fbReader != null)
                {
                    bool foundMeasurement = false;
                    while (fbReader.Read())
                    {
                        // Skips rows whose dose text is empty or parses below zero. For null, the
                        // < comparison is false and the == null test catches it. Text that fails
                        // to parse becomes 0 and the row is kept.
                        if (ConvertValueToDoubleOrNull(fbReader.GetString(1)) < 0 || ConvertValueToDoubleOrNull(fbReader.GetString(1)) == null)
                        {
                            continue;
                        }
                        // Valid measurement, parse
                        currentBeamType = fbReader.GetString(13).ToLower();
                        currentBeamEnergy = fbReader.GetString(14);
                        currentTemplateKey = fbReader.GetString(15);
                        // Same type filter as the template loop, so fff rows also pass for photon
                        // requests.
                        if ((currentBeamType == radiationType || (currentBeamType == "fff" && radiationType == "photon")))
                        {
                            // A counter of 0 means the template has no result yet, so it is set to
                            // 1 and the row is used. A counter of 1 means a newer row was already
                            // taken. A missing key means the template is inactive or of another
                            // type. Both of the latter cases skip the row.
                            if (uniqueEnergies.ContainsKey(currentTemplateKey))
                            {
                                if (uniqueEnergies[currentTemplateKey] == 0)
                                {
                                    uniqueEnergies[currentTemplateKey] = 1;
                                } else
                                {
                                    continue;
                                }
                            } else
                            {
                                continue;
                            }
                            // There is a match. Parse the remaining data
                            foundMeasurement = true;
                            Console.WriteLine("Measurement found for: " + currentBeamType + ", " + currentBeamEnergy + ". Date: " + fbReader.GetString(0) + ", Template: " + currentTemplateKey);
                            TemplateObject templateObject = new TemplateObject();
                            // Measured values 1 to 12 use the nullable converter, so empty text
                            // becomes null in the JSON while text that fails to parse becomes 0.
                            templateObject.dose = ConvertValueToDoubleOrNull(fbReader.GetString(1));
                            templateObject.symmetry_axial = ConvertValueToDoubleOrNull(fbReader.GetString(2));
                            templateObject.symmetry_trans = ConvertValueToDoubleOrNull(fbReader.GetString(3));
                            templateObject.flatness = ConvertValueToDoubleOrNull(fbReader.GetString(4));
                            templateObject.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(5));
                            templateObject.eenergy = ConvertValueToDoubleOrNull(fbReader.GetString(6));
                            templateObject.xsize = ConvertValueToDoubleOrNull(fbReader.GetString(7));
                            templateObject.xshift = ConvertValueToDoubleOrNull(fbReader.GetString(8));
                            templateObject.ysize = ConvertValueToDoubleOrNull(fbReader.GetString(9));
                            templateObject.yshift = ConvertValueToDoubleOrNull(fbReader.GetString(10));
                            templateObject.temperature = ConvertValueToDoubleOrNull(fbReader.GetString(11));
                            templateObject.pressure = ConvertValueToDoubleOrNull(fbReader.GetString(12));
                            templateObject.beam_type = fbReader.GetString(13).ToLower();
                            // Beam energy uses the non-nullable converter, so empty or unparseable
                            // text becomes 0 instead of null.
                            templateObject.beam_energy = ConvertValueToDouble(fbReader.GetString(14));
                            templateObject.ssd = ConvertValueToDoubleOrNull(fbReader.GetString(16));
                            templateObject.doserate = ConvertValueToDoubleOrNull(fbReader.GetString(17));
                            // Raw collimator X and Y text joined with "x"; for example "10" and
                            // "10" give "10x10".
                            templateObject.fieldsize = fbReader.GetString(18) + "x" + fbReader.GetString(19);
                            // The template key from position 15 is also sent as the beam id.
                            templateObject.beam_id = fbReader.GetString(15);
                            templateObject.date = fbReader.GetString(0);

                            // Limits
                            Limits limits = new Limits();
                            Baseline baseline = new Baseline();
                            // Action here is AllaLix.DailyQA3.Action through the alias at the top,
                            // not System.Action.
                            Action action = new Action();
                            Warning warning = new Warning();
                            // Relative baseline limits
                            baseline.dose = ConvertValueToDoubleOrNull(fbReader.GetString(20));
                            baseline.symmetry_axial = ConvertValueToDoubleOrNull(fbReader.GetString(21));
                            baseline.symmetry_trans = ConvertValueToDoubleOrNull(fbReader.GetString(22));
                            baseline.flatness = ConvertValueToDoubleOrNull(fbReader.GetString(23));
                            // Photon requests read position 25 and others read 24, and both go
                            // into xenergy. In the newer layout these positions are
                            // REL_BASELINE_XENERGY and REL_BASELINE_EENERGY; in the older one they
                            // are the PENERGY and ENERGY differences.
                            if (radiationType == "photon")
                            {
                                baseline.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(25));
                            } else
                            {
                                baseline.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(24));
                            }
                            
                            baseline.xsize = ConvertValueToDoubleOrNull(fbReader.GetString(26));
                            baseline.xshift = ConvertValueToDoubleOrNull(fbReader.GetString(27));
                            baseline.ysize = ConvertValueToDoubleOrNull(fbReader.GetString(28));
                            baseline.yshift = ConvertValueToDoubleOrNull(fbReader.GetString(29));

                            // Baseline mode. Baseline mode will always be relative with version 01.03.00.00
                            string localBaselineMode = baselineMode;
                            string setBaselineMode = "";
                            if (databaseVersion == "01.03.00.00")
                            {
                                localBaselineMode = "1";
                            } else
                            {
                                // Position 46 exists only in the newer layout, so it is read only
                                // in this branch.
                                setBaselineMode = fbReader.GetString(46);
                            }
                            // For the old layout, setBaselineMode stays empty, so a request for
                            // "2" keeps the forced "1".
                            if (baselineMode == "2")
                            {
                                if (setBaselineMode == "A")
                                {
                                    localBaselineMode = "1";
                                }
                                else if (setBaselineMode == "R")
                                {
                                    localBaselineMode = "0";
                                }
                            }
                            baseline.baselineMode = localBaselineMode;

                            // Absoule baseline values
                            if (localBaselineMode == "1" && databaseVersion != "01.03.00.00")
                            {
                                baseline.dose = ConvertValueToDoubleOrNull(fbReader.GetString(47));
                                baseline.symmetry_axial = ConvertValueToDoubleOrNull(fbReader.GetString(48));
                                baseline.symmetry_trans = ConvertValueToDoubleOrNull(fbReader.GetString(49));
                                baseline.flatness = ConvertValueToDoubleOrNull(fbReader.GetString(50));
                                if (radiationType == "photon")
                                {
                                    // Same photon rule as the relative values: 52 is
                                    // ABS_BASELINE_XENERGY and 51 is ABS_BASELINE_EENERGY.
                                    baseline.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(52));
                                } else
                                {
                                    baseline.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(51));
                                }
                                baseline.xsize = ConvertValueToDoubleOrNull(fbReader.GetString(53));
                                baseline.xshift = ConvertValueToDoubleOrNull(fbReader.GetString(54));
                                baseline.ysize = ConvertValueToDoubleOrNull(fbReader.GetString(55));
                                baseline.yshift = ConvertValueToDoubleOrNull(fbReader.GetString(56));
                            }
                            // Action limits
                            action.dose = ConvertValueToDoubleOrNull(fbReader.GetString(30));
                            action.flatness = ConvertValueToDoubleOrNull(fbReader.GetString(31));
                            action.symmetry_axial = ConvertValueToDoubleOrNull(fbReader.GetString(32));
                            action.symmetry_trans = ConvertValueToDoubleOrNull(fbReader.GetString(33));
                            // Photons take PENERGY_LIM at 35; other types take ENERGY_LIM at 34.
                            if (radiationType == "photon")
                            {
                                action.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(35));
                            } else
                            {
                                action.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(34));
                            }
                            action.fieldsize = ConvertValueToDoubleOrNull(fbReader.GetString(36));
                            action.fieldshift = ConvertValueToDoubleOrNull(fbReader.GetString(37));
                            // Baseline and action limits are attached for every supported layout.
                            limits.baseline = baseline;
                            limits.action = action;
                            // Only the newer layouts have the _WARN columns 38 to 45; for the old
                            // layout, limits.warning is not assigned.
                            if (databaseVersion == "01.04.03.00" || databaseVersion == "01.04.04.00")
                            {
                                // Warning limits
                                warning.dose = ConvertValueToDoubleOrNull(fbReader.GetString(38));
                                warning.flatness = ConvertValueToDoubleOrNull(fbReader.GetString(39));
                                warning.symmetry_axial = ConvertValueToDoubleOrNull(fbReader.GetString(40));
                                warning.symmetry_trans = ConvertValueToDoubleOrNull(fbReader.GetString(41));
                                // Photons take PENERGY_WARN at 43; other types take ENERGY_WARN at
                                // 42.
                                if (radiationType == "photon")
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(43));
                                }
                                else
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(42));
                                }
                                warning.fieldsize = ConvertValueToDoubleOrNull(fbReader.GetString(44));
                                warning.fieldshift = ConvertValueToDoubleOrNull(fbReader.GetString(45));
                                limits.warning = warning;
                            }
                            templateObject.limits = limits;
                            // Add the object to the results
                            response.templateObjects.Add(templateObject);
                        }
                    }
                    // Closed before the no-match check. Rows of another type, rows for unknown
                    // templates and repeated rows never set foundMeasurement.
                    fbReader.Close();
                    // A day with no rows, or with every row skipped, is reported as an error, and
                    // nothing is emitted on the results event.
                    if (!foundMeasurement)
                    {
                        sendError("No matching measurements found", "");
                        close();
                        return;
                    }
                }
                else if (fbReader == null)
                {
                    // Something went wrong while communicating with the database
                    sendError("Error while communicating with Daily QA3 database", "");
                    close();
                    return;
                }

            }
            catch (Exception e)
            {
                // Something went wrong while communicating with the database
                sendError("Error while fetching data from Daily QA3 database", e.ToString());
                // close() checks for a missing connection and catches its own errors, so it can
                // run after a failure at any step above.
                close();
                return;
            }
            // Serialize the response as JSON
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);
            // Return the results via the web socket
            WebSocket.EmitAsync("EhDownloadDailyQA3", jsonAnswer);
            // Close the database
            close();
        }

        // Download measurement(s) from the DailyQA3 database
        public void DownloadProtonDQA3(string requestDateFilter, string radiationType)
        {
            // Variables used in the request to the local database
            PerfomResponse response = new PerfomResponse();

            // Follows the same flow as DownloadMultiDailyQA3, with three differences: only the two
            // newer layouts are accepted, there is no baseline mode handling, and each result also
            // carries sixteen count columns.
            try
            {
                // On failure connect() has already emitted "appError", so the method only returns.
                if (!connect())
                {
                    return;
                }

                // List to store all objects with the queried measurement data
                response.templateObjects = new List<TemplateObject>();

                // Dictionary storing the available energies, which are associated the any existing measurement value
                Dictionary<string, int> uniqueEnergies = new Dictionary<string, int>();
                string currentEnergyKey = "";
                string currentBeamType = "";
                string currentBeamEnergy = "";
                string currentTemplateKey = "";
                string label = "";

                // Create DateTime objects of the filter dates to use within the SQL request
                DateTime start = new DateTime(1970, 1, 1, 0, 0, 0);
                // Same milliseconds-since-epoch filter, reduced below to one calendar day.
                DateTime dt = start.AddMilliseconds(Int64.Parse(requestDateFilter));
                DateTime dtStart = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
                DateTime dtEnd = new DateTime(dt.Year, dt.Month, dt.Day, 23, 59, 59);

                FbDataReader fbReader = null;

                // Query the indivudal energies
                FbDataReader versionReader = executeDBCommand(" SELECT am.DB_VERSION FROM ATLAS_MASTER am ORDER BY am.DATETIME DESC;");
                string databaseVersion = "";
                if (versionReader != null)
                {
                    // Grab first (and should be only) row
                    versionReader.Read();
                    // If the version table is empty, GetString throws and the outer catch sends
                    // the fetch error.
                    databaseVersion = versionReader.GetString(0);
                    versionReader.Close();
                }

                // Builds the per-template counters the same way as the other download, including
                // the rule that fff counts as photon.
                FbDataReader templateReader = executeDBCommand(" SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME FROM DQA3_TEMPLATE WHERE ACTIVE_TEMPLATE = 'Y';");
                while (templateReader.Read())
                {
                    currentBeamType = templateReader.GetString(0).ToLower();
                    currentBeamEnergy = templateReader.GetString(1);
                    currentTemplateKey = templateReader.GetString(2);
                    label = templateReader.GetString(3);
                    if (currentBeamType == radiationType || (currentBeamType == "fff" && radiationType == "photon"))
                    {
                        currentEnergyKey = currentBeamType + "_" + currentBeamEnergy;
                        Console.WriteLine("Found active energy template: " + currentEnergyKey + ", Template key: " + currentTemplateKey + ", Label: " + label);
                        if (!uniqueEnergies.ContainsKey(currentTemplateKey))
                        {
                            uniqueEnergies.Add(currentTemplateKey, 0);
                        }
                    }
                }
                templateReader.Close();

                // Query data from the database using the relevant query
                // Create FbDataReader object
                if (databaseVersion == "01.04.03.00" || databaseVersion == "01.04.04.00")
                {
                    // Positions 0 to 45 match the other download's newer layout. There is no
                    // BASELINE_MODE or absolute baseline here, so 46 to 61 are the DQA3_DATA count
                    // columns in the order C, E_BR, E_TL, E_BL, R1 to R3, L1 to L3, T1 to T3, B1
                    // to B3.
                    fbReader = executeDBCommand(" SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM, dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT, " +
                        " dqat.RESULTS_XENERGY, dqat.RESULTS_EENERGY, dqat.RESULTS_XSIZE, dqat.RESULTS_XSHIFT, " +
                        " dqat.RESULTS_YSIZE, dqat.RESULTS_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE, dqatpl.BEAMTYPE, dqatpl.BEAMENERGY" +
                        ", dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY, " +
                        " dqat.REL_BASELINE_DOSE, dqat.REL_BASELINE_AXSYM, dqat.REL_BASELINE_TRSYM, dqat.REL_BASELINE_QAFLAT, " +
                        " dqat.REL_BASELINE_EENERGY, dqat.REL_BASELINE_XENERGY, dqat.REL_BASELINE_XSIZE, dqat.REL_BASELINE_XSHIFT, " +
                        " dqat.REL_BASELINE_YSIZE, dqat.REL_BASELINE_YSHIFT, " +
                        " dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM" +
                        ", dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM, " +
                        " dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM, " +
                        " dqatpl.CADOSE_WARN, dqatpl.QAFLAT_WARN, dqatpl.AXSYM_WARN, dqatpl.TRSYM_WARN" +
                        ", dqatpl.ENERGY_WARN, dqatpl.PENERGY_WARN, " +
                        " dqatpl.FSIZE_WARN, dqatpl.FSHIFT_WARN, " +
                        " dqad.C_COUNTS, dqad.E_BR_COUNTS, dqad.E_TL_COUNTS, dqad.E_BL_COUNTS, dqad.R1_COUNTS, dqad.R2_COUNTS, dqad.R3_COUNTS, " +
                        " dqad.L1_COUNTS, dqad.L2_COUNTS, dqad.L3_COUNTS, dqad.T1_COUNTS, dqad.T2_COUNTS, dqad.T3_COUNTS, " +
                        " dqad.B1_COUNTS, dqad.B2_COUNTS, dqad.B3_COUNTS " +
                        " FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad ON (dqat.DATA_KEY = dqad.DATA_KEY) " +
                        " INNER JOIN DQA3_TEMPLATE dqatpl ON (dqat.SET_KEY = dqatpl.SET_KEY)" +
                        " WHERE dqat.DATETIME <= '" + dtEnd.ToString("dd.MM.yyyy") + " 23:59:59'" +
                        " AND dqat.DATETIME >= '" + dtStart.ToString("dd.MM.yyyy") + " 00:00:00' " +
                        " AND dqat.FLAGS != 9 " +
                        " ORDER BY dqat.DATETIME DESC;");
                }
                else
                {
                    sendError("This database version is unfortunately not supported. Please contact technical support", "");
                    close();
                    return;
                }
                if (fbReader != null)
                {
                    bool foundMeasurement = false;
                    while (fbReader.Read())
                    {
                        // Same dose gate: rows with an empty or negative dose are skipped, and
                        // unparseable text counts as 0 and is kept.
                        if (ConvertValueToDoubleOrNull(fbReader.GetString(1)) < 0 || ConvertValueToDoubleOrNull(fbReader.GetString(1)) == null)
                        {
                            continue;
                        }
                        // Valid measurement, parse
                        currentBeamType = fbReader.GetString(13).ToLower();
                        currentBeamEnergy = fbReader.GetString(14);
                        currentTemplateKey = fbReader.GetString(15);
                        if ((currentBeamType == radiationType || (currentBeamType == "fff" && radiationType == "photon")))
                        {
                            // Keeps only the newest passing row for each active template key, as
                            // in the other download.
                            if (uniqueEnergies.ContainsKey(currentTemplateKey))
                            {
                                if (uniqueEnergies[currentTemplateKey] == 0)
                                {
                                    uniqueEnergies[currentTemplateKey] = 1;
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
                            // There is a match. Parse the remaining data
                            foundMeasurement = true;
                            Console.WriteLine("Measurement found for: " + currentBeamType + ", " + currentBeamEnergy + ". Date: " + fbReader.GetString(0) + ", Template: " + currentTemplateKey);
                            TemplateObject templateObject = new TemplateObject();
                            templateObject.dose = ConvertValueToDoubleOrNull(fbReader.GetString(1));
                            templateObject.symmetry_axial = ConvertValueToDoubleOrNull(fbReader.GetString(2));
                            templateObject.symmetry_trans = ConvertValueToDoubleOrNull(fbReader.GetString(3));
                            templateObject.flatness = ConvertValueToDoubleOrNull(fbReader.GetString(4));
                            templateObject.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(5));
                            templateObject.eenergy = ConvertValueToDoubleOrNull(fbReader.GetString(6));
                            templateObject.xsize = ConvertValueToDoubleOrNull(fbReader.GetString(7));
                            templateObject.xshift = ConvertValueToDoubleOrNull(fbReader.GetString(8));
                            templateObject.ysize = ConvertValueToDoubleOrNull(fbReader.GetString(9));
                            templateObject.yshift = ConvertValueToDoubleOrNull(fbReader.GetString(10));
                            templateObject.temperature = ConvertValueToDoubleOrNull(fbReader.GetString(11));
                            templateObject.pressure = ConvertValueToDoubleOrNull(fbReader.GetString(12));
                            templateObject.beam_type = fbReader.GetString(13).ToLower();
                            // Non-nullable converter, so an empty energy becomes 0.
                            templateObject.beam_energy = ConvertValueToDouble(fbReader.GetString(14));
                            templateObject.ssd = ConvertValueToDoubleOrNull(fbReader.GetString(16));
                            templateObject.doserate = ConvertValueToDoubleOrNull(fbReader.GetString(17));
                            templateObject.fieldsize = fbReader.GetString(18) + "x" + fbReader.GetString(19);
                            templateObject.beam_id = fbReader.GetString(15);
                            templateObject.date = fbReader.GetString(0);

                            // Limits
                            Limits limits = new Limits();
                            // Relative baseline limits
                            Baseline baseline = new Baseline();
                            baseline.dose = ConvertValueToDoubleOrNull(fbReader.GetString(20));
                            baseline.symmetry_axial = ConvertValueToDoubleOrNull(fbReader.GetString(21));
                            baseline.symmetry_trans = ConvertValueToDoubleOrNull(fbReader.GetString(22));
                            baseline.flatness = ConvertValueToDoubleOrNull(fbReader.GetString(23));
                            // Photons read REL_BASELINE_XENERGY at 25; other types read
                            // REL_BASELINE_EENERGY at 24.
                            if (radiationType == "photon")
                            {
                                baseline.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(25));
                            }
                            else
                            {
                                baseline.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(24));
                            }

                            baseline.xsize = ConvertValueToDoubleOrNull(fbReader.GetString(26));
                            baseline.xshift = ConvertValueToDoubleOrNull(fbReader.GetString(27));
                            baseline.ysize = ConvertValueToDoubleOrNull(fbReader.GetString(28));
                            baseline.yshift = ConvertValueToDoubleOrNull(fbReader.GetString(29));

                            // Action limits
                            Action action = new Action();
                            action.dose = ConvertValueToDoubleOrNull(fbReader.GetString(30));
                            action.flatness = ConvertValueToDoubleOrNull(fbReader.GetString(31));
                            action.symmetry_axial = ConvertValueToDoubleOrNull(fbReader.GetString(32));
                            action.symmetry_trans = ConvertValueToDoubleOrNull(fbReader.GetString(33));
                            // Photons take PENERGY_LIM at 35; other types take ENERGY_LIM at 34.
                            if (radiationType == "photon")
                            {
                                action.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(35));
                            } 
                            else
                            {
                                action.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(34));
                            }
                            action.fieldsize = ConvertValueToDoubleOrNull(fbReader.GetString(36));
                            action.fieldshift = ConvertValueToDoubleOrNull(fbReader.GetString(37));
                            limits.baseline = baseline;
                            limits.action = action;
                            // Always true at this point, since other versions returned before the
                            // query, so the warning limits are always attached here.
                            if (databaseVersion == "01.04.03.00" || databaseVersion == "01.04.04.00")
                            {
                                // Warning limits
                                Warning warning = new Warning();
                                warning.dose = ConvertValueToDoubleOrNull(fbReader.GetString(38));
                                warning.flatness = ConvertValueToDoubleOrNull(fbReader.GetString(39));
                                warning.symmetry_axial = ConvertValueToDoubleOrNull(fbReader.GetString(40));
                                warning.symmetry_trans = ConvertValueToDoubleOrNull(fbReader.GetString(41));
                                if (radiationType == "photon")
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(43));
                                }
                                else
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(fbReader.GetString(42));
                                }
                                warning.fieldsize = ConvertValueToDoubleOrNull(fbReader.GetString(44));
                                warning.fieldshift = ConvertValueToDoubleOrNull(fbReader.GetString(45));
                                limits.warning = warning;
                            }
                            templateObject.limits = limits;

                            // Proton values
                            Proton proton = new Proton();
                            proton.cax = ConvertValueToDoubleOrNull(fbReader.GetString(46));
                            proton.ebr = ConvertValueToDoubleOrNull(fbReader.GetString(47));
                            proton.etl = ConvertValueToDoubleOrNull(fbReader.GetString(48));
                            proton.ebl = ConvertValueToDoubleOrNull(fbReader.GetString(49));
                            proton.r1 = ConvertValueToDoubleOrNull(fbReader.GetString(50));
                            proton.r2 = ConvertValueToDoubleOrNull(fbReader.GetString(51));
                            proton.r3 = ConvertValueToDoubleOrNull(fbReader.GetString(52));
                            proton.l1 = ConvertValueToDoubleOrNull(fbReader.GetString(53));
                            proton.l2 = ConvertValueToDoubleOrNull(fbReader.GetString(54));
                            proton.l3 = ConvertValueToDoubleOrNull(fbReader.GetString(55));
                            proton.t1 = ConvertValueToDoubleOrNull(fbReader.GetString(56));
                            proton.t2 = ConvertValueToDoubleOrNull(fbReader.GetString(57));
                            proton.t3 = ConvertValueToDoubleOrNull(fbReader.GetString(58));
                            proton.b1 = ConvertValueToDoubleOrNull(fbReader.GetString(59));
                            proton.b2 = ConvertValueToDoubleOrNull(fbReader.GetString(60));
                            proton.b3 = ConvertValueToDoubleOrNull(fbReader.GetString(61));
                            templateObject.proton = proton;

                            // Add the object to the results
                            response.templateObjects.Add(templateObject);
                        }
                    }
                    fbReader.Close();
                    // If no row survives the type, dose and per-template checks, an error is sent
                    // instead of an empty result.
                    if (!foundMeasurement)
                    {
                        sendError("No matching measurements found", "");
                        close();
                        return;
                    }
                }
                else if (fbReader == null)
                {
                    // Something went wrong while communicating with the database
                    sendError("Error while communicating with Daily QA3 database", "");
                    close();
                    return;
                }

            }
            catch (Exception e)
            {
                // Something went wrong while communicating with the database
                sendError("Error while fetching data from Daily QA3 database", e.ToString());
                close();
                return;
            }
            // Serialize the response as JSON
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);
            // Return the results via the web socket
            WebSocket.EmitAsync("EhDownloadProtonDQA3", jsonAnswer);
            // Close the database
            close();
        }

        /// <summary>
        /// Lists every active template with a readable label, adds the database version, and emits
        /// both on "EhGetAvailableTemplates". The caller's variable is echoed back in the payload.
        /// </summary>
        public void getAvailableTemplates(string variable)
        {
            // Set before connecting, so it also rides along in any error payload sent from this
            // call.
            jsonAnswer["variable"] = variable;

            JsonResponse response = new JsonResponse();
            // errorCode is always empty here; errors go out through sendError instead.
            response.errorCode = "";
            response.templates = new List<Template>();
            try
            {
                if (!connect())
                {
                    return;
                }
                // Query data from the database using the relevant query
                // Create FbDataReader object
                FbDataReader fbReader = executeDBCommand(" SELECT dqat.BEAMTYPE, dqat.BEAMENERGY, dqat.SET_KEY, dqat.TREE_NAME, r.TREE_NAME, dqam.TREE_NAME " +
                " FROM DQA3_TEMPLATE dqat INNER JOIN DQA3_MACHINE dqam " +
                " ON (dqat.MACH_KEY = dqam.MACH_KEY) INNER JOIN ROOM r ON " +
                " (dqam.ROOM_KEY = r.ROOM_KEY) WHERE dqat.ACTIVE_TEMPLATE = 'Y';");
                while (fbReader.Read())
                {
                    // Label order is machine name, room name, template name, joined with " - ".
                    string label = fbReader.GetString(5) + " - " + fbReader.GetString(4) + " - " + fbReader.GetString(3);
                    Template template = new Template();
                    template.energyType = fbReader.GetString(0).ToLower();
                    // Non-nullable converter, so an empty or unparseable energy becomes 0.
                    template.energyValue = ConvertValueToDouble(fbReader.GetString(1));
                    template.templateKey = fbReader.GetString(2);
                    template.label = label;
                    response.templates.Add(template);
                }
                fbReader.Close();
            }
            catch (Exception e)
            {
                // Something went wrong while communicating with the database
                sendError("Error while fetching data from Daily QA3 database", e.ToString());
                // This path logs the error twice, once inside sendError and once here.
                WriteToLog("Error while fetching data from Daily QA3 database", e.ToString());
                close();
                return;
            }
            // Read after the template reader is closed but before close(), while the connection is
            // still open. A failure gives an empty version instead of an error.
            string version = getDatabaseVersion();
            jsonAnswer["databaseVersion"] = version;
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);
            // An empty template list is still emitted on the result event.
            WebSocket.EmitAsync("EhGetAvailableTemplates", jsonAnswer);
            close();
        }

        /// <summary>
        /// Returns DB_VERSION from the newest ATLAS_MASTER row, or an empty string. Any exception,
        /// including one from reading when no row exists, is caught and turned into "".
        /// </summary>
        private string getDatabaseVersion()
        {
            try
            {
                FbDataReader fbReader = executeDBCommand(" SELECT am.DB_VERSION FROM ATLAS_MASTER am ORDER BY am.DATETIME DESC;");
                string version = "";
                if (fbReader != null)
                {
                    // Grab first (and should be only) row
                    fbReader.Read();
                    version = fbReader.GetString(0);
                    fbReader.Close();
                }
                return version;
            } catch (Exception)
            {
                // Not a big deal
                return "";
            }
        }

        /// <summary>
        /// Emits "EhCheckDailyQA3Connection" with the current payload only when connect succeeds.
        /// On failure connect has already sent "appError", so the client receives exactly one of
        /// the two events.
        /// </summary>
        public void CheckConnection()
        {
            if (connect())
            {
                WebSocket.EmitAsync("EhCheckDailyQA3Connection", jsonAnswer);
                close();
            }
        }

        /// <summary>
        /// Runs the SQL on the current dbConnection and returns an open reader, which the caller
        /// closes. Exceptions are printed to the console and rethrown unchanged, so each caller's
        /// catch decides how to report them.
        /// </summary>
        private FbDataReader executeDBCommand(string sqlCmd)
        {
            FbDataReader fbReader = null;
            try
            {
                FbCommand fbCommand = new FbCommand(sqlCmd, dbConnection);
                fbReader = fbCommand.ExecuteReader();
            }
            catch (Exception e)
            {
                Console.WriteLine("SQL Error. Message:");
                Console.WriteLine(e.Message);
                Console.WriteLine("");
                throw;
            }
            return fbReader;
        }

        /// <summary>
        /// Puts the message under "error" in the shared payload, emits the whole payload as
        /// "appError", and logs the message with the exception text. The "error" key stays in
        /// jsonAnswer, so later emits from this instance still carry it.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            WriteToLog(msg, exception);
        }

        /// <summary>
        /// Appends one line of the form "[timestamp] message.exception" to log.txt. Example:
        /// "Connection to database closed" with an empty exception ends in "closed.". If the append
        /// fails, the error is printed and sb keeps the line, so it is written together with the
        /// next successful entry.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                // Create log file
                string UtcDate = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(UtcDate + msg + "." + exception);
                System.IO.File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
                sb.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }

        /// <summary>
        /// Parses with any number style and the current culture. A failed parse leaves number at 0,
        /// so empty or invalid text returns 0.
        /// </summary>
        private double ConvertValueToDouble(string data)
        {
            double number;
            Double.TryParse(data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out number);
            return number;
        }

        /// <summary>
        /// Returns null only for null or empty text. Other text is parsed like
        /// ConvertValueToDouble, so "abc" gives 0, not null, and the decimal separator it expects
        /// depends on the machine's culture.
        /// </summary>
        private double? ConvertValueToDoubleOrNull(string data)
        {
            if (String.IsNullOrEmpty(data))
            {
                return null;
            } else
            {
                double number;
                Double.TryParse(data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out number);
                return number;
            }
        }
    }
}
