using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FensaZo.Shared.Localization;
using Xamarin.Forms;

namespace FensaZo.Shared.BL
{
    /// <summary>   Manager for contacts. </summary>
    public static class ContactManager
    {
        /// <summary>   Saves some typing </summary>
        public static Data g { get { return Data.Instance; } }

        /// <summary>   Assigns a temporary identifier described by contact. </summary>
        private static int AssignTempID(Contact contact)
        {
            // Temporary IDs are negative so they cannot collide with positive IDs issued
            // elsewhere; each call draws a fresh value from NextUniqueID.
            int tempID = -g.NextUniqueID;
            contact.ContactID = tempID;
            return tempID;
        }

        #region Get Contact
        /// <summary>
        /// Runs the query on a worker thread. Null filter, sort and topN are passed through
        /// unchanged, so their meaning is whatever GetContactsByFilterSort gives them.
        /// </summary>
        public static Task<List<Contact>> GetContacts(string whereClause = null, object[] args = null, string sortColumns = null, int? topN = null)
        {
            return Task.Factory.StartNew(() =>
            {
                var contacts = DataManager.GetContactsByFilterSort(whereClause, args, sortColumns, null, topN);
                return contacts;
            });
        }

        /// <summary>
        /// Returns null for a null id without touching the database.
        /// </summary>
        public static Contact GetContact(int? id)
        {
            Contact c = null;
            if (id != null)
                c = DataManager.GetItem<Contact>(id);
            return c;
        }


        /// <summary>
        /// Matches on the stored lower-case name, so the lookup is case-insensitive. A null name
        /// becomes an empty string, and at most one row is returned.
        /// </summary>
        public static Contact Find(string name, ContactType contactType = ContactType.NONE, bool includeDeleted = false)
        {
            Contact c = null;
            name = name?.ToLowerInvariant() ?? string.Empty;
            var filter = "NameLowerCase=?";
            if (contactType != ContactType.NONE)
                filter += $" and Type & {(int) contactType} = {(int) contactType}";
            if (!includeDeleted)
                filter += " and IsDeleted=0";
            var arg = new object[] {name};
            var rows = DataManager.GetItems<Contact>(filter, arg, null, 1);
            c = rows.FirstOrDefault();
            return c;
        }

        /// <summary>
        /// Matches the lower-cased unique ID. Deleted rows and type are not filtered here, unlike
        /// Find by name.
        /// </summary>
        public static Contact FindUniqueID(string uniqueID)
        {
            Contact c = null;
            uniqueID = uniqueID?.ToLowerInvariant() ?? string.Empty;
            var filter = "UniqueIdLowerCase=?";
            var arg = new object[] { uniqueID };
            var rows = DataManager.GetItems<Contact>(filter, arg, null, 1);
            c = rows.FirstOrDefault();
            return c;
        }


        /// <summary>
        /// With isUniqueID set, contactType and includeDeleted are ignored.
        /// </summary>
        public static async Task<Contact> FindAsync(string searchValue, ContactType contactType = ContactType.NONE, bool includeDeleted = false, bool isUniqueID = false)
        {
            return await Task.Factory.StartNew(() =>
            {
                if (isUniqueID)
                   return FindUniqueID(searchValue);
                else return Find(searchValue, contactType, includeDeleted);
            });
        }

        public static Contact Find(int? id) => GetContact(id);

        public static List<Contact> GetSyncPendingContacts(DateTime? modifiedAfter = null)
        {
            var items = DataManager.GetItemsForUpload<Contact>(modifiedAfter);
            return items;
        }
        public static int GetSyncPendingContactsCount(DateTime? modifiedAfter = null)
        {
            int count = DataManager.GetItemsCountForUpload<Contact>(modifiedAfter);
            return count;
        }

        public static void DeleteContact(int? id)
        {
            if (id != null)
            {
                DataManager.DeleteContact(id.Value);
            }
        }
        /// <summary>   Delete old unused contacts. </summary>
        public static void DeleteOldUnusedContacts()
        {
            // This start time is only used for the elapsed-time log at the end.
            var start = DateTime.Now;

            // The cutoff is local midnight today, converted to UTC, minus SyncAssetDays. For
            // example, with 7 days the cutoff is midnight seven days ago. It is compared as ticks
            // because ModifiedAt is stored as ticks.
            DateTime expireDate = Util.SetTimeToMidnight(DateTime.Now).ToUniversalTime().AddDays(-1 * g.Settings.SyncAssetDays);
            var filter = $"ModifiedAt<{expireDate.Ticks} and IsDeleted=1";
            // A contact is only removed if no Asset still points to it as recipient, sender,
            // delivered-to or modifier. The "is not null" guards matter because NOT IN against a
            // subquery that returns a NULL matches no rows in SQL.
            filter +=
                " and ID not in (select RecipientID from Asset where RecipientID is not null)\n" +
                "                            and ID not in (select SenderID from Asset where SenderID is not null)\n" +
                "                            and ID not in (select DeliveredToID from Asset where DeliveredToID is not null)\n" +
                "                            and ID not in (select ModifiedBy from Asset where ModifiedBy is not null) \n" +
                "                            ";
            var count = DataManager.DeleteContactsByFilter(filter);

            if (count > 0)
            {
                Logger.Log(LogSeverity.Verbose, $"Deleted {count} old unused Contacts");
               Logger.Track("DeleteOld.Contact", NameValue.Count(count));
            }

            Logger.LogTimeTaken(start);
        }

        public static int GetCount(string filter = null)
        {
            var result = DataManager.GetCount<Contact>(filter);
            return result;
        }
        public static int GetCount(ContactType contactType, bool includeDeleted = true)
        {
            // "1=1" lets the optional conditions always be appended with a leading "and".
            var filter = "1=1";
            if (contactType != ContactType.NONE)
                filter += $" and Type & {(int)contactType} = {(int)contactType}"; // Use bit operations since Type is flags
            if (!includeDeleted)
                filter += " and IsDeleted=0";

            var result = DataManager.GetCount<Contact>(filter);
            return result;
        }


        public static bool IsRecipientsFull()
        {
            bool isFull = false;
            // A limit of 999999999 or more counts as unlimited and skips the count query entirely.
            if (g.Settings.RecipientsLimitCount < 999999999)                 // default = "unlimited"
            {
                if (RecipientCount >= g.Settings.RecipientsLimitCount)
                {
                    Logger.Log(LogSeverity.Error, $"Recipients Full: {RecipientCount}");
                    isFull = true;
                }
            }
            return isFull;
        }

        /// <summary>
        /// Counts only recipients that are not deleted, and runs a database query on every access.
        /// </summary>
        public static int RecipientCount => GetCount(ContactType.RECIPIENT, false);


        #endregion

        #region Add or Edit Contact

        /// <summary>   Adds a contact. </summary>
        /// <param name="contact">  The contact. </param>
        public static async Task<Contact> AddContact(Contact contact, bool doRestore = true, bool isUniqueID = false)
        {
            // Find existing contact
            Contact existing;
            // A lookup by unique ID skips deleted rows. A lookup by name includes deleted rows so
            // they can be restored instead of duplicated.
            if (isUniqueID) existing = await FindAsync(contact.UniqueID, ContactType.NONE, false, isUniqueID);
            else existing = await FindAsync(contact.Name, ContactType.NONE, true);

            // This is set before the merge. If an existing row is found, it replaces this object,
            // and only the type or undelete changes below mark it dirty.
            contact.IsDirty = true;
            if (existing != null)
            {
                // Use existing contact if found so that it'll be updated
                // Merge
                ContactType newType = existing.Type | contact.Type;

                // From here on, the stored row is the one that gets updated. Other fields of the
                // incoming contact are dropped apart from its type flags.
                contact = existing;

                // Update type
                if (contact.Type != newType)
                {
                    contact.Type = newType;
                    contact.IsDirty = true;
                }

                // Undelete
                if (contact.IsDeleted && doRestore)
                {
                    contact.IsDeleted = false;
                    contact.IsDirty = true;
                }

                // Save the contact only if it has changed
            }
            
            if (contact.IsDirty)
            {
                // Unsaved contacts get a negative temporary ID until sync assigns a real one.
                if (contact.ContactID == null || contact.ContactID == 0)
                {
                    AssignTempID(contact);
                }
                contact.ModifiedAt = DateTime.UtcNow;
                contact.ModifiedBy = g.CurrentUser.UserID;
                contact.IsSyncPending = true;
                // Contacts without a Name are still stamped and marked sync-pending, but they are
                // not written to the database.
                if (Util.HasValue(contact.Name))        
                {
                    // on resetAll, the rest of the recipient list still needs to be synced but the RecipientName may be null since we dont save it.
                    SaveContact(contact);
                }
                // The dirty flag is cleared even when the save is skipped for a missing name.
                contact.IsDirty = false;
            }

            return contact;
        }

        public static void SaveContact(Contact contact)
        {
            DataManager.SaveContact(contact);
        }

        public static async Task<int> SaveContacts(IEnumerable<Contact> items)
        {
            var result = await DataManager.SaveItems(items);
            return result;
        }

        public static DropdownData LookupContactAsDropdownData(int? id)
        {
            DropdownData data = null;
            Contact item = Find(id);
            if (item != null)
                data = item.ToDropdownData();
            return data;
        }


        #endregion

        #region from decoding

        /// <summary>   Process contact in decode. </summary>
        /// <param name="decode">   The decode. </param>
        /// <param name="type">     The type. </param>
        public static async Task<int?> ProcessContactInDecode(Decode decode, ContactType type)
        {
            // Any type other than RECIPIENT reads the sender name.
            string name = (type == ContactType.RECIPIENT) ? decode.RecipientName : decode.SenderName;
            if (string.IsNullOrEmpty(name)) return null;
            // Runs of spaces are collapsed before lookup so that scans differing only in spacing
            // match the same contact.
            name = Util.ReplaceMultipleSpaces(name);

            // Do not filter by contact type because these could be contacts from EDT.
            // We rather update the contact to include the new type
            Contact contact = await FindAsync(name, ContactType.NONE, false);
            if (contact == null)
            {
                Logger.Log(LogSeverity.Info, $"{type} {name} not found in contact");
                contact = new Contact();

                // if the recipient list is full, we dont want to create new ones, but we want recipientID set so that Asset.RecipientName can be displayed before sync-down updates it to final.
                if(type == ContactType.RECIPIENT && IsRecipientsFull())      
                {
                    Logger.Log(LogSeverity.Info, "Recipient list is full");
                    // int.MaxValue marks a placeholder recipient that is never saved. The check
                    // further down excludes it from type updates and from the decode IDs, but it
                    // is still returned to the caller.
                    contact.ContactID = int.MaxValue;
                }
                else      
                {
                    Logger.Log(LogSeverity.Info, "Adding new contact");
                    // A new sender is filled in through FirstName rather than Name.
                    if (type == ContactType.SENDER)
                    {
                        contact.FirstName = name;
                        Logger.Track("Scan.2D.AddNew.Sender", NameValue.Name(name));
                    }
                    else
                    {
                        contact.Name = name;
                        Logger.Track("Scan.2D.AddNew.Recipient", NameValue.Name(name));
                    }

                    contact.Type = type;
                    contact = await AddContact(contact);
                }
            }

            // An ID of 0 or int.MaxValue means there is no usable contact, so the decode is left
            // unchanged.
            if (contact.ContactID != 0 && contact.ContactID != int.MaxValue)             
            {
                // Update of the existing contact to include new type if necessary
                if (!contact.Type.HasFlag(type))       // Using the enum's HasFlag method to check if a specific flag is set
                {
                    contact.Type |= type; // Use bitwise OR (|) to add the flag to the existing Type flags
                    // AddContact finds the row again by name and ORs the new type into it.
                    contact = await AddContact(contact);
                }

                // Update decode object with contact id.
                if (type == ContactType.RECIPIENT)
                {
                    decode.RecipientID = contact.ContactID;
                }
                else
                {
                    decode.SenderID = contact.ContactID;
                }
            }

            return contact.ContactID;
        }
        #endregion

        #region ReplaceLocationFullNames
        public static int ReplaceLocationFullNames(Location l)
        {
            var locationID = l.LocationID;
            var fullName = Util.EscapeSqlData(l.FullName);
            string updateText = $"{Contact.LocationFullNameColumn}=?, {Contact.LocationIDColumn}=?";
            // For a deleted location, contacts that point to it have both the location name and ID
            // cleared.
            if (l.IsDeleted)      // IsDeleted is helpful to removing stale locations from Carrier (though they remain in Master until next carrier refresh away)
            {
                locationID = null;
                fullName = null;
            }

            var whereText = $"{Contact.LocationIDColumn}=?";
            // Arguments go in placeholder order: the new full name, the new ID, then the original
            // LocationID for the where clause.
            object[] args = { fullName, locationID, l.LocationID};

            var rows = DataManager.UpdateItems<Contact>(updateText, whereText, args);
            return rows;
        }
        #endregion
    }














    /// <summary>   Event queue for all listeners interested in DecodeEventArgs events. </summary>
    public class DecodeEventArgs : EventArgs
    {
        /// <summary>   Gets or sets the asset if decoded. </summary>
        public Assets    
            Decoded { get; set; }
        public string OriginalData { get; set; }

        public LayoutControl CurrentControl { get; set; }       // used to save layout info

        public int RequestCode { get; set; }

        /// <summary>   Constructor. </summary>
        public DecodeEventArgs()
        {
        }
    }
}
