using System.Linq;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using FensaZo.Shared.BL.Packages;
using FensaZo.Stubs.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PCLCrypto;
using Plugin.Connectivity;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// Lockers (issue step 9): reserve, refresh and free a locker, and a locker in use, through
    /// the app's SyncManager calls against the stand-in server started in-process.
    /// </summary>
    [Collection("App")]
    public class LockerTests : IAsyncLifetime
    {
        private static Data g => Data.Instance;
        private WebApplication server;
        private Store store;
        private string serverUrl;

        private const string Reserve = "tracking_number=123456789012&locker_bank_ids=1&size=3&accessibility_required=False&address_book_id=1&refrigerated=False&locker_type=std";

        public async Task InitializeAsync()
        {
            TestApp.Init();
            server = Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await server.StartAsync();
            store = server.Services.GetRequiredService<Store>();
            CrossConnectivity.ForcedState = true;
            if (g.Settings == null)
                g.LoadSettings();
            serverUrl = g.Settings.ServerURL;
            g.Settings.ServerURL = Program.BaseAddress(server);
            g.Settings.SetEnvironment(g.Settings.Environment);
            DataManager.EraseLocalData();
            g.Settings.LastSyncDate = Util.InitialDate;
            g.Settings.IsSyncSystemDataRequired = true;
            g.Settings.SignalLogout = false;
            ServiceClient.CacheSysSetting = null;

            string token;
            lock (store.Sync)
                token = store.NewRefreshToken(Store.Id(store.FindUser("anna.clerk@northwind.example")));
            var user = DataManager.GetUser("anna.clerk@northwind.example") ?? new User();
            user.UserName = "anna.clerk@northwind.example";
            user.OktaRefreshToken = token;
            user.Password = Hash.GetHash("Parcel#2024", HashAlgorithm.Sha256);
            DataManager.SaveUser(user);
            Assert.True((await AccountManager.LoginServer("anna.clerk@northwind.example", "Parcel#2024")).IsSuccess);
            Assert.True(await SyncManager.Sync(null));
        }

        public async Task DisposeAsync()
        {
            g.LockerSessionCookie = null;
            CrossConnectivity.ForcedState = null;
            AccountManager.Logout();
            DataManager.EraseLocalData();
            g.Settings.SignalLogout = false;
            g.Settings.ServerURL = serverUrl;
            g.Settings.SetEnvironment(g.Settings.Environment);
            g.SaveSettings();
            await server.StopAsync();
            await server.DisposeAsync();
        }

        /// <summary>The free M lockers of the lobby bank as the app reloads them.</summary>
        private async Task<int> FreeMediumLockers()
        {
            Assert.True(await SyncManager.LoadEnabledLockerBanks(null));
            return g.EnabledLockerBanks.Single(o => o.LockerBankNumber == "LB-001").LockerCount[LockerSize.M];
        }

        [Fact]
        public async Task ReservedLockerIsHeldUntilFreed()
        {
            Assert.Equal(2, await FreeMediumLockers());

            var reservation = await SyncManager.ReservedLocker(Reserve);
            Assert.Equal(9, reservation.ReservedLocker.LockerNumber);
            Assert.Equal((int)LockerSize.M, reservation.ReservedLocker.LockerSize);
            Assert.NotNull(g.LockerSessionCookie);
            Assert.Equal(1, reservation.AvailableLockerCount.AvailableLockerCount["std"][LockerSize.M]);
            Assert.Equal(1, await FreeMediumLockers());

            Assert.True(await SyncManager.RefreshReservedLocker());
            Assert.Equal(1, await FreeMediumLockers());

            Assert.True(await SyncManager.FreeReservedLocker());
            Assert.Null(g.LockerSessionCookie);
            Assert.Equal(2, await FreeMediumLockers());
        }

        [Fact]
        public async Task ExpiredReservationFreesItsLockerAndCannotBeRefreshed()
        {
            lock (store.Sync)
                store.ReservationLifetime = System.TimeSpan.FromMilliseconds(200);
            Assert.NotNull((await SyncManager.ReservedLocker(Reserve)).ReservedLocker);
            await Task.Delay(400);

            Assert.False(await SyncManager.RefreshReservedLocker());
            Assert.Equal(2, await FreeMediumLockers());
        }

        [Fact]
        public async Task LockerInUseIsReportedReservedOrOccupied()
        {
            var occupied = await SyncManager.CheckLockerStatus("LB-001", 1);
            Assert.True(occupied.IsOccupied);

            var free = await SyncManager.CheckLockerStatus("LB-001", 9);
            Assert.False(free.IsReserved || free.IsOccupied);
            await SyncManager.ReservedLocker(Reserve);
            Assert.True((await SyncManager.CheckLockerStatus("LB-001", 9)).IsReserved);
        }
    }
}
