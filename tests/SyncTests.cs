/*
 * Runs the app's sync against an in-process server that each test starts fresh and stops
 * afterwards, with the app pointed at it before anything else happens. Each test signs in through
 * the stored-token path and then drives SyncManager, ServiceClient or the login view model. It
 * checks what lands in the local database and in Data.Instance, and what reaches the server's
 * Store. Edits to the Store happen under its Sync lock, so they do not race the server's request
 * handling.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using FensaZo.Shared.BL.Packages;
using FensaZo.Stubs.Server;
using Plugin.Connectivity;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// Home page sync: the app's SyncManager against the stand-in server started
    /// in-process, the app pointed at it through Setting.ServerURL.
    /// </summary>
    [Collection("App")]
    public class SyncTests : IAsyncLifetime
    {
        /// <summary>
        /// App-wide singleton shared by every test in the "App" collection, which is why these
        /// tests do not run in parallel.
        /// </summary>
        private static Data g => Data.Instance;
        /// <summary>
        /// xUnit builds a new SyncTests for each test, so each test gets its own server and seed
        /// data.
        /// </summary>
        private InProcessServer server;
        private Store store => server.Store;

        public async Task InitializeAsync()
        {
            server = await InProcessServer.StartAsync();
            // Must come before any app call, or requests would go to the configured server.
            server.PointAppAtServer();
        }

        public Task DisposeAsync()
        {
            return server.StopAsync();
        }

        /// <summary>
        /// Signs in through AccountManager.LoginServer on its stored-token path: the user signed in
        /// on this device before, so the app logs in to the back end with the sign-in service's
        /// refresh token it kept.
        /// </summary>
        private async Task SignIn(string userName, string password)
        {
            // The kept token has to exist before LoginServer runs, otherwise the login takes the
            // other path.
            server.KeepSignInToken(userName, password);

            var response = await AccountManager.LoginServer(userName, password);

            // The status code becomes the failure message, so a failed sign-in shows why.
            Assert.True(response.IsSuccess, response.StatusCode.ToString());
            Assert.True(g.Settings.IsLoggedIn);
        }

        [Fact]
        public async Task FirstSyncBringsTheServersDataIntoTheLocalDatabase()
        {
            await SignIn("anna.clerk@northwind.example", "Parcel#2024");

            Assert.True(await SyncManager.Sync(null));

            // The seed holds five rows per table, so these counts show that every row came down on
            // a first sync.
            Assert.Equal(5, DataManager.GetCount<Contact>());
            Assert.Equal(5, DataManager.GetCount<Location>());
            Assert.Equal(5, DataManager.GetCount<Asset>());
            Assert.Equal("Omar Haddad", DataManager.GetContact(2).Name);
            Assert.Equal("HQ Tower / Floor 1", LocationManager.GetLocation(2).FullName);
            Assert.Equal("LAPTOP-0042", DataManager.GetAsset(4).TrackingNumber);
            Assert.Contains(g.Carriers, o => o.DisplayText1 == "UPS");
            Assert.DoesNotContain(g.Carriers, o => o.DisplayText1 == "Old Freight Co");
            Assert.Contains(g.Statuses, o => o.DisplayText1 == "Delivered");
            // A successful first sync clears the system-data flag and moves LastSyncDate off
            // InitialDate.
            Assert.False(g.Settings.IsSyncSystemDataRequired);
            Assert.NotEqual(Util.InitialDate, g.Settings.LastSyncDate);
        }

        [Fact]
        public async Task NextSyncAsksForRowsChangedSinceTheLastOneAndSendsPendingAssets()
        {
            await SignIn("anna.clerk@northwind.example", "Parcel#2024");
            Assert.True(await SyncManager.Sync(null));
            var lastSync = g.Settings.LastSyncDate;
            // The server reads the Store on its own threads, so every edit here holds its lock.
            lock (store.Sync)
            {
                // the seed was written an hour before the first sync
                foreach (var table in store.Tables.Values)
                    foreach (var row in table)
                        row["modified_at"] = Store.Iso(lastSync.AddHours(-1));
                var contact = store.Find("contact", 2);
                contact["name"] = "Omar Haddad-Lee";
                contact["modified_at"] = Store.Iso(DateTime.UtcNow);
            }
            // A local asset with a temporary ID, saved as pending, is what SyncTrans has to
            // upload.
            var asset = AssetManager.CreateNewAsset("1Z999AA10123456799", CollectionType.PACKAGE, true);
            AssetManager.AssignTempID(asset);
            asset.RecipientID = 1;
            AssetManager.SaveAssetForUpload(asset);

            var meta = await ServiceClient.GetSyncMeta();

            // The filter starts at the last sync date in UTC ISO form and includes deleted rows
            // too, so deletions also reach the device.
            Assert.Equal($"modified_at >= '{Util.DateTimeToIsoFormat(lastSync)}' and is_deleted in (0,1)", meta.Updates.Filter);
            Assert.Equal(1, meta.Updates.ContactsCount);
            Assert.Equal(0, meta.Updates.LocationsCount);

            Assert.True(await SyncManager.SyncTrans(null));

            Assert.Equal("Omar Haddad-Lee", DataManager.GetContact(2).Name);
            lock (store.Sync)
                Assert.Contains(store.Table("asset"), o => (string)o["tracking_number"] == "1Z999AA10123456799");
            // Zero pending assets means the upload was recorded locally as done.
            Assert.Equal(0, AssetManager.GetSyncPendingAssetsCount());
        }

        [Fact]
        public async Task AFailedDownloadKeepsTheCachedCarriersAndTheLastSyncDate()
        {
            await SignIn("anna.clerk@northwind.example", "Parcel#2024");
            Assert.True(await SyncManager.Sync(null));
            var lastSync = g.Settings.LastSyncDate;
            // the server fails the carrier download; the locker calls still succeed
            lock (store.Sync)
                store.Tables.Remove("carrier");
            // Forcing system data makes Sync attempt the carrier download at all.
            g.Settings.IsSyncSystemDataRequired = true;

            Assert.False(await SyncManager.Sync(null));

            Assert.Contains(g.Carriers, o => o.DisplayText1 == "UPS");
            Assert.Equal(lastSync, g.Settings.LastSyncDate);
            // The flag stays set and the date is unchanged, so the next sync retries from the same
            // point.
            Assert.True(g.Settings.IsSyncSystemDataRequired);
        }

        [Fact]
        public async Task WithoutNetworkTheHomeSyncIsNotAttempted()
        {
            await SignIn("anna.clerk@northwind.example", "Parcel#2024");
            lock (store.Sync)
                store.Find("contact", 2)["name"] = "Omar Haddad-Lee";
            // Makes connectivity report offline for the view model's check.
            CrossConnectivity.ForcedState = false;
            // The view model needs an Application; one is created only if no earlier test made
            // one.
            if (Xamarin.Forms.Application.Current == null)
                Xamarin.Forms.Application.Current = new Xamarin.Forms.Application();
            var vm = new FensaZo.Shared.UI.LoginViewModel();

            await vm.DoSyncTrans();

            // An empty contact table and an unchanged date show that nothing was downloaded.
            Assert.Equal(0, DataManager.GetCount<Contact>());
            Assert.Equal(Util.InitialDate, g.Settings.LastSyncDate);
        }
    }
}
