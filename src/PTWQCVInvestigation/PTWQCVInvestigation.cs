/*
 * Holds treatment units, each with its list of settings. A setting copies four child elements of
 * an XML element plus a worklist name. Settings compare by value over all five strings, so
 * duplicates can be found with sets or dictionaries.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace PTWQCVInvestigation
{
    // A treatment unit of PTW QuickCheck trend files, with the settings measured on it
    public class Room
    {
        public int Id { get; private set; }
        public string RoomName { get; private set; }
        public List<EnergyProfile> Energies { get; private set; }

        public Room(int id, string roomName, List<EnergyProfile> energies)
        {
            Id = id;
            RoomName = roomName;
            Energies = energies;
        }
    }

    // One setting of a treatment unit: the worklist's name and the trend record's AdminValues
    public class EnergyProfile
    {
        public string WorklistName { get; private set; }
        public string TreatmentUnit { get; private set; }
        public string Modality { get; private set; }
        public string Energy { get; private set; }
        public string Fieldsize { get; private set; }

        public EnergyProfile(XElement adminValues, string worklistName)
        {
            WorklistName = worklistName;
            // A missing child element gives null, because the explicit string conversion of a null
            // XElement yields null.
            TreatmentUnit = (string)adminValues.Element("TreatmentUnit");
            Modality = (string)adminValues.Element("Modality");
            Energy = (string)adminValues.Element("Energy");
            Fieldsize = (string)adminValues.Element("Fieldsize");
        }

        public override bool Equals(object obj)
        {
            var other = obj as EnergyProfile;
            return other != null && other.WorklistName == WorklistName && other.TreatmentUnit == TreatmentUnit
                && other.Modality == Modality && other.Energy == Energy && other.Fieldsize == Fieldsize;
        }

        public override int GetHashCode()
        {
            // Joining the five fields with | keeps the hash consistent with Equals: equal profiles
            // build the same string, and a null field adds nothing to it.
            return (WorklistName + "|" + TreatmentUnit + "|" + Modality + "|" + Energy + "|" + Fieldsize).GetHashCode();
        }
    }
}
