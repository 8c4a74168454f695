using System.Linq;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using FensaZo.Shared.BL.Packages;
using FensaZo.Stubs.Server;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// Lockers: reserve, refresh and free a locker, and a locker in use, through
    /// the app's SyncManager calls against the stand-in server started in-process.
    /// </summary>
    [Collection("App")]
    public class LockerTests : SignedInServerTests
    {
        /// <summary>
        /// Form-encoded request for a standard locker in bank id 1, with accessibility and
        /// refrigeration off; every reservation in these tests uses it.
        /// </summary>
        private const string Reserve = "tracking_number=123456789012&locker_bank_ids=1&size=3&accessibility_required=False&address_book_id=1&refrigerated=False&locker_type=std";

        public override Task DisposeAsync()
        {
            g.LockerSessionCookie = null;
            return base.DisposeAsync();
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
            // Starts from two free M lockers: the reservation takes locker 9, refreshing keeps it
            // held, and freeing returns it.
            Assert.Equal(2, await FreeMediumLockers());

            var reservation = await SyncManager.ReservedLocker(Reserve);
            Assert.Equal(9, reservation.ReservedLocker.LockerNumber);
            Assert.Equal((int)LockerSize.M, reservation.ReservedLocker.LockerSize);
            Assert.NotNull(g.LockerSessionCookie);
            // The reply's own count, keyed by locker type and then size, already excludes the
            // locker just taken.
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
            // Shortened to 200 ms under store.Sync; after the 400 ms delay the reservation has
            // lapsed, so refreshing fails and the locker is free again without a free call.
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
            // Locker 1 of LB-001 is occupied in the server's data, while locker 9 starts neither
            // reserved nor occupied and becomes reserved once Reserve takes it.
            var occupied = await SyncManager.CheckLockerStatus("LB-001", 1);
            Assert.True(occupied.IsOccupied);

            var free = await SyncManager.CheckLockerStatus("LB-001", 9);
            Assert.False(free.IsReserved || free.IsOccupied);
            await SyncManager.ReservedLocker(Reserve);
            Assert.True((await SyncManager.CheckLockerStatus("LB-001", 9)).IsReserved);
        }
    }
}
