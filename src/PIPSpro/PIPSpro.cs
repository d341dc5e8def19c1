/*
 * Result and response classes that the PIPSpro handler serializes to JSON. Constructors create the
 * lists up front, so a query with no rows still serializes as an empty array rather than null.
 * Result classes with constructors derive their other values there: a formatted date string, text
 * labels for numeric codes, a diameter or a rounded distance. Their private setters mean the
 * measured values can only be set through the constructor, and the reader assigns resultID and
 * imgIndex afterwards.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using Newtonsoft.Json;
using SocketIOClient;

namespace AllaLix.PIPSpro
{
    public class DataResponse{
        public String dateTime { get;set;}
        public Machine machine { get;set;}
        public String errorCode { get; set; }
        public String schemaVersion { get; set; }
        /// <summary>
        /// No default is created here, so it stays null until the handler assigns the reader's
        /// result.
        /// </summary>
        public StereotacticResult stereotacticResult { get; set; }
        public List<RadiationLightResult> radLightResult { get; set; }
        public List<StarshotResult> starshotResult { get; set; }

        public DataResponse()
        {
            this.radLightResult = new List<RadiationLightResult>();
            this.starshotResult = new List<StarshotResult>();
        }
    }


    public class StereotacticResult
    {
        /// <summary>
        /// These are public fields rather than properties; Json.NET serializes both.
        /// </summary>
        public List<CoincidenceResult> coincidence;
        public List<CoincidenceResultImageCoords> coincidenceImageCoords;

        public StereotacticResult()
        {
            this.coincidence = new List<CoincidenceResult>();
            this.coincidenceImageCoords = new List<CoincidenceResultImageCoords>();
        }
    }

    public class StarshotResult
     {
        public long resultID { get; set; }
        public string dateTime { get; private set; }
        public string imageName { get; private set; }
        public double minRadius { get; private set; }
        public double minDiameter { get; private set; }
        //image mean hybrid or standard image
        public string type { get; private set; }
        public String angleType { get; private set; }

        public StarshotResult( DateTime date,  string imageName,  double minRadius,  int imageType,  int angleType)
        {
            this.minRadius = minRadius;
            // Derived from the radius, so 1.25 gives 2.5.
            this.minDiameter = minRadius * 2;
            // The T and Z are literal characters of the pattern, and the DateTime is written as
            // read, with no time-zone conversion.
            this.dateTime = date.ToString("yyyy-MM-ddTHH:mm:ssZ");
            this.imageName = imageName;
            // Image code 2 is labelled standard and 1 hybrid; any other code leaves type null.
            if (imageType == 2)
            {
                this.type = "standard";
            }else if(imageType == 1)
            {
                this.type = "hybrid";
            }


            // Angle code 1, 2 or 3 gives collimator, couch or gantry; any other code leaves
            // angleType null.
            if (angleType == 1)
            {
                this.angleType = "collimator";
            }
            
            else if (angleType == 2)
            {
                this.angleType = "couch";
            }
            else if (angleType == 3)
            {
                this.angleType = "gantry";
            }



        }
    }


    public class CoincidenceResult
    {
        public long resultID { get; set; }
        public String dateTime { get; set; }
        public double dX { get; private set; }
        public double dY { get; private set; }
        public double dZ { get; private set; }
        public double magnitude { get; private set; }

        public CoincidenceResult(DateTime date, double dX, double dY,  double dZ)
        {
            this.dateTime = date.ToString("yyyy-MM-ddTHH:mm:ssZ");
            this.dX = dX;
            this.dY = dY;
            this.dZ = dZ;
            // The length of the (dX, dY, dZ) offset, rounded to two decimals: 0.3, 0.4 and 1.2
            // give sqrt(1.69) = 1.3.
            this.magnitude = Math.Round(Math.Sqrt(dX * dX + dY * dY + dZ * dZ), 2);
        }
    }


    public class CoincidenceResultImageCoords
    {
        public long resultID { get; set; }
        /// <summary>
        /// The 1-based position of the image block the reader took these values from.
        /// </summary>
        public int imgIndex { get; set; }
        public String dateTime { get; set; }
        public double dU { get; private set; }
        public double dV { get; private set; }
       
        public double couchAngle { get; private set; }
        public double gantryAngle { get; private set; }

        /// <summary>
        /// The parameter order is dU, dV, couch, gantry, which differs from the order in which the
        /// reader's columns lie.
        /// </summary>
        public CoincidenceResultImageCoords(DateTime date, double dU, double dV, double couchAngle, double gantryAngle)
        {
            this.dateTime = date.ToString("yyyy-MM-ddTHH:mm:ssZ");
            this.dU = dU;
            this.dV = dV;
            this.couchAngle = couchAngle;
            this.gantryAngle = gantryAngle;
        }
    }

    /// <summary>
    /// Radiation/ Light Field Result Class. The JSON serialized class
    /// can be stored in the client database.
    /// </summary>
    public class RadiationLightResult
    {
        /// <summary>
        /// Every value is copied straight from one database row by the reader; none is derived
        /// here.
        /// </summary>
        public long resultID { get; set; }
        public String imageName { get; set; }
            
        public String dateTime { get; set; }
        public Boolean isAdvancedResult { get; set; }

        //image details
        public double phantomDimensionX { get; set; }
        public double phantomDimensionY { get; set; }
        public double phantomArea { get; set; }

        public double fieldDimensionX { get; set; }
        public double fieldDimensionY { get; set; }
        public double fieldArea { get; set; }
        public double fieldRotation { get; set; }

        public double jawPositionLeft { get; set; }
        public double jawPositionRight { get; set; }
        public double jawPositionTop { get; set; }
        public double jawPositionBottom { get; set; }

        //rad light field disagreements
        public double radLightDisplacementX { get; set; }
        public double radLightDisplacementY { get; set; }

        //rad light center relative to phantom center
        public double radCenterDisplacementX { get; set; }
        public double radCenterDisplacementY { get; set; }

        //light field center relative to phantom center
        public double lightFieldCenterDisplacementX { get; set; }
        public double lightFieldCenterDisplacementY { get; set; }


    }

    public class MachineResponse
    {
        public String dateTime { get; set; }
        public List<Machine> machines { get; set; }
        public String errorCode { get; set; }

        public MachineResponse()
        {
            this.machines = new List<Machine>();
        }
    }

    public class Machine
    {
        /// <summary>
        /// Holds the numeric linac key as text, so 7 becomes "7".
        /// </summary>
        public string ID { get; set; }
        public string name { get; set; }
    
        public  string department { get; set; }
        public string division { get; set; }
    }
}
