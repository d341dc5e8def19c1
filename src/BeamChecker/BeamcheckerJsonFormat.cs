/*
 * Defines the data shapes for device results: a JsonResponse holds Machines, each Machine holds
 * Measurements, and each Measurement carries a Beam, its own readings and the Baseline it is
 * compared to. Readings are small classes pairing a unit label with a value, a double for measured
 * quantities and an int for settings such as SSD, dose and levels. AccessReader fills only the
 * readings its query covers, so either the constancy, symmetry and flatness set or the five
 * detector readings stay null.
 */
using System.Collections.Generic;

namespace AllaLix.BeamChecker
{
    /// <summary>
    /// Envelope with request and response IDs, a timestamp string, the Machine list and an error
    /// code.
    /// </summary>
    public class JsonResponse
    {
        public int responseId { get; set; }
        public string dateTime { get; set; }
        public int requestId { get; set; }
        public List<Machine> machines { get; set; }
        public string errorCode { get; set; }

    }

    /// <summary>
    /// One room of a device, with its identifying text and the measurements taken there.
    /// </summary>
    public class Machine
    {
        public string name { get; set; }
        public string roomId { get; set; }
        public string roomName { get; set; }
        public string serial { get; set; }
        public string vendor { get; set; }
        public string model { get; set; }
        public List<Measurement> measurements { get; set; }

        /// <summary>
        /// measurements starts as an empty list, so AccessReader can call Add on a new Machine
        /// without a null check.
        /// </summary>
        public Machine()
        {
            measurements = new List<Measurement>();
        }
    }

    /// <summary>
    /// Both reading sets are references that may stay null: the multi-machine query sets constancy,
    /// the symmetries and flatness, and the dynamic query sets the five detectors.
    /// </summary>
    public class Measurement
    {
        /// <summary>
        /// UTC timestamp text in yyyy-MM-ddTHH:mm:ssZ form, as produced by AccessReader.
        /// </summary>
        public string dateTime { get; set; }
        public Beam beam { get; set; }
        public Temperature temperature { get; set; }
        public Pressure pressure { get; set; }
        public Constancy constancy { get; set; }
        public AxialSymmetry axialSymmetry { get; set; }
        public TransSymmetry transSymmetry { get; set; }
        public Flatness flatness { get; set; }

        public CenterDetector centerDetector { get; set; }
        public LeftDetector leftDetector { get; set; }
        public TopDetector topDetector { get; set; }
        public RightDetector rightDetector { get; set; }
        public BottomDetector bottomDetector { get; set; }


        public Baseline baseline { get; set; }
    }

    /// <summary>
    /// Reference values a Measurement is compared against. The multi-machine query fills
    /// actionLevel and warningLevel from the first two action-level columns, while the dynamic
    /// query fills the ten-value actionLevels; the unused ones stay null.
    /// </summary>
    public class Baseline
    {
        public string dateTime { get; set; }
        public Pressure pressure { get; set; }
        public Temperature temperature { get; set; }
        public GantryAngle gantryAngle { get; set; }
        public FieldSizeX fieldSizeX { get; set; }
        public FieldSizeY fieldSizeY { get; set; }
        public Ssd ssd { get; set; }
        public Doserate doserate { get; set; }
        public Dose dose { get; set; }
        public WarningLevel warningLevel { get; set; }
        public ActionLevel actionLevel { get; set; }
        public ActionLevels actionLevels { get; set; }
        public AxialSymmetry axialSymmetry { get; set; }
        public TransSymmetry transSymmetry { get; set; }
        public Flatness flatness { get; set; }

        public CenterDetector centerDetector { get; set; }
        public LeftDetector leftDetector { get; set; }
        public TopDetector topDetector { get; set; }
        public RightDetector rightDetector { get; set; }
        public BottomDetector bottomDetector { get; set; }
        public string description { get; set; }
    }

    /// <summary>
    /// energy is an int, so AccessReader reads stored text with a decimal part as 0.
    /// </summary>
    public class Beam
    {
        public int beamId { get; set; }
        public string beamType { get; set; }
        public string units { get; set; }
        public int energy { get; set; }
    }

    /// <summary>
    /// Each reading class pairs a unit label with a number, for example units "C" and value 21.5
    /// for a temperature.
    /// </summary>
    public class Temperature
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class Pressure
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class Constancy
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class AxialSymmetry
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class TransSymmetry
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class Flatness
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class GantryAngle
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class FieldSizeX
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class FieldSizeY
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class RightDetector
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class BottomDetector
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class LeftDetector
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class TopDetector
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    public class CenterDetector
    {
        public string units { get; set; }
        public double value { get; set; }
    }

    /// <summary>
    /// Ssd, Doserate, Dose and WarningLevel hold int values, parsed as whole numbers.
    /// </summary>
    public class Ssd
    {
        public string units { get; set; }
        public int value { get; set; }
    }

    public class Doserate
    {
        public string units { get; set; }
        public int value { get; set; }
    }

    public class Dose
    {
        public string units { get; set; }
        public int value { get; set; }
    }

    public class WarningLevel
    {
        public string units { get; set; }
        public int value { get; set; }
    }

    /// <summary>
    /// Ten action levels in column order; with database version 2.3 or lower, three to ten repeat
    /// one and two alternately.
    /// </summary>
    public class ActionLevels
    {
        public int one { get; set; }
        public int two { get; set; }
        public int three { get; set; }
        public int four { get; set; }
        public int five { get; set; }
        public int six { get; set; }
        public int seven { get; set; }
        public int eight { get; set; }
        public int nine { get; set; }
        public int ten { get; set; }
    }

    
}
