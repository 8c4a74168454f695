/*
 * Keeps temporary-to-new ID mappings in the shared Data.Instance list, with Load, Save and Delete
 * passing that list to DataManager storage.
 */
using System;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
    public static class TempIdManager
    {
        public static Data g { get { return Data.Instance; } }

        public static void AddMap(int? tempID, int? newID)
        {
            var map = new TempIdMap() { TempID = tempID, NewID = newID };
            g.TempIDs.Add(map);
        }

        public static int? LookupNewID(int? tempID)
        {
            int? newID = null;
            // Returns the NewID of the first map whose TempID equals the argument, or null if none
            // matches; a null argument matches a map stored with a null TempID.
            var map = g.TempIDs.Find(o => o.TempID == tempID);
            if (map != null)
                newID = map.NewID;

            return newID;
        }

        public static async Task Save()
        {
            await DataManager.SaveItems(g.TempIDs);
        }
        public static void Load()
        {
            g.TempIDs = DataManager.GetItems<TempIdMap>();
        }
        public static void Delete()
        {
            DataManager.DeleteItems<TempIdMap>();
        }
    }
}
