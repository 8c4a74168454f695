/*
 * Supplies contact data to dropdown and autocomplete controls through ILookupData. StartsWith,
 * Contains and GetAll all go through Filter, which turns typed text into a SQL LIKE pattern,
 * limits results to the ContactType given at construction, queries ContactManager and converts the
 * contacts to DropdownData. Lookups by name or ID go straight to ContactManager, master lookups
 * return null and index lookups throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FensaZo.Shared.BL
{
	public class ContactLookup: ILookupData
	{
		/// <summary>
		/// The type is kept both as the enum and as its int, the form Filter binds into the bitmask
		/// test.
		/// </summary>
		ContactType contactType;
		int contactTypeInt;
		public ContactLookup(ContactType contactType)
		{
			this.contactType = contactType;
			this.contactTypeInt = (int)contactType;
		}

		/// <summary>
		/// The count is cached in settings; a stored zero triggers a recount, so an empty contact
		/// table is recounted on every call.
		/// </summary>
		public int Count()
		{
			if (Data.Instance.Settings.ContactsCount == 0)
				Data.Instance.Settings.ContactsCount = ContactManager.GetCount();

			return Data.Instance.Settings.ContactsCount;
		}

		public DropdownData Find(string name)
		{
			// Name lookup passes ContactType.NONE rather than the type this instance was built
			// with.
			var contact = ContactManager.Find(name, ContactType.NONE, false);
			var ddata = contact?.ToDropdownData();

			return ddata;
		}

		public DropdownData Find(int? id, bool useFullName = false)
		{
			var contact = ContactManager.Find(id);
			return contact?.ToDropdownData();
		}

		public DropdownData FindInMaster(int? id)
		{
			return null;
		}

		public DropdownData FindInMaster(string name)
		{
			return null;
		}

		public DropdownData FindAtIndex(int index)
		{
			throw new NotSupportedException();
		}

		public int FindIndex(int? id)
		{
			throw new NotSupportedException();
		}

		public async Task<List<DropdownData>> GetAll(int? topN = default(int?), int? locationID = default(int?))
		{
			var ddList = await StartsWith(string.Empty, topN, locationID);
			return ddList;
		}

		public async Task<List<DropdownData>> StartsWith(string name, int? topN = default(int?), int? locationID = default(int?))
		{
			return await Filter(FilterType.StartsWith, name, topN, locationID);
		}

		public async Task<List<DropdownData>> Contains(string name, int? topN = default(int?), int? locationID = default(int?))
		{
			return await  Filter(FilterType.Contains, name, topN, locationID);
		}

		public async Task<List<DropdownData>> Filter(FilterType filterType, string name, int? topN = default(int?), int? locationID = default(int?))
		{
			DateTime startTime = DateTime.Now;

			// A null name is treated as empty, and lower-casing matches the NameLowerCase column
			// used in the query.
			name = name?.ToLowerInvariant() ?? string.Empty;

			string namePattern;
			if (filterType == FilterType.StartsWith)
			{
				// This method is typically used for Autocomplete. Surrounding spaces are trimmed
				// and each space becomes "% ", so "dana l" becomes "dana% l%".
				name = name.Trim().Replace(" ", "% ");
				namePattern = name + "%";
			}
			else
			{
				// Contains puts % on both ends, so "dana l" becomes "%dana% l%".
				name = name.Trim().Replace(" ", "% ");
				namePattern = "%" + name + "%";
			}

			// Contact.Type & ? = ? keeps contacts whose type bits include every bit of
			// contactTypeInt; with a value of 4, a contact of type 6 matches and one of type 2
			// does not.
			var where = "Contact.IsDeleted=0 and (Contact.Type & ? = ?) and Contact.NameLowerCase like ?";
			if (locationID.HasValue)
			{
				where += " and Location.TopLevelParentID=?";
			}

			string sortColumns = "NameLowerCase";

			// Args follow placeholder order: the type twice, then the pattern, then locationID for
			// the optional clause.
			var args = new object[] { contactTypeInt, contactTypeInt, namePattern, locationID };
			List<Contact> list = await ContactManager.GetContacts(where, args, sortColumns, topN);

			var ddList = DropdownData.ToDropdownDataList(list);

			// The logged name is the processed one, after trimming and wildcard substitution.
			Logger.LogTimeTaken(startTime, $"{filterType.ToString()} [{name}] top {topN} locationID {locationID}");

			return ddList;
		}
	}
}
