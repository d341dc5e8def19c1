/*
 * Plain data shapes: a response holds rooms and an error code, each room holds energies, and one
 * more type pairs units with an integer.
 */
namespace AllaLix.BeamChecker
{
    public class ActionLevel
    {
        public string units { get; set; }
        public int value { get; set; }
    }

    public class RoomsEnergiesResponse
    {
        public System.Collections.Generic.List<Room> rooms { get; set; }
        public string errorCode { get; set; }
    }

    public class Room
    {
        public string roomId { get; set; }
        public string roomName { get; set; }
        public System.Collections.Generic.List<Energy> energies { get; set; }

        public Room()
        {
            // Starts each new Room with an empty energies list, so callers can add to it without a
            // null check.
            energies = new System.Collections.Generic.List<Energy>();
        }
    }

    public class Energy
    {
        public string type { get; set; }
        public double energy { get; set; }
        public string description { get; set; }
        public int energyId { get; set; }
    }
}
