/*
 * Reads beam measurement, baseline and room data for one device from a password-protected Access
 * database through the Jet OLE DB provider, and turns the rows into the Machine, Measurement and
 * Room objects. Each public query method opens its own connection from the string built in the
 * constructor. It then runs one SELECT filtered by the device's QABC_ID and walks the reader,
 * grouping consecutive rows by Room.ROOM_ID, which is why every query orders by ROOM_ID.
 * Connection failures return null, and read failures set Error and keep what was built so far.
 * Helpers turn cell text into numbers (0 on failure) and 14-digit local timestamps into UTC
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AllaLix.BeamChecker
{
    internal class AccessReader
    {
        /// <summary>
        /// Jet connection string built once by the constructor and reused by every method that
        /// opens a connection.
        /// </summary>
        private string ConnectionParam { get; set; }
        /// <summary>
        /// Message from the latest failure or empty result; the list-returning methods set it
        /// instead of throwing, so callers read it after a null or empty return.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Buffer for WriteToLog; it is cleared only after a successful file append, so a line that
        /// failed to write stays in it and is written again with the next log entry.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Folder for the log file; WriteToLog appends "log.txt" directly to this path without
        /// adding a separator.
        /// </summary>
        private string projectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Only stores the connection string; no connection is opened until a query method runs, so
        /// a wrong path or password shows up later as an "Unable to connect" result.
        /// </summary>
        public AccessReader(string dbPath, string dbPassword)
        {
            //Build the connection string for the Access file
            ConnectionParam = string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};Jet OLEDB:Database Password={1}", dbPath, dbPassword);
            // Only the path is printed, not the password.
            Console.WriteLine("DB Path: " + dbPath);
        }

        public string getDevices()
        {
            StringBuilder jsonResponse = new StringBuilder();
            return jsonResponse.ToString();
        }

        /// <summary>
        /// Checks whether serial equals the second column of any BeamChecker row, compared as
        /// exact, case-sensitive text, and keeps scanning after a match. The result is a message,
        /// not a flag: only "Yes" means found, while the other strings separate a connection
        /// failure, a query failure and an unknown serial, and both failures are also logged.
        /// </summary>
        public string ConfirmConnetion(string serial)
        {
            OleDbConnection Connection = null;
            bool exists = false;
            string result;
            try
            {
                Connection = new OleDbConnection(ConnectionParam);
                Connection.Open();
            }
            catch (Exception ex)
            {
                WriteToLog("Unable to connect to database", ex.ToString());
                return "Unable to connect to database";
            }
            // Every row is fetched and the serial is matched in code rather than in SQL.
            string query = @"SELECT * FROM BeamChecker;";
            try
            {
                OleDbDataReader myReader = null;
                OleDbCommand AccessCommand = new OleDbCommand(String.Format(query), Connection);
                myReader = AccessCommand.ExecuteReader();
                while (myReader.Read())
                {
                    string qabc_id = myReader.GetValue(1).ToString();
                    if (qabc_id == serial)
                    {
                        exists = true;
                    }
                }
                if (!myReader.IsClosed)
                {
                    myReader.Close();
                    myReader = null;
                }
                Connection.Close();

            }
            catch (Exception ex)
            {
                WriteToLog("There was a problem while querying the database", ex.ToString());
                Connection.Close();
                return "There was a problem while querying the database";
            }

            if (exists)
            {
                return "Yes";
            }
            else
            {
                return "Given serial number was not found in database";
            }
        }

        /// <summary>
        /// Returns one Machine per room of the device, holding every measurement from the calendar
        /// day of dateFilter paired with its baseline. When ignoreOmit is true, rows whose OMIT
        /// flag is set are left out. Returns null if the connection cannot be opened, and a
        /// possibly partial list with Error set if a row fails to convert.
        /// </summary>
        public List<Machine> getMultiMachineMeasurements(string device, DateTime dateFilter, bool ignoreOmit)
        {            
            // The time of day in dateFilter is dropped: the window runs from 00:00:00 to 23:59:59
            // of that date, both ends inclusive.
            DateTime initialDate = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 0, 0, 0);
            DateTime finalDate = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 23, 59, 59);
            List<Machine> machines = new List<Machine>();
            // Values are read by position, so each index used below is a column's place in this
            // list counting from 0 (ROOM_ID is 4, MeasData.DATE_TIME is 26); adding or reordering
            // a column shifts every later index.
            string columns = " BeamChecker.ID, BeamChecker.QABC_ID, Energies.ID, Room.ID, Room.ROOM_ID, Room.ROOM_NAME, Room.MACHSERIAL, Room.MACHNAME, Room.MACHTYPE, Room.MACHMAKE, Energies.BEAMTYPE, Energies.BEAMENERGY, BaseLines.ID, BaseLines.BASELINE_ID, BaseLines.TEMPERATURE, BaseLines.GANTRYANGLE, BaseLines.FIELD_SIZE, BaseLines.SSD, BaseLines.DOSERATE, BaseLines.DOSE, BaseLines.ACTION_LVL_1, BaseLines.ACTION_LVL_2, BaseLines.AXSYM, BaseLines.TRSYM, BaseLines.FLATNESS, BaseLines.DESCRIPTION, MeasData.DATE_TIME, MeasData.TEMPERATURE, MeasData.PRESSURE, MeasData.CONSTANCY, MeasData.AXSYM, MeasData.TRSYM, MeasData.FLATNESS ";
            // DATE_TIME is compared with quoted yyyyMMddHHmmss strings, which are fixed width, so
            // text order matches time order. The ? is filled by the device parameter; OLE DB binds
            // parameters by position, so the name passed to AddWithValue does not matter but their
            // order does.
            string query = "SELECT " + columns + " FROM MeasData INNER JOIN "
                            + " (BaseLines INNER JOIN "
                            + " (Energies INNER JOIN "
                            + " (Room INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID) "
                            + " ON Energies.ROOM_ID = Room.ROOM_ID) "
                            + " ON BaseLines.ENERGY_ID = Energies.ID) "
                            + " ON MeasData.BASELINE_ID = BaseLines.BASELINE_ID "
                            + " WHERE BeamChecker.QABC_ID = ? "
                            + " AND MeasData.DATE_TIME >= '{0}' "
                            + " AND MeasData.DATE_TIME <= '{1}' ";
            if (ignoreOmit)
            {
                query += " AND MeasData.OMIT = False ";
            }
            // Ordering by ROOM_ID keeps each room's rows together, which the grouping loop depends
            // on; within a room, measurements come oldest first.
            query += " ORDER BY BeamChecker.QABC_ID, Room.ROOM_ID, MeasData.DATE_TIME ASC ";

            Machine m = null;
            OleDbConnection Connection = null;
            try
            {
                Connection = new OleDbConnection(ConnectionParam);
                Connection.Open();
            }
            catch (Exception ex)
            {
                Error = "Unable to connect to database";
                return null;
            }

            try
            {
                OleDbDataReader myReader = null;
                // String.Format fills {0} and {1} with the day bounds, so any literal brace added
                // to the query text would have to be doubled.
                OleDbCommand AccessCommand = new OleDbCommand(String.Format(query, initialDate.ToString("yyyyMMddHHmmss"), finalDate.ToString("yyyyMMddHHmmss")), Connection);
                AccessCommand.Parameters.AddWithValue("@device", device);
                myReader = AccessCommand.ExecuteReader();

                // ROOM_ID of the Machine currently being filled; it starts at -111 so the first
                // row's room differs from it and opens the first Machine.
                int roomId = -111;
                // True until the current Machine has been put in machines, so each Machine is
                // added once, right after its first measurement.
                bool firstTime = true;
                while (myReader.Read())
                {
                    // A new Machine starts whenever ROOM_ID changes from the previous row.
                    // Example: ROOM_ID values 3, 3, 5 give two Machines, the first holding two
                    // measurements and the second one.
                    if (ConvertValueToInt(myReader.GetValue(4).ToString()) != roomId)
                    {
                        m = new Machine();
                        // name takes the device's QABC_ID (index 1); vendor comes from MACHTYPE
                        // (8) and model from MACHMAKE (9), and MACHNAME (7) is not read.
                        m.name = myReader.GetValue(1).ToString();
                        m.roomId = myReader.GetValue(4).ToString();
                        m.roomName = myReader.GetValue(5).ToString();
                        m.serial = myReader.GetValue(6).ToString();
                        m.vendor = myReader.GetValue(8).ToString();
                        m.model = myReader.GetValue(9).ToString();
                        roomId = ConvertValueToInt(myReader.GetValue(4).ToString());
                        firstTime = true;
                    }

                    Measurement measurement = new Measurement();
                    
                    measurement.dateTime = convertAccessDateTimeToUTC(myReader.GetValue(26).ToString()); //DATE_TIME

                    //BEAM Info
                    measurement.beam = new Beam();
                    measurement.beam.beamId = ConvertValueToInt(myReader.GetValue(2).ToString()); //Energies.ID
                    measurement.beam.energy = ConvertValueToInt(myReader.GetValue(11).ToString()); //BEAMENERGY
                    // BEAMTYPE is cast straight to bool, so a null cell throws here, which ends
                    // the read with Error set and only the earlier rows returned.
                    if ((bool)myReader.GetValue(10)) //BEAMTYPE
                    {
                        measurement.beam.beamType = "Photon";
                        measurement.beam.units = "MV";
                    }
                    else
                    {
                        measurement.beam.beamType = "Electron";
                        measurement.beam.units = "MeV";
                    }

                    //Dynamic Data Info
                    measurement.temperature = new Temperature { units = "C", value = ConvertValueToDoubleDivided(myReader.GetValue(27).ToString(), 10.0) }; //TEMPERATURE
                    // Temperature and pressure are stored as tenths and divided by 10 (215 becomes
                    // 21.5); the percentages below are stored as hundredths and divided by 100
                    // (10050 becomes 100.5). Null or unparseable cells become 0.
                    measurement.pressure = new Pressure { units = "mmHg", value = ConvertValueToDoubleDivided(myReader.GetValue(28).ToString(), 10.0) }; //PRESSURE
                    measurement.constancy = new Constancy { units = "%", value = ConvertValueToDoubleDivided(myReader.GetValue(29).ToString(), 100.0) }; //CONSTANCY
                    measurement.axialSymmetry = new AxialSymmetry { units = "%", value = ConvertValueToDoubleDivided(myReader.GetValue(30).ToString(), 100.0) }; //AXSYM
                    measurement.transSymmetry = new TransSymmetry { units = "%", value = ConvertValueToDoubleDivided(myReader.GetValue(31).ToString(), 100.0) }; //TRSYM
                    measurement.flatness = new Flatness { units = "%", value = ConvertValueToDoubleDivided(myReader.GetValue(32).ToString(), 100.0) }; //FLATNESS

                    //BASELINE Info                   
                    measurement.baseline = new Baseline();
                    // BASELINE_ID is parsed as a 14-digit local timestamp and becomes the
                    // baseline's UTC dateTime, so a BASELINE_ID that is not in that form throws
                    // here.
                    measurement.baseline.dateTime = convertAccessDateTimeToUTC(myReader.GetValue(13).ToString()); //BASELINE_ID                    
                    measurement.baseline.description = myReader.GetValue(25).ToString(); //description                        
                    measurement.baseline.temperature = new Temperature { units = "C", value = ConvertValueToDoubleDivided(myReader.GetValue(14).ToString(), 10.0) }; //TEMPERATURE
                    // The gantry angle is taken as stored, without scaling.
                    measurement.baseline.gantryAngle = new GantryAngle { units = "deg", value = ConvertValueToDouble(myReader.GetValue(15).ToString()) }; //GANTRYANGLE
                    measurement.baseline.ssd = new Ssd { units = "cm", value = ConvertValueToInt(myReader.GetValue(17).ToString()) }; //SSD

                    string fieldSize = myReader.GetValue(16).ToString(); //FIELD_SIZE
                    // FIELD_SIZE holds two numbers split at the first comma: "10, 20" gives
                    // fieldSizeX 10 and fieldSizeY 20. With no comma IndexOf returns -1, Substring
                    // throws, and the read stops like any other conversion error.
                    int indexOfSeparator = fieldSize.IndexOf(',');
                    measurement.baseline.fieldSizeX = new FieldSizeX { units = "cm", value = ConvertValueToDouble(fieldSize.Substring(0, indexOfSeparator).Trim()) }; //First element of FIELD_SIZE
                    measurement.baseline.fieldSizeY = new FieldSizeY { units = "cm", value = ConvertValueToDouble(fieldSize.Substring(indexOfSeparator + 1).Trim()) }; //Second element of FIELD_SIZE

                    // Dose rate, dose and both levels are parsed as integers, so text with a
                    // decimal part becomes 0. ACTION_LVL_1 fills actionLevel and ACTION_LVL_2
                    // fills warningLevel.
                    measurement.baseline.doserate = new Doserate { units = "MU/MIN", value = ConvertValueToInt(myReader.GetValue(18).ToString()) }; //DOSERATE
                    measurement.baseline.dose = new Dose { units = "MU", value = ConvertValueToInt(myReader.GetValue(19).ToString()) }; //DOSE
                    measurement.baseline.actionLevel = new ActionLevel { units = "%", value = ConvertValueToInt(myReader.GetValue(20).ToString()) }; //ACTION_LVL_1
                    measurement.baseline.warningLevel = new WarningLevel { units = "%", value = ConvertValueToInt(myReader.GetValue(21).ToString()) }; //ACTION_LVL_2
                    measurement.baseline.axialSymmetry = new AxialSymmetry { units = "%", value = ConvertValueToDoubleDivided(myReader.GetValue(22).ToString(), 100.0) }; //AXSYM
                    measurement.baseline.transSymmetry = new TransSymmetry { units = "%", value = ConvertValueToDoubleDivided(myReader.GetValue(23).ToString(), 100.0) }; //TRSYM
                    measurement.baseline.flatness = new Flatness { units = "%", value = ConvertValueToDoubleDivided(myReader.GetValue(24).ToString(), 100.0) }; //FLATNESS                    

                    // m is the same object already placed in machines, so measurements added after
                    // its first one still show up in the returned list.
                    m.measurements.Add(measurement);

                    if (firstTime)
                    {
                        machines.Add(m);
                        firstTime = false;
                    }
                }
                // The message is set only when the query returned no rows; an empty list is still
                // returned rather than null.
                if (machines.Any() == false && myReader.HasRows == false)
                {
                    Error = "No data found for given device in selected period";
                }
                if (!myReader.IsClosed)
                {
                    myReader.Close();
                    myReader = null;
                }
                Connection.Close();
            }
            catch (Exception e)
            {
                // A failure while reading keeps the Machines built so far, and the method returns
                // them along with this message.
                Error = e.Message;
                Connection.Close();
            }
            return machines;
    }

        /// <summary>
        /// Reads DBVersion.VERSION with invariant-culture parsing, so "2.4" means 2.4 whatever the
        /// machine's culture; with several rows the last one wins. A query error leaves 2.3, while
        /// an unparseable VERSION gives 0 because TryParse writes 0 on failure, and
        /// getDynamicMeasurementResults treats both as the older column layout.
        /// </summary>
        private double getBeamcheckerDatabaseVersion(OleDbConnection connection)
        {
            double beamcheckerDBVersion = 2.3;
            try
            {
                OleDbCommand dbVersioncommand = new OleDbCommand(" SELECT DBVersion.VERSION FROM DBVersion; ", connection);
                OleDbDataReader dbVersionReader = dbVersioncommand.ExecuteReader();
                while (dbVersionReader.Read())
                {
                    double.TryParse(dbVersionReader.GetValue(0).ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out beamcheckerDBVersion);
                }
            }
            catch (Exception)
            {

                beamcheckerDBVersion = 2.3;
            }
          


            return beamcheckerDBVersion;
        }

        /// <summary>
        /// Returns one Machine per room with the day's detector readings for the device, each
        /// paired with its baseline's detector values and ten action levels. Unlike
        /// getMultiMachineMeasurements it has no OMIT filter, leaves the beam type unset, and picks
        /// its action-level columns from the database version. Connection failure returns null;
        /// read failures return a partial list with Error set.
        /// </summary>
        public List<Machine> getDynamicMeasurementResults(string device, DateTime dateFilter)
        {
            OleDbConnection Connection = null;
            try
            {
                Connection = new OleDbConnection(ConnectionParam);
                Connection.Open();
            }
            catch (Exception ex)
            {
                Error = "Unable to connect to database";
                return null;
            }


            // Read on the same open connection before the main query, to choose which action-level
            // columns to select.
            double beamcheckerDBVersion = getBeamcheckerDatabaseVersion(Connection);
            Console.WriteLine(beamcheckerDBVersion);
            DateTime initialDate = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 0, 0, 0);
            DateTime finalDate = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 23, 59, 59);
            List<Machine> machines = new List<Machine>();           
            // Positions 0 to 26 are fixed here; either branch below appends exactly eight columns
            // at 27 to 34, so DATE_TIME and the measurement columns stay at 35 to 42 whichever
            // branch runs.
            string columns = " BeamChecker.ID, BeamChecker.QABC_ID, Energies.ID, Room.ID, Room.ROOM_ID, Room.ROOM_NAME, Room.MACHSERIAL, Room.MACHNAME, Room.MACHTYPE, Room.MACHMAKE, Energies.BEAMTYPE, Energies.BEAMENERGY, BaseLines.ID, BaseLines.BASELINE_ID, BaseLines.PRESSURE, BaseLines.TEMPERATURE, BaseLines.CENTER_RAW, BaseLines.LTP_RTE_RAW, BaseLines.TOP_RAW, BaseLines.RTP_LTE_RAW, BaseLines.BOTTOM_RAW, BaseLines.SSD, BaseLines.DOSERATE, BaseLines.DOSE, BaseLines.DESCRIPTION, BaseLines.ACTION_LVL_1, BaseLines.ACTION_LVL_2, ";
            // Version 2.3 or lower, including the 0 an unparseable version yields, repeats
            // ACTION_LVL_1 and ACTION_LVL_2 four times, so actionLevels three to ten alternate
            // copies of one and two; higher versions read ACTION_LVL_3 to ACTION_LVL_10.
            if (beamcheckerDBVersion <= 2.3)
            {
                columns += " BaseLines.ACTION_LVL_1, BaseLines.ACTION_LVL_2, BaseLines.ACTION_LVL_1, BaseLines.ACTION_LVL_2, BaseLines.ACTION_LVL_1, BaseLines.ACTION_LVL_2, BaseLines.ACTION_LVL_1, BaseLines.ACTION_LVL_2, ";

            }
            else
            {
                columns += " BaseLines.ACTION_LVL_3, BaseLines.ACTION_LVL_4, BaseLines.ACTION_LVL_5, BaseLines.ACTION_LVL_6, BaseLines.ACTION_LVL_7, BaseLines.ACTION_LVL_8, BaseLines.ACTION_LVL_9, BaseLines.ACTION_LVL_10, ";

            }
            columns += " MeasData.DATE_TIME, MeasData.TEMPERATURE, MeasData.PRESSURE, MeasData.CENTER_RAW, MeasData.LTP_RTE_RAW, MeasData.TOP_RAW, MeasData.RTP_LTE_RAW, MeasData.BOTTOM_RAW ";
            // Same joins, parameter binding and day window as getMultiMachineMeasurements, ordered
            // by ROOM_ID so each room's rows arrive together.
            string query = "SELECT " + columns + " FROM MeasData INNER JOIN "
                            + " (BaseLines INNER JOIN "
                            + " (Energies INNER JOIN "
                            + " (Room INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID) "
                            + " ON Energies.ROOM_ID = Room.ROOM_ID) "
                            + " ON BaseLines.ENERGY_ID = Energies.ID) "
                            + " ON MeasData.BASELINE_ID = BaseLines.BASELINE_ID "
                            + " WHERE BeamChecker.QABC_ID = ? "
                            + " AND MeasData.DATE_TIME >= '{0}' "
                            + " AND MeasData.DATE_TIME <= '{1}' "
                            + " ORDER BY BeamChecker.QABC_ID, Room.ROOM_ID, MeasData.DATE_TIME ";
       

            Machine m = null;
            try
            {
                OleDbDataReader myReader = null;
                OleDbCommand AccessCommand = new OleDbCommand(String.Format(query, initialDate.ToString("yyyyMMddHHmmss"), finalDate.ToString("yyyyMMddHHmmss")), Connection);
                AccessCommand.Parameters.AddWithValue("@device", device);
                myReader = AccessCommand.ExecuteReader();

                // Same grouping as getMultiMachineMeasurements: a change in ROOM_ID (index 4)
                // starts a new Machine, which is added to machines after its first measurement.
                int roomId = -111;
                bool firstTime = true;
                while (myReader.Read())
                {
                    if (ConvertValueToInt(myReader.GetValue(4).ToString()) != roomId)
                    {
                        m = new Machine();
                        m.name = myReader.GetValue(1).ToString();
                        m.roomId = myReader.GetValue(4).ToString();
                        m.roomName = myReader.GetValue(5).ToString();
                        m.serial = myReader.GetValue(6).ToString();
                        m.vendor = myReader.GetValue(8).ToString();
                        m.model = myReader.GetValue(9).ToString();
                        roomId = ConvertValueToInt(myReader.GetValue(4).ToString());
                        firstTime = true;
                    }

                    Measurement measurement = new Measurement();

                    measurement.dateTime = convertAccessDateTimeToUTC(myReader.GetValue(35).ToString()); //DATE_TIME
                                                                                                         //BEAM Info
                    measurement.beam = new Beam();
                    measurement.beam.beamId = ConvertValueToInt(myReader.GetValue(2).ToString()); //Energies.ID
                    // Only beamId and energy are set; beamType and units stay null because the
                    // BEAMTYPE column (index 10) is not read here.
                    measurement.beam.energy = ConvertValueToInt(myReader.GetValue(11).ToString()); //BEAMENERGY

                    //Dynamic Data Info
                    measurement.temperature = new Temperature { units = "C", value = ConvertValueToDoubleDivided(myReader.GetValue(36).ToString(), 10.0) }; //TEMPERATURE
                    // Detector values are divided by 100 (12345 becomes 123.45) and carry an empty
                    // unit; LTP_RTE_RAW feeds leftDetector and RTP_LTE_RAW feeds rightDetector.
                    measurement.pressure = new Pressure { units = "mmHg", value = ConvertValueToDoubleDivided(myReader.GetValue(37).ToString(), 10.0) }; //PRESSURE
                    measurement.centerDetector = new CenterDetector { units = "", value = ConvertValueToDoubleDivided(myReader.GetValue(38).ToString(), 100.0) }; 
                    measurement.leftDetector = new LeftDetector { units = "", value = ConvertValueToDoubleDivided(myReader.GetValue(39).ToString(), 100.0) }; 
                    measurement.topDetector = new TopDetector { units = "", value = ConvertValueToDoubleDivided(myReader.GetValue(40).ToString(), 100.0) }; 
                    measurement.rightDetector = new RightDetector { units = "", value = ConvertValueToDoubleDivided(myReader.GetValue(41).ToString(), 100.0) };
                    measurement.bottomDetector = new BottomDetector { units = "", value = ConvertValueToDoubleDivided(myReader.GetValue(42).ToString(), 100.0) }; 

                    //BASELINE Info                   
                    measurement.baseline = new Baseline();
                    measurement.baseline.dateTime = convertAccessDateTimeToUTC(myReader.GetValue(13).ToString()); //BASELINE_ID                    
                    measurement.baseline.description = myReader.GetValue(24).ToString(); //description                        
                    measurement.baseline.pressure = new Pressure { units = "mmHg", value = ConvertValueToDoubleDivided(myReader.GetValue(14).ToString(), 10.0) }; //PRESSURE
                    measurement.baseline.temperature = new Temperature { units = "C", value = ConvertValueToDoubleDivided(myReader.GetValue(15).ToString(), 10.0) }; //TEMPERATURE
                    measurement.baseline.centerDetector = new CenterDetector { units = "", value = ConvertValueToDoubleDivided(myReader.GetValue(16).ToString(), 100.0) }; //CENTER_RAW
                    measurement.baseline.leftDetector = new LeftDetector { units = "", value = ConvertValueToDoubleDivided(myReader.GetValue(17).ToString(), 100.0) }; //LTP_RTE_RAW
                    measurement.baseline.topDetector = new TopDetector { units = "", value = ConvertValueToDoubleDivided(myReader.GetValue(18).ToString(), 100.0) }; //TOP_RAW
                    measurement.baseline.rightDetector = new RightDetector { units = "", value = ConvertValueToDoubleDivided(myReader.GetValue(19).ToString(), 100.0) }; //RTP_LTE_RAW
                    measurement.baseline.bottomDetector = new BottomDetector { units = "", value = ConvertValueToDoubleDivided(myReader.GetValue(20).ToString(), 100.0) }; //BOTTOM_RAW                 
                    measurement.baseline.ssd = new Ssd { units = "cm", value = ConvertValueToInt(myReader.GetValue(21).ToString()) }; //SSD
                    measurement.baseline.doserate = new Doserate { units = "MU/MIN", value = ConvertValueToInt(myReader.GetValue(22).ToString()) }; //DOSERATE
                    measurement.baseline.dose = new Dose { units = "MU", value = ConvertValueToInt(myReader.GetValue(23).ToString()) }; //DOSE


                    // Indexes 25 to 34 map to one through ten in order; what 27 to 34 hold depends
                    // on the version branch above.
                    measurement.baseline.actionLevels = new ActionLevels {
                                                                            one = ConvertValueToInt(myReader.GetValue(25).ToString()),
                                                                            two = ConvertValueToInt(myReader.GetValue(26).ToString()),
                                                                            three = ConvertValueToInt(myReader.GetValue(27).ToString()),
                                                                            four = ConvertValueToInt(myReader.GetValue(28).ToString()),
                                                                            five = ConvertValueToInt(myReader.GetValue(29).ToString()),
                                                                            six = ConvertValueToInt(myReader.GetValue(30).ToString()),
                                                                            seven = ConvertValueToInt(myReader.GetValue(31).ToString()),
                                                                            eight = ConvertValueToInt(myReader.GetValue(32).ToString()),
                                                                            nine = ConvertValueToInt(myReader.GetValue(33).ToString()),
                                                                            ten = ConvertValueToInt(myReader.GetValue(34).ToString())
                    };

                    m.measurements.Add(measurement);

                    if (firstTime)
                    {
                        machines.Add(m);
                        firstTime = false;
                    }
                }
                if (machines.Any() == false && myReader.HasRows == false)
                {
                    Error = "No data found for given device in selected period";
                }
                if (!myReader.IsClosed)
                {
                    myReader.Close();
                    myReader = null;
                }
                Connection.Close();
            }
            catch (Exception e)
            {
                Error = e.Message;
                Connection.Close();
            }
            return machines;
        }

        /// <summary>
        /// Lists the device's rooms, each with its photon and electron energies, ordered by ROOM_ID
        /// then Energies.ID. Returns null with Error set if the connection cannot be opened, and an
        /// empty or partial list with Error set if nothing matches or a row fails to convert.
        /// </summary>
        public List<Room> getRoomsAndEnergies(string device)
        {
            List<Room> lstRooms = new List<Room>();
            // Positions read below: 3 is ROOM_ID, 4 ROOM_NAME, 7 BEAMTYPE and 8 BEAMENERGY.
            string columns = " BeamChecker.ID, BeamChecker.QABC_ID, Room.ID, Room.ROOM_ID, Room.ROOM_NAME, Energies.ID, Energies.ROOM_ID, Energies.BEAMTYPE, Energies.BEAMENERGY ";

            string query = "SELECT " + columns + " FROM Energies INNER JOIN "
                            + " (Room INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID) "
                            + " ON Energies.ROOM_ID = Room.ROOM_ID WHERE BeamChecker.QABC_ID = ? "
                            + " ORDER BY Room.ROOM_ID, Energies.ID ";                   

            //Get machine, energy type and energies available for the selected device on the Access file
            OleDbConnection Connection = null;
            try
            {
                Connection = new OleDbConnection(ConnectionParam);
                Connection.Open();
            }
            catch (Exception ex)
            {
                WriteToLog("Unable to connect to database", ex.ToString());
                Error = "Unable to connect to database";
                return null;
            }

            try
            {
                OleDbDataReader myReader = null;
                OleDbCommand AccessCommand = new OleDbCommand(query, Connection);
                AccessCommand.Parameters.AddWithValue("@device", device);
                myReader = AccessCommand.ExecuteReader();
                int roomId = -111;

                // Placeholder that the first row replaces, since its ROOM_ID differs from -111;
                // each later row either joins this room or starts a new one.
                Room room = new Room();
                // Rows are consumed one result set at a time, with NextResult moving on after each
                // set is read.
                while (myReader.HasRows)
                {
                    while (myReader.Read())
                    {
                        Energy energy = new Energy();
                        // Type strings here are lower case, unlike beamType in the measurement
                        // methods; a null BEAMTYPE makes the cast throw and stops the read.
                        if ((bool)myReader.GetValue(7))
                        {
                            energy.type = "photon";
                        }
                        else
                        {
                            energy.type = "electron";
                        }

                        energy.energy = ConvertValueToDouble(myReader.GetValue(8).ToString());

                        // Rows of one room arrive together because of the ORDER BY, so comparing
                        // with the previous row's room is enough. Example: rooms 1, 1, 2 give room
                        // 1 with two energies and room 2 with one.
                        if (ConvertValueToInt(myReader.GetValue(3).ToString()) == roomId)
                        {
                            room.energies.Add(energy);
                        }
                        else
                        {
                            room = new Room();
                            room.roomId = myReader.GetValue(3).ToString();
                            room.roomName = myReader.GetValue(4).ToString();
                            room.energies.Add(energy);
                            // The room enters the list as soon as it is created; its later
                            // energies are added through the same reference.
                            lstRooms.Add(room);
                            roomId = ConvertValueToInt(myReader.GetValue(3).ToString());
                        }
                    }
                    myReader.NextResult();
                }

                // An unknown device leaves the list empty and sets this message, and the empty
                // list is returned.
                if (lstRooms.Any() == false && myReader.HasRows == false)
                {
                    Error = "No data found for given device in selected period";
                }

                if (!myReader.IsClosed)
                {
                    myReader.Close();
                    myReader = null;
                }
                Connection.Close();
            }
            catch (Exception e)
            {
                Error = e.Message;
                Connection.Close();
            }

            return lstRooms;
        }

        /// <summary>
        /// Lists the device's rooms with energies whose BEAMENERGY is at least 200, each energy
        /// tagged with its ID and the description of its latest baseline, the one with the greatest
        /// BASELINE_ID. Energy types are not set. Error handling matches getRoomsAndEnergies, and
        /// read errors are also printed to the console.
        /// </summary>
        public List<Room> getDynamicDeliveryRooms(string device)
        {
            List<Room> lstRooms = new List<Room>();
            string columns = " BeamChecker.ID, BeamChecker.QABC_ID, Room.ID, Room.ROOM_ID, Room.ROOM_NAME, Energies.ID, Energies.ROOM_ID, Energies.BEAMTYPE, Energies.BEAMENERGY, BaseLines.DESCRIPTION ";
            // Joins each energy to its baselines and keeps only the baseline row chosen by the TOP
            // 1 subquery; if an energy still yields more than one row, the loop below keeps only
            // the first.
            string query = "SELECT " + columns + " FROM ((Energies "
                            + " INNER JOIN Room ON Energies.ROOM_ID = Room.ROOM_ID) "
                            + " INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID) "
                            + " INNER JOIN BaseLines ON BaseLines.ENERGY_ID = Energies.ID "
                            + " WHERE BeamChecker.QABC_ID = ? "
                            + " AND Energies.BEAMENERGY >= 200 "
                            + " AND BaseLines.ID in (SELECT TOP 1 BaseLines.ID FROM BaseLines WHERE Baselines.ENERGY_ID = Energies.ID order by BaseLines.BASELINE_ID DESC ) " //Get most recent baseline only
                            + " ORDER BY Room.ROOM_ID, Energies.ID ";

            //Get machine, energy type and energies available for the selected device on the Access file
            OleDbConnection Connection = null;
            try
            {
                Connection = new OleDbConnection(ConnectionParam);
                Connection.Open();
            }
            catch (Exception ex)
            {
                WriteToLog("Unable to connect to database", ex.ToString());
                Error = "Unable to connect to database";
                return null;
            }

            try
            {
                OleDbDataReader myReader = null;
                OleDbCommand AccessCommand = new OleDbCommand(query, Connection);
                AccessCommand.Parameters.AddWithValue("@device", device);
                myReader = AccessCommand.ExecuteReader();
                int roomId = -111;
                // Energy ID of the previous row, used to skip a repeat of the same energy within a
                // room.
                int energyId = -111;
                Room room = new Room();
                while (myReader.HasRows)
                {
                    while (myReader.Read())
                    {
                        int baselineEnergyId = ConvertValueToInt(myReader.GetValue(5).ToString());
                        Energy energy = new Energy();
                        energy.energy = ConvertValueToDouble(myReader.GetValue(8).ToString());
                        energy.description = myReader.GetValue(9).ToString();
                        energy.energyId = baselineEnergyId;

                        // Within one room a row is added only if its energy ID differs from the
                        // previous row's. Example: (room 1, energy 5), (room 1, energy 5), (room
                        // 1, energy 7), (room 2, energy 9) gives room 1 with energies 5 and 7, and
                        // room 2 with 9.
                        if (ConvertValueToInt(myReader.GetValue(3).ToString()) == roomId)
                        {
                            if (baselineEnergyId != energyId)
                            {
                                room.energies.Add(energy);
                            }
                        }
                        else
                        {
                            room = new Room();
                            room.roomId = myReader.GetValue(3).ToString();
                            room.roomName = myReader.GetValue(4).ToString();
                            room.energies.Add(energy);
                            lstRooms.Add(room);
                            roomId = ConvertValueToInt(myReader.GetValue(3).ToString());
                        }

                        // Updated on every row, including skipped repeats and the first row of a
                        // room.
                        energyId = baselineEnergyId;
                    }
                    myReader.NextResult();
                }

                if (lstRooms.Any() == false && myReader.HasRows == false)
                {
                    Error = "No data found for given device in selected period";
                }

                if (!myReader.IsClosed)
                {
                    myReader.Close();
                    myReader = null;
                }

                Connection.Close();

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.ToString());
                Error = ex.Message;
                Connection.Close();
            }

            return lstRooms;
        }

        /// <summary>
        /// Expects at least 14 digits laid out as yyyyMMddHHmmss and reads them as local time on
        /// the machine running this code, then converts to UTC. Example: at UTC+02:00 a stored
        /// 10:30:00 comes out as 08:30:00Z. Shorter or non-numeric input throws, which the calling
        /// loops catch and report through Error.
        /// </summary>
        private string convertAccessDateTimeToUTC(string dateTime)
        {
            DateTime date = new DateTime(int.Parse(dateTime.Substring(0, 4)), int.Parse(dateTime.Substring(4, 2)), int.Parse(dateTime.Substring(6, 2)), int.Parse(dateTime.Substring(8, 2)), int.Parse(dateTime.Substring(10, 2)), int.Parse(dateTime.Substring(12, 2)), DateTimeKind.Local);
            date = date.ToUniversalTime();
            // T and Z are written as literal characters; the Z marks the converted value as UTC.
            return date.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// Parses with any number style and the current culture; a null cell arrives as an empty
        /// string and, like other unparseable text, yields 0.
        /// </summary>
        private double ConvertValueToDouble(string data)
        {
            double n;
            double.TryParse(data, NumberStyles.Any, CultureInfo.CurrentCulture, out n);
            return n;
        }

        /// <summary>
        /// Same parsing as ConvertValueToDouble, then divides: ("215", 10.0) gives 21.5, and
        /// unparseable text gives 0.
        /// </summary>
        private double ConvertValueToDoubleDivided(string data, double divider)
        {
            double n;
            double.TryParse(data, NumberStyles.Any, CultureInfo.CurrentCulture, out n);
            return n / divider;
        }

        /// <summary>
        /// Parses whole numbers only, so "12.5", an empty string or a value outside int range all
        /// give 0.
        /// </summary>
        private static int ConvertValueToInt(string data)
        {
            int n;
            int.TryParse(data, out n);
            return n;
        }

        /// <summary>
        /// Appends one line "[UTC time] msg.exception" to log.txt and never throws; a write failure
        /// is only printed to the console.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string time = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(time + msg + "." + exception);
                File.AppendAllText(projectFilePath + "log.txt", sb.ToString());
                sb.Clear();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while appending to log file. " + ex.ToString());
            }
        }
    }
}
