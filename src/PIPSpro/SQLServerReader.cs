/*
 * Reads PIPSpro quality-assurance results from SQL Server through a connection string built once
 * in the constructor. Each query method opens its own connection in a using block, runs one
 * parameterized SELECT, and maps every row by column position into the result classes. The SELECT
 * is limited either to one linac and an inclusive date range or to active machines. A failure sets
 * the shared Error text: the three result readers then return whatever rows they had already
 * collected, getMachines rethrows, and CheckConnection returns false. Callers read Error after a
 * call to learn of failures that did not throw.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace AllaLix.PIPSpro
{
    class SQLServerReader
    {
        private string ConnectionParam { get; set; }
        /// <summary>
        /// Holds the most recent failure message from any method; the handler reads it after calls
        /// to detect failures that the readers caught themselves.
        /// </summary>
        public String Error { get; set; }

        public SQLServerReader(string dbURI, string dbName, string dbUser, string dbPassword, string trustedConnection)
        {
            // Build connection string for SQLServer
            // Check if user name is provided to set windows secure login as default
            if (dbUser != "" || dbPassword != "")
            {
                // If either credential is non-empty, both are written, so user "qa" with an empty
                // password gives "User ID=qa;Password=;".
                this.ConnectionParam = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", dbURI, dbName, dbUser, dbPassword);
            }
            else {
                // With no credentials, only the server and the catalog are set.
                this.ConnectionParam = string.Format("Data Source={0};Initial Catalog={1};", dbURI, dbName);
            }
            if (trustedConnection != "")
            {
                // The flag is appended as given, so "true" adds "Integrated Security=true;", which
                // makes SqlClient use Windows authentication instead of any User ID and Password.
                this.ConnectionParam = ConnectionParam + string.Format("Integrated Security={0};", trustedConnection);
            }
        }
        /// <summary>
        /// Each matching row yields at most one coincidence entry plus up to eight per-image
        /// coordinate entries, all sharing the row's ID and creation time.
        /// </summary>
        public StereotacticResult getStereotacticResult(int linacID, DateTime startDate, DateTime endDate)
        {
            StereotacticResult dailySQLResult = new StereotacticResult();

            try
            {
                // open connection to database using current connection details
                using (var connection = new SqlConnection(this.ConnectionParam))
                {
                    connection.Open();
                    // A new connection is opened for each call and closed when the using block
                    // ends, so nothing is held between calls.
                    SqlCommand command = new SqlCommand(
                        "SELECT " +
                        "[StereoResultID]," +
                        "[uLinacID]," +
                        "[UserID]," +
                        "[dX]," +
                        "[dY]," +
                        "[dZ]," +
                        "[Gantry1]," +
                        "[Couch1]," +
                        "[dU1]," +
                        "[dV1]," +
                        "[Gantry2]," +
                        "[Couch2]," +
                        "[dU2]," +
                        "[dV2]," +
                        "[Gantry3]," +
                        "[Couch3]," +
                        "[dU3]," +
                        "[dV3]," +
                        "[Gantry4]," +
                        "[Couch4]," +
                        "[dU4]," +
                        "[dV4]," +
                        "[Gantry5]," +
                        "[Couch5]," +
                        "[dU5]," +
                        "[dV5]," +
                        "[Gantry6]," +
                        "[Couch6]," +
                        "[dU6]," +
                        "[dV6]," +
                        "[Gantry7]," +
                        "[Couch7]," +
                        "[dU7]," +
                        "[dV7]," +
                        "[Gantry8]," +
                        "[Couch8]," +
                        "[dU8]," +
                        "[dV8]," +
                        "[CreatedDate]," +
                        "[HideOnChart]," +
                        "[Active] " +
                        "FROM [dbo].[StereoResults] " +
                        "WHERE uLinacID = @Linac AND CreatedDate >= @StartDate AND CreatedDate <= @EndDate AND Active = 1", connection);
                    // The linac and the dates are bound as parameters rather than spliced into the
                    // SQL text; the handler passes a whole-day window.
                    command.Parameters.Add(new SqlParameter("Linac", linacID));
                    command.Parameters.Add(new SqlParameter("StartDate", startDate));
                    command.Parameters.Add(new SqlParameter("EndDate", endDate));

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // GetInt64 requires bigint columns; any other SQL type throws, which
                            // ends reading in the catch below.
                            long resultID = reader.GetInt64(0);
                            long linac = reader.GetInt64(1);

                            // Column 38 is CreatedDate, which follows the ID, linac and user
                            // columns, dX to dZ, and eight four-column image blocks.
                            DateTime dateTime = reader.GetDateTime(38);
                            // A NULL dX means no coincidence was recorded, so no coincidence entry
                            // is added for this row.
                            if (!reader.IsDBNull(3))
                            {
                                CoincidenceResult coin = new CoincidenceResult(dateTime, reader.GetDouble(3), reader.GetDouble(4), reader.GetDouble(5));
                                coin.resultID = resultID;
                                dailySQLResult.coincidence.Add(coin);
                            }

                            int imgIndex = 1;
                            // Steps through the eight image blocks at columns 6, 10, ... 34; the
                            // block starting at column i holds gantry, couch, dU and dV at i to
                            // i+3, so block 2 starts at column 10 with Gantry2.
                            for (int i = 6; i <= 34; i = i + 4)
                            {
                                // A NULL gantry angle marks an unused image block, which is
                                // skipped.
                                if (!reader.IsDBNull(i))
                                {
                                    // The columns are passed as dU, dV, couch, gantry to match the
                                    // constructor, not in column order.
                                    CoincidenceResultImageCoords cResult = new CoincidenceResultImageCoords(dateTime, reader.GetDouble(i + 2), reader.GetDouble(i + 3), reader.GetDouble(i + 1), reader.GetDouble(i));
                                    cResult.resultID = resultID;
                                    cResult.imgIndex = imgIndex;
                                    dailySQLResult.coincidenceImageCoords.Add(cResult);
                                }
                                // The counter also advances for skipped blocks, so imgIndex always
                                // equals the block number: with Gantry2 NULL, the Gantry3 entry
                                // still gets 3.
                                imgIndex++;
                            }
                            Console.WriteLine("Reading " + reader.GetInt64(0));

                        }
                    }

                }
            }
            catch (Exception exception)
            {
                // Entries added before the failure stay in the returned result, and the message is
                // left in Error for the caller.
                this.Error = "Problem occurred while reading from PIPSpro database [" + exception.Message + "]";
                Console.WriteLine(this.Error);
            }
            return dailySQLResult;
        }

        /// <summary>
        /// Maps each non-archived radiation/light-field row in the window to one
        /// RadiationLightResult.
        /// </summary>
        public List<RadiationLightResult> getRadiationLightFieldResult(int linacID, DateTime startDate, DateTime endDate)
        {
            List<RadiationLightResult> photRes = new List<RadiationLightResult>();
            try
            {
                using (var connection = new SqlConnection(this.ConnectionParam))
                {
                    connection.Open();
                    string queryString = "SELECT " +
                    "[ID]," +
                    "[UserID]," +
                    "[LinacID]," +
                    "[CreatedDate]," +
                    "[ImgName]," +
                    "[IsAdvanceResult]," +
                    "[ES]," +
                    "[Offset]," +
                    "[SA]," +
                    "[MarkerTH]," +
                    "[PhantomDimenX]," +
                    "[PhantomDimenY]," +
                    "[PhantomArea]," +
                    "[FieldDimenX]," +
                    "[FieldDimenY]," +
                    "[FieldArea]," +
                    "[FieldRotation]," +
                    "[JawPositionLf]," +
                    "[JawPositionRt]," +
                    "[JawPositionTp]," +
                    "[JawPositionBt]," +
                    "[RadLightDispX]," +
                    "[RadLightDispY]," +
                    "[RadCxDispX]," +
                    "[RadCxDispY]," +
                    "[LightFldCxDispX]," +
                    "[LightFldCxDispY]," +
                    "[Comment]," +
                    "[DoNotChart]," +
                    "[Archived] " +
                    "FROM [dbo].[tbl_RadiationLightField] " +
                    "WHERE LinacID = @Linac AND CreatedDate >= @StartDate AND CreatedDate <= @EndDate AND Archived = 0";
                    SqlCommand command = new SqlCommand(queryString, connection);
                    command.Parameters.Add(new SqlParameter("Linac", linacID));
                    command.Parameters.Add(new SqlParameter("StartDate", startDate));
                    command.Parameters.Add(new SqlParameter("EndDate", endDate));

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            RadiationLightResult res = new RadiationLightResult();

                            long resultID = reader.GetInt64(0);
                            // Reads are positional, with 0 as ID, 3 as CreatedDate and 4 as
                            // ImgName, so reordering the SELECT list shifts every index below.
                            DateTime dateTime = reader.GetDateTime(3);
                            String imgName = reader.GetString(4);

                            res.resultID = resultID;
                            res.dateTime = dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
                            res.imageName = imgName;

                            // IsAdvanceResult is read with GetBoolean, so it must be a bit column.
                            res.isAdvancedResult = reader.GetBoolean(5);                                    
                            // Columns 6 to 9 (ES, Offset, SA, MarkerTH) are not mapped, and
                            // columns 10 to 26 map in order onto the dimension, jaw and
                            // displacement values. A NULL in any of them makes GetDouble throw,
                            // which ends the loop in the catch with the earlier rows kept.
                            res.phantomDimensionX = reader.GetDouble(10);
                            res.phantomDimensionY = reader.GetDouble(11);
                            res.phantomArea = reader.GetDouble(12);
                            res.fieldDimensionX = reader.GetDouble(13);
                            res.fieldDimensionY = reader.GetDouble(14);
                            res.fieldArea = reader.GetDouble(15);
                            res.fieldRotation = reader.GetDouble(16);
                            res.jawPositionLeft = reader.GetDouble(17);
                            res.jawPositionRight = reader.GetDouble(18);
                            res.jawPositionTop = reader.GetDouble(19);
                            res.jawPositionBottom = reader.GetDouble(20);
                            res.radLightDisplacementX = reader.GetDouble(21);
                            res.radLightDisplacementY = reader.GetDouble(22);
                            res.radCenterDisplacementX = reader.GetDouble(23);
                            res.radCenterDisplacementY = reader.GetDouble(24);
                            res.lightFieldCenterDisplacementX = reader.GetDouble(25);
                            res.lightFieldCenterDisplacementY = reader.GetDouble(26);                                    
                            photRes.Add(res);
                            Console.WriteLine("Reading " + reader.GetInt64(0));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                this.Error = "Problem occurred while reading from PIPSpro database [" + exception.Message + "]";
                Console.WriteLine(this.Error);
            }
            return photRes;
        }

        /// <summary>
        /// Maps each non-archived starshot row in the window to one StarshotResult, whose
        /// constructor turns the image and angle codes into labels.
        /// </summary>
        public List<StarshotResult> getStarshotResults(int linacID, DateTime startDate, DateTime endDate)
        {
            List<StarshotResult> starshotRes = new List<StarshotResult>();
            try
            {
                using (var connection = new SqlConnection(this.ConnectionParam))
                {
                    connection.Open();
                    string queryString = "SELECT " +
                    "[ID]," +
                    "[UserID]," +
                    "[LinacID]," +
                    "[CreatedDate]," +
                    "[ImgName]," +
                    "[ImageType]," +
                    "[AngleType]," +
                    "[IsManualCalc]," +
                    "[MinRadius]," +
                    "[CenterOfDisp]," +
                    "[Archived]  " +
                    "FROM [dbo].[tbl_StarShot] " +
                    "WHERE LinacID = @Linac AND CreatedDate >= @StartDate AND CreatedDate <= @EndDate AND Archived = 0 ";

                    SqlCommand command = new SqlCommand(queryString, connection);
                    Console.WriteLine("Starshot query " + command.ToString());

                    command.Parameters.Add(new SqlParameter("Linac", linacID));
                    command.Parameters.Add(new SqlParameter("StartDate", startDate));
                    command.Parameters.Add(new SqlParameter("EndDate", endDate));
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {                                    
                            long resultID = reader.GetInt64(0);
                            long linacId = reader.GetInt64(2);
                            DateTime dateTime = reader.GetDateTime(3);
                            Console.WriteLine("Result star " + resultID);

                            // ImageType and AngleType are read as 32-bit ints; the StarshotResult
                            // constructor interprets the codes.
                            int imageType = reader.GetInt32(5);
                            int angleType = reader.GetInt32(6);

                            // Column 4 is ImgName and column 8 is MinRadius; UserID, IsManualCalc
                            // and CenterOfDisp are selected but not mapped.
                            StarshotResult starRes = new StarshotResult(dateTime, reader.GetString(4), reader.GetDouble(8), imageType, angleType);
                            starRes.resultID = resultID;

                            starshotRes.Add(starRes);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                this.Error = "Problem occurred while reading from PIPSpro database [" + exception.Message + "]";
                Console.WriteLine(this.Error);
            }
            return starshotRes;
        }

        /// <summary>
        /// Lists active linacs joined to their active department through Linacs.CenterID =
        /// Departments.uDeptID; DISTINCT drops rows that repeat across all four selected columns.
        /// </summary>
        public List<Machine> getMachines() {
            List<Machine> machines = new List<Machine>();
            try
            {
                using (var connection = new SqlConnection(this.ConnectionParam))
                {
                    connection.Open();

                    string queryString = "SELECT DISTINCT [uLinacId], [LinacID], [DeptID], [DepartmentName] " +
                    "FROM [SISoftware].[dbo].[Linacs] L " +
                    "INNER JOIN [SISoftware].[dbo].[Departments] D ON (L.CenterID = D.uDeptID) " +
                    "WHERE L.Active = 1 AND D.Active = 1";
                    SqlCommand command = new SqlCommand(queryString, connection);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read()) {
                            Machine machine = new Machine();
                            // ID comes from uLinacId as decimal text, so 7 gives "7". name is the
                            // LinacID column and department is the DepartmentName column, while
                            // DeptID is not mapped and division stays null.
                            machine.ID = (reader.GetInt64(0).ToString()) ?? "";
                            machine.name = reader.GetString(1);
                            machine.department = reader.GetString(3);
                            machines.Add(machine);
                        }
                    }
                }
            }catch (Exception exception) {
                this.Error = "Problem occurred while reading from PIPSpro database [" + exception.Message + "]";
                Console.WriteLine(this.Error);

                // Unlike the result readers, this method rethrows the failure with the Error text,
                // so the caller's catch reports it and no partial list is returned.
                throw new Exception(this.Error);
            }
            return machines;
        }

        /// <summary>
        /// Only tests that a connection can be opened with the current connection string; no query
        /// runs.
        /// </summary>
        public Boolean CheckConnection() {
          
            
            try
            {
                using (var connection = new SqlConnection(this.ConnectionParam))
                {
                    connection.Open();

                    // Returning inside the using block still disposes the connection before the
                    // value reaches the caller.
                    return true;
                }
            }
            catch (Exception exception)
            {
                this.Error = "Problem occurred while reading from PIPSpro database [" + exception.Message + "]";
                Console.WriteLine(this.Error);
                return false;
            }
        }
    }
}
