using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using FensaZo.Shared.BL;
using FensaZo.Shared.BL.Packages;
using FensaZo.Shared.UI;
using FensaZo.Stubs.Server;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// Lists: adding a contact and its upload, the lookups behind the search page,
    /// and the manifest filter, against the stand-in server started in-process, the app pointed
    /// at it through Setting.ServerURL.
    /// </summary>
    [Collection("App")]
    public class ListsTests : SignedInServerTests
    {
        /// <summary>
        /// Read under store.Sync, the lock the server code also takes around its tables. Gives null
        /// when no row has that name; SingleOrDefault throws if more than one does.
        /// </summary>
        private JsonObject ServerContact(string name)
        {
            lock (store.Sync)
                return store.Table("contact").SingleOrDefault(o => (string)o["name"] == name);
        }

        [Fact]
        public async Task AddedContactIsPostedAndItsTemporaryIdMapsToTheServersId()
        {
            var contact = new Contact { Name = "Ada Lovelace", FirstName = "Ada", LastName = "Lovelace", Type = ContactType.RECIPIENT, Email = "ada@example.com", LocationID = 2 };

            contact = await ContactManager.AddContact(contact);
            int? tempId = contact.ContactID;
            // A negative id marks a contact that exists only on the device so far.
            Assert.True(tempId < 0);
            // Nothing is posted until the sync runs.
            Assert.Null(ServerContact("Ada Lovelace"));

            Assert.True(await SyncManager.SyncTrans(null));

            var row = ServerContact("Ada Lovelace");
            Assert.NotNull(row);
            Assert.Equal("ada@example.com", (string)row["email"]);
            int serverId = Store.Id(row);
            // The temporary id now maps to the id the server gave the new row.
            Assert.Equal(serverId, TempIdManager.LookupNewID(tempId));
            Assert.Equal("Ada Lovelace", DataManager.GetContact(serverId).Name);
            // The local contact is now stored only under the server's id.
            Assert.Null(DataManager.GetContact(tempId.Value));
        }

        [Fact]
        public async Task ContactWhoseUniqueIdTheServerHasTakesTheServersContact()
        {
            // another device added E2001 since this one synced: the server answers 409 with its copy
            int theirsId;
            // The row is written straight into the server's table, as if another device had
            // uploaded it after this one synced.
            lock (store.Sync)
            {
                theirsId = store.NextId("contact");
                store.Table("contact").Add(new JsonObject { ["id"] = theirsId, ["name"] = "Ada King", ["unique_id"] = "E2001", ["type"] = 1, ["is_deleted"] = false });
            }
            var contact = new Contact { Name = "Ada Lovelace", UniqueID = "E2001", Type = ContactType.RECIPIENT };
            contact = await ContactManager.AddContact(contact, true, true);
            int? tempId = contact.ContactID;
            Assert.True(tempId < 0);

            Assert.True(await SyncManager.SyncTrans(null));

            // The temporary id maps to the existing server contact, so "Ada Lovelace" is never
            // created there, and the local copy takes the server's name.
            Assert.Equal(theirsId, TempIdManager.LookupNewID(tempId));
            Assert.Null(ServerContact("Ada Lovelace"));
            Assert.Null(DataManager.GetContact(tempId.Value));
            Assert.Equal("Ada King", DataManager.GetContact(theirsId).Name);
        }

        [Fact]
        public void InvalidEmailShowsTheFormsEmailErrorAndSavesNothing()
        {
            var context = SynchronizationContext.Current;
            AndroidDevice.Handheld device = null;
            try
            {
                Looper.PrepareMainLooper();
                // The page and its view model are built while a device is running.
                device = AndroidDevice.Handheld.Launch();
                int before = DataManager.GetCount<Contact>();
                // The passed name is split at the space into first and last name, as the next
                // asserts show.
                var page = new AddContactPage("recipient_id", "Ada Lovelace");
                var vm = (AddContactViewModel)page.BindingContext;
                Assert.Equal("Ada", vm.FirstName);
                Assert.Equal("Lovelace", vm.LastName);
                // "ada@" has no domain, so the save must fail.
                vm.Email = "ada@";

                vm.SaveCommand.Execute(null);

                Assert.True(vm.IsInvalidEmail);
                Assert.True(vm.IsError);
                Assert.Equal(FensaZo.Shared.Localization.Resx.TextResources.add_contact_error, vm.ErrorMessage);
                // The count is unchanged and no contact by that name exists, so nothing was saved.
                Assert.Equal(before, DataManager.GetCount<Contact>());
                Assert.Null(ContactManager.Find("Ada Lovelace"));
            }
            finally
            {
                device?.Shutdown();
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        [Fact]
        public async Task RecentItemsComeLatestFirstAndTheSearchMatchesByNameStartOrPart()
        {
            var locations = new LocationLookup(Int32.MinValue);
            RecentItemManager.GetRecentItems("LocationID");
            RecentItemManager.AddRecentItem("LocationID", locations.Find(3));
            Thread.Sleep(5);
            RecentItemManager.AddRecentItem("LocationID", locations.Find(5));
            Thread.Sleep(5);
            // Adding 3 again moves it to the front instead of adding it twice, giving 3, 5. The
            // sleeps give each add a distinct time, so the latest-first order is fixed.
            RecentItemManager.AddRecentItem("LocationID", locations.Find(3));

            Assert.Equal(new[] { 3, 5 }, RecentItemManager.GetRecentItems("LocationID").Select(o => o.ID).ToArray());
            // stored, then read back after another field type's recents were loaded first
            RecentItemManager.SaveRecentItems("LocationID");
            // Reset clears what is held in memory; loading another field's recents first shows
            // that LocationID is read back from its own saved list.
            RecentItemManager.Reset();
            RecentItemManager.GetRecentItems("carrier_id");
            Assert.Equal(new[] { 3, 5 }, RecentItemManager.GetRecentItems("LocationID").Select(o => o.ID).ToArray());

            var recipients = new ContactLookup(ContactType.Recipient);
            // The search ignores case: "da" and "dana l" match the start of "Dana Lee", and
            // Contains finds "lee" later in the name.
            Assert.Equal(new[] { "Dana Lee" }, (await recipients.StartsWith("da")).Select(o => o.DisplayText1).ToArray());
            Assert.Equal(new[] { "Dana Lee" }, (await recipients.StartsWith("dana l")).Select(o => o.DisplayText1).ToArray());
            Assert.Equal(new[] { "Dana Lee" }, (await recipients.Contains("lee")).Select(o => o.DisplayText1).ToArray());
            // senders are not recipients; Priya Nair is both
            Assert.Equal(new[] { "Dana Lee", "Omar Haddad", "Priya Nair" }, (await recipients.GetAll()).Select(o => o.DisplayText1).ToArray());
        }

        [Fact]
        public async Task ManifestFilterCountsItsGroupsAndNarrowsByBuildingThenFloor()
        {
            // The first Deliver layout is made current before the manifest manager is used.
            g.CurrentLayout = LayoutManager.GetLayouts(CollectionType.Package, WorkFlowType.Deliver)[0];
            var option = new ManifestFilterOption();
            ManifestManager.SetOption(option);
            ManifestManager.UpdateFilterCount();
            // With no filter set the count is 0 and all three waiting packages are listed.
            Assert.Equal(0, option.FilterCount);
            // packages 1, 2 and 5 wait for delivery; 3 is delivered and 4 is an asset
            Assert.Equal(3, (await ManifestManager.GetAssets()).Count);

            option.Buildings = new System.Collections.Generic.List<int?> { 1 };
            ManifestManager.UpdateFilterCount();
            // One building counts as one filter; all three packages are in building 1, so the list
            // is unchanged.
            Assert.Equal(1, option.FilterCount);
            Assert.Equal(3, (await ManifestManager.GetAssets()).Count);

            option.Floors = new System.Collections.Generic.List<int?> { 3 };
            option.ReceivedDateDays = 7;
            ManifestManager.UpdateFilterCount();
            // Building, floor and received-date filters count 3; floor 3 leaves only package 2.
            Assert.Equal(3, option.FilterCount);
            Assert.Equal(new[] { 2 }, (await ManifestManager.GetAssets()).Select(o => o.AssetID).ToArray());

            option.Floors.Clear();
            option.Buildings = new System.Collections.Generic.List<int?> { 4 };
            // The count is not refreshed here; with floors cleared, building 4 alone matches no
            // package.
            Assert.Empty(await ManifestManager.GetAssets());
        }
    }
}
