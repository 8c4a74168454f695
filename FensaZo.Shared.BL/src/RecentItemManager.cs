/*
 * Keeps recently picked dropdown entries for each field type in one static list shared by all
 * types, filled lazily from user settings. GetRecentItems loads a type on first use and returns
 * its newest entries, capped by MaxRecents. AddRecentItem refreshes or appends an entry and trims
 * the oldest ones beyond the cap. SaveRecentItems writes the capped list back into that type's
 * user setting. AddRecentItem reads the shared list directly, so a load or a GetRecentItems call
 * must come first; Reset clears everything so the next read reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaZo.Shared.BL
{
    public static class RecentItemManager
    {
        /// <summary>
        /// Null until the first load and again after Reset; holds entries of every type, told apart
        /// by ItemType.
        /// </summary>
        private static List<RecentItem> Items = null;

        public static Data g { get { return Data.Instance; } }

        public static string SettingName(string itemType)
        {
            // Example: "LocationID" gives "recent_LocationID".
            return SettingManager.USER_SETTING_RECENT_PREFIX + "_" + itemType;
        }

        public static int MaxRecents(string itemType)
        {
            int max = 3;
            // The "LocationID" type keeps five recents; any other type keeps three.
            if (itemType == "LocationID")
                max = 5;

            return max;
        }

        /// <summary>
        /// Loads a field type's stored recents into the shared list while that type has none in
        /// it yet, keeping the items already loaded for other types.
        /// </summary>
        internal static void LoadRecentItems(string itemType)
        {
            // A type is loaded only while the list holds no entry of it, so a type whose setting
            // is empty or fails to parse is read again on each call.
            if (Items == null || !Items.Any(t => itemType.Equals(t.ItemType)))
            {
                if (Items == null)
                    Items = new List<RecentItem>();
                string data = null;
                try
                {
                    data = SettingManager.GetUserSetting(SettingName(itemType));
                    if (!string.IsNullOrEmpty(data))
                    {
                        // Parse failures are caught below and add nothing for this type rather than
                        // failing the caller.
                        List<RecentItem> loaded = RecentItem.DeserializeList(data);
                        foreach (RecentItem item in loaded)
                        {
                            // The requested type overwrites whatever was stored, so the type
                            // filters in GetRecentItems and AddRecentItem match these entries.
                            item.ItemType = itemType;
                        }
                        Items.AddRange(loaded);
                    }
                }
                catch 
                {
                    Logger.Log("RecentItemManager.LoadRecentItems", LogSeverity.Error, "Error parsing json data: {0}", data);
                }
            }

        }

        public static void Reset()
        {
            // Clears entries for all types without saving them; the next call reloads from user
            // settings.
            Items = null;
        }

        public static void SaveRecentItems(string itemType)
        {
            // Saving goes through the capped, newest-first list, so the stored setting never holds
            // more than MaxRecents entries.
            List<RecentItem> items = GetRecentItems(itemType);
            string data = RecentItem.SerializeList(items);

            // This only updates the in-memory user setting and flags it dirty when it changed;
            // SettingManager.SaveUserSettings writes it to storage.
            SettingManager.SetUserSetting(SettingName(itemType), data);
        }

        public static List<RecentItem> GetRecentItems(string itemType)
        {
            LoadRecentItems(itemType);

            List<RecentItem> collection = new List<RecentItem>();
            if (Items == null)
                Items = new List<RecentItem>();
            int maxRecents = MaxRecents(itemType);
            //Select recent items of itemType and return list in descending order by LastUsed date
            collection = Items.Where(t => itemType.Equals(t.ItemType)).OrderByDescending(t => t.LastUsed).Take(maxRecents).ToList();

            // Example: with seven "LocationID" entries, the five with the latest LastUsed are
            // returned, newest first.
            return collection;
        }

        public static void AddRecentItem(string type, DropdownData dropdownData)
        {
            //Check if item is found
            RecentItem item = Items.FirstOrDefault(t => t.ItemType.Equals(type) && t.ID.Equals(dropdownData.Value));
            // A match needs the same type and an ID equal to the boxed Value; a matching entry
            // only gets a new timestamp, which moves it to the front, and nothing is trimmed.
            if (item != null)
            {
                item.LastUsed = DateTime.UtcNow;
            }
            else if (dropdownData.Value != null)
            {
                // A null Value adds nothing; otherwise Value must unbox as an int.
                RecentItem newItem = new RecentItem()
                {
                    ItemType = type,
                    ID = (int)dropdownData.Value,
                    Name = dropdownData.DisplayText1,
                    LastUsed = DateTime.UtcNow
                };

                Items.Add(newItem);
                //Delete items that will not be seen
                var recentsOfSameType = Items.Where(t => t.ItemType.Equals(type)).OrderByDescending(t => t.LastUsed);
                // Example: a type capped at 3 already holding 3 entries gets a 4th; sorted newest
                // first, Skip(3) leaves the oldest one, which is removed.
                if (recentsOfSameType.Count() > MaxRecents(type))
                {
                    IEnumerable<RecentItem> itemsToDelete = recentsOfSameType.Skip(MaxRecents(type));
                    foreach (RecentItem itemToDelete in itemsToDelete)
                        Items.Remove(itemToDelete);
                }
            }
        }

    }
}
