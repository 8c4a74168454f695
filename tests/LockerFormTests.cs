/*
 * Drives the handheld through the Edit and Locker workflows and checks both what the form shows
 * and what the server counts as free. Each test prepares the main looper, launches a Handheld and
 * signs in and syncs through SignInAndOpen. It then issues device commands through Run and reads
 * the returned screen text, and it shuts the device down in a finally block. InitializeAsync
 * starts a fresh InProcessServer for each test and records the thread's synchronization context.
 * DisposeAsync clears the locker session cookie, stops the server, clears the cached layouts and
 * then puts that context back.
 */
using System.Linq;
using System.Threading.Tasks;
using AndroidDevice;
using FensaZo.Shared.BL;
using FensaZo.Shared.UI;
using Xamarin.Forms;
using Xunit;
using static FensaZo.Tests.TestApp;

namespace FensaZo.Tests
{
    /// <summary>
    /// Lockers on the stand-in device against the in-process server: a locker reserved from the
    /// Edit form's bank, type and size shows on the form and is held on the server until freed;
    /// a rear locker scanned on the Rear Locker form shows with its bank.
    /// </summary>
    [Collection("App")]
    public class LockerFormTests : IAsyncLifetime
    {
        /// <summary>
        /// Shorthand for the app's data singleton; tests in the App collection share it, so
        /// anything a test leaves there is seen by the next one.
        /// </summary>
        private static Data g => Data.Instance;
        private InProcessServer server;
        /// <summary>
        /// Recorded before the test body runs, so DisposeAsync can return the test thread to the
        /// context it had whatever the test did to it.
        /// </summary>
        private System.Threading.SynchronizationContext context;

        public async Task InitializeAsync()
        {
            server = await InProcessServer.StartAsync();
            context = System.Threading.SynchronizationContext.Current;
        }

        public async Task DisposeAsync()
        {
            // Cleared so a reservation cookie from this test is not sent with a later test's
            // locker calls.
            g.LockerSessionCookie = null;
            await server.StopAsync();
            // Nulled after the server stops, so the next test does not start from layouts built
            // against this server.
            g.Layouts = null;
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>
        /// Reloads the enabled banks from the server off the test thread and returns bank LB-001's
        /// free M count; Single throws if that bank is missing or listed twice.
        /// </summary>
        private int FreeMediumLockers(Handheld device)
        {
            Assert.True(Wait(device, Task.Run(() => SyncManager.LoadEnabledLockerBanks(null))));
            return g.EnabledLockerBanks.Single(o => o.LockerBankNumber == "LB-001").LockerCount[LockerSize.M];
        }

        /// <summary>Signed in and synced as a fresh install, then the workflow's page opened.</summary>
        private void SignInAndOpen(Handheld device, WorkFlowType workflow)
        {
            // Cleared before syncing so the workflow page opened below does not reuse layouts
            // cached by an earlier test.
            g.Layouts = null;
            server.PointAppAtServer();
            // The server is told to keep a sign-in token for the same credentials that LoginServer
            // uses on the next line.
            server.KeepSignInToken("anna.clerk@northwind.example", "Parcel#2024");
            Assert.True(Wait(device, Task.Run(() => AccountManager.LoginServer("anna.clerk@northwind.example", "Parcel#2024"))).IsSuccess);
            Assert.True(Wait(device, Task.Run(() => SyncManager.Sync(null))));
            // The returned navigation task is not awaited; the device is waited on instead before
            // any command is sent.
            Application.Current.MainPage.Navigation.PushAsync(new WorkflowPage(CollectionType.PACKAGE, workflow));
            device.WaitIdle();
        }

        [Fact]
        public void LockerReservedOnTheFormShowsAndIsHeldUntilFreed()
        {
            // Prepared on the test thread before Launch, which makes this thread the device's main
            // thread.
            Android.OS.Looper.PrepareMainLooper();
            var device = Handheld.Launch();
            try
            {
                SignInAndOpen(device, WorkFlowType.Edit);

                Run(device, "scan 1Z999AA10123456784");
                var screen = Run(device, "answer EDIT PACKAGE");
                // The bank picker first shows empty and disabled; this polls in half-second waits
                // up to 20 times (about 10 seconds) and carries on either way.
                for (int i = 0; i < 20 && screen.Contains("#locker_bank \"\" (disabled)"); i++)
                    screen = Run(device, "wait 0.5");
                Run(device, "tap locker_bank");
                Run(device, "tap \"Lobby Lockers\"");
                Run(device, "tap DONE");
                Run(device, "tap locker_type");
                Run(device, "answer Standard");
                Run(device, "tap locker_size");
                // Size is the last of bank, type and size to be set, and the screen returned from
                // this answer already shows the reserved locker.
                screen = Run(device, "answer M");

                Assert.Contains("#reserved_locker \"NO: 9 - Lobby Lockers\"", screen);
                // Reserving took one of the bank's two free M lockers; removing it below brings
                // the count back to 2.
                Assert.Equal(1, FreeMediumLockers(device));

                // Removing the locker on the form both clears the field and returns the locker to
                // the server's free count.
                screen = Run(device, "tap buttonRemoveLocker");
                Assert.Contains("#reserved_locker \"\"", screen);
                Assert.Equal(2, FreeMediumLockers(device));
            }
            finally
            {
                device.Shutdown();
            }
        }

        [Fact]
        public void ScannedRearLockerShowsWithItsBank()
        {
            Android.OS.Looper.PrepareMainLooper();
            var device = Handheld.Launch();
            try
            {
                // In the Locker workflow, a package is scanned, the prompt is answered and a
                // recipient is picked before the locker itself is scanned.
                SignInAndOpen(device, WorkFlowType.Locker);
                Run(device, "scan 1Z12345E0291980701");
                Run(device, "answer NEW PACKAGE, YEA!");
                Run(device, "tap recipient_id");
                Run(device, "tap \"Dana Lee\"");

                // The scanned JSON names the bank by manufactureID and the locker by
                // manufacturerLockerID; the form resolves LB-001 to its bank name and shows locker
                // 4 in it.
                var screen = Run(device, "scan {\"manufactureID\":\"LB-001\",\"manufacturerLockerID\":\"4\"}");

                Assert.Contains("#LockerFullName \"NO: 4 - Lobby Lockers\"", screen);
                Assert.Contains("#locker_bank \"Lobby Lockers\"", screen);
            }
            finally
            {
                device.Shutdown();
            }
        }

        [Fact]
        public void RearLockerPickedFromTheBankIsFilledOnSave()
        {
            Android.OS.Looper.PrepareMainLooper();
            var device = Handheld.Launch();
            try
            {
                SignInAndOpen(device, WorkFlowType.Locker);
                Run(device, "scan 1Z12345E0291980702");
                Run(device, "answer NEW PACKAGE, YEA!");
                Run(device, "tap recipient_id");
                Run(device, "tap \"Dana Lee\"");
                // Here the bank and the locker are picked from lists rather than scanned; the
                // assigned-locker list offers locker 9.
                Run(device, "tap locker_bank");
                Run(device, "answer Lobby Lockers");
                Run(device, "tap assigned_locker");
                var screen = Run(device, "tap \"9\"");
                Assert.Contains("#LockerFullName \"NO: 9 - Lobby Lockers\"", screen);

                // Saving records the package, shown as the last tracking number, and uses locker
                // 9, so one of the two free M lockers remains.
                screen = Run(device, "tap buttonSave");
                Assert.Contains("#labelLastTrackingNumber \"1Z12345E0291980702\"", screen);
                Assert.Equal(1, FreeMediumLockers(device));
            }
            finally
            {
                device.Shutdown();
            }
        }
    }
}
