using System;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using AndroidDevice;
using FensaZo.Shared.BL;
using FensaZo.Stubs.Server;
using Program = FensaZo.Stubs.Server.Program;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// Sign-in, sign-out and the session, on the stand-in device against the stand-in server
    /// started in-process: the app reaches its back end through its setting Setting.ServerURL.
    /// The sign-in service's hosts are literal in the code, so its four steps go to the server
    /// that stubs/Server/start.sh runs on 443 (its hosts entries and trusted CA).
    /// </summary>
    [Collection("App")]
    public class SessionTests
    {
        private const string UserName = "anna.clerk@northwind.example";
        private const string Password = "Parcel#2024";

        private static Data g => Data.Instance;

        /// <summary>
        /// Launches the app with the test's thread as the device's main thread, points it at a
        /// server of its own, runs the body, and leaves the app signed out as it found it.
        /// </summary>
        private static void OnDevice(Action<Handheld, Store> body)
        {
            // Port 0 asks the OS for any free port, which is why the app's URL comes from
            // Program.BaseAddress rather than a fixed value.
            var server = Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            server.StartAsync().GetAwaiter().GetResult();
            var context = SynchronizationContext.Current;
            Handheld device = null;
            // Holds the URL the settings had before, which finally writes back.
            string serverUrl = null;
            try
            {
                TestApp.Init();
                Looper.PrepareMainLooper();
                device = Handheld.Launch();
                serverUrl = g.Settings.ServerURL;
                g.Settings.ServerURL = Program.BaseAddress(server);
                // Called again after ServerURL changes, because SetEnvironment is what derives
                // HostURL and WebURL from ServerURL (see SettingTests).
                g.Settings.SetEnvironment(g.Settings.Environment);
                g.SaveSettings();
                body(device, server.Services.GetRequiredService<Store>());
            }
            finally
            {
                // Sign-out and the URL restore run only if the device launched; the context is
                // restored and the server stopped in every case.
                if (device != null)
                {
                    if (g.Settings.IsLoggedIn)
                        AccountManager.Logout();
                    g.Settings.ServerURL = serverUrl;
                    g.Settings.SetEnvironment(g.Settings.Environment);
                    g.SaveSettings();
                    device.Shutdown();
                }
                SynchronizationContext.SetSynchronizationContext(context);
                server.StopAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>Runs device commands; returns the last screen. An open alert (the planned maintenance) is answered first.</summary>
        private static string Run(Handheld device, params string[] lines)
        {
            string screen = device.Screen();
            foreach (var line in lines)
            {
                // Any dialog is dismissed with "answer Got it" unless the command is itself an
                // answer; the check uses the screen from the previous command, or the starting
                // screen.
                if (screen.Contains("dialog (") && !line.StartsWith("answer", StringComparison.Ordinal))
                    device.Execute("answer Got it", out _);
                screen = device.Execute(line, out _);
            }
            return screen;
        }

        private static string SignIn(Handheld device, string password)
        {
            // Returns the screen that follows the sign-in tap.
            return Run(device, "type entryUsername " + UserName, "type entryPassword " + password, "tap buttonSignIn");
        }

        /// <summary>The app's own code outside the device's main thread, as its background work runs.</summary>
        private static T Background<T>(Func<Task<T>> work)
        {
            // Task.Run keeps the app code off the device's main thread; GetResult blocks and
            // rethrows a failure's own exception, not an AggregateException.
            return Task.Run(work).GetAwaiter().GetResult();
        }

        private static void Background(Func<Task> work)
        {
            Task.Run(work).GetAwaiter().GetResult();
        }

        [Fact]
        public void SignInOpensHomeRemembersTheUserAndSignOutReturnsToSignIn()
        {
            OnDevice((device, store) =>
            {
                Assert.StartsWith("== HomePage", SignIn(device, Password));
                var user = DataManager.GetUser(UserName);
                // A nonzero UserID and a stored refresh token show the user was saved locally,
                // which is what lets the relaunch below open the home page directly.
                Assert.True(user.UserID != 0 && user.OktaRefreshToken != null);

                // stop and start again: the remembered user opens the home page
                device.Shutdown();
                device = Handheld.Launch();
                Assert.StartsWith("== HomePage", device.Screen());

                Assert.StartsWith("== LoginPage", Run(device, "tap toolbarMenu", "tap Logout"));
                Assert.False(g.Settings.IsLoggedIn);
            });
        }

        [Fact]
        public void UsernameIconOffersTheRecentUsers()
        {
            OnDevice((device, store) =>
            {
                SignIn(device, Password);
                // Two users sign in and out in turn so both count as recent; typing a password
                // first lets the check below see it cleared when a user is picked.
                Run(device, "tap toolbarMenu", "tap Logout", "type entryUsername ben.porter@northwind.example", "type entryPassword Deliver!2024", "tap buttonSignIn");
                Run(device, "tap toolbarMenu", "tap Logout", "type entryPassword typed");

                string screen = Run(device, "tap spinner_down");
                Assert.Contains("\"Recent Users\" [", screen);
                Assert.Contains(UserName + " | ", screen);
                Assert.Contains("ben.porter@northwind.example | ", screen);

                screen = Run(device, "answer " + UserName);
                Assert.Contains("#entryUsername \"" + UserName + "\"", screen);
                Assert.Contains("#entryPassword \"\" (password)", screen);
            });
        }

        [Fact]
        public void SignInAfterAnEnvironmentSwitchLoadsHome()
        {
            OnDevice((device, store) =>
            {
                var environment = g.Settings.Environment;
                try
                {
                    // Switches to QA before signing in; the finally restores the saved
                    // environment, sets LastEnvironment to NA and saves, whether or not the
                    // asserts pass.
                    Run(device, "tap labelSwitchEnvironment", "answer QA");
                    SignIn(device, Password);
                    // After the wait, the spinner must be stopped and the home page must show its
                    // location and checkpoint button, meaning the home data loaded.
                    string screen = Run(device, "wait 5");
                    Assert.DoesNotContain("#activityIndicator (running)", screen);
                    Assert.Contains("#labelLocation \"HQ Tower\"", screen);
                    Assert.Contains("#buttonPackagesCHECKPOINT", screen);
                }
                finally
                {
                    g.Settings.SetEnvironment(environment);
                    g.Settings.LastEnvironment = Environments.NA;
                    g.SaveSettings();
                }
            });
        }

        [Fact]
        public void WrongPasswordShowsTheErrorAndStaysOnSignIn()
        {
            OnDevice((device, store) =>
            {
                string screen = SignIn(device, "not-the-password");
                Assert.StartsWith("== LoginPage", screen);
                Assert.Contains("#labelErrorMessage \"Incorrect Email and/or Password\"", screen);
                Assert.False(g.Settings.IsLoggedIn);
            });
        }

        [Fact]
        public void ServerRefusingALaterCallSignsOut()
        {
            OnDevice((device, store) =>
            {
                Assert.StartsWith("== HomePage", SignIn(device, Password));
                // With every session expired on the server, the next call, a sync from the menu,
                // is refused, and the app signs out to the login page.
                store.ExpireSessions();

                Assert.StartsWith("== LoginPage", Run(device, "tap toolbarMenu", "tap \"Sync Server\""));
                Assert.False(g.Settings.IsLoggedIn);
            });
        }

        [Fact]
        public void RefreshTakesTheNewTokenAndMovesTheTimes()
        {
            OnDevice((device, store) =>
            {
                Assert.True(Background(() => AccountManager.LoginServer(UserName, Password)).IsSuccess);
                var user = g.CurrentUser;
                string oldToken = user.AuthToken;

                var before = DateTime.UtcNow;
                // Times are checked against the span before to now: expiry is MaxIdleTime seconds
                // later, and the next refresh is a quarter of that capped at 3600, e.g. 7200 gives
                // 1800 and 28800 gives 3600.
                Background(() => AccountManager.RefreshUserAuthToken(user));

                Assert.NotEqual(oldToken, user.AuthToken);
                // The new token is known to the server's store and saved to the local user record.
                Assert.NotNull(store.FindSession(user.AuthToken));
                Assert.Equal(user.AuthToken, DataManager.GetUser(UserName).AuthToken);
                int idle = g.Settings.MaxIdleTime;
                Assert.InRange(g.Settings.AuthTokenExpiryTime, before.AddSeconds(idle), DateTime.UtcNow.AddSeconds(idle));
                Assert.InRange(g.Settings.AuthTokenNextRefreshTime, before.AddSeconds(Math.Min(idle / 4, 3600)), DateTime.UtcNow.AddSeconds(Math.Min(idle / 4, 3600)));
                Assert.False(g.Settings.SignalLogout);
            });
        }

        [Fact]
        public void RefreshRefusedWith401SignalsLogout()
        {
            OnDevice((device, store) =>
            {
                Assert.True(Background(() => AccountManager.LoginServer(UserName, Password)).IsSuccess);
                var user = g.CurrentUser;
                string oldToken = user.AuthToken;
                // Expiring sessions after sign-in makes the refresh get a 401, so SignalLogout is
                // set and the user keeps the old token.
                store.ExpireSessions();

                Background(() => AccountManager.RefreshUserAuthToken(user));

                Assert.True(g.Settings.SignalLogout);
                Assert.Equal(oldToken, user.AuthToken);
            });
        }

        [Fact]
        public void RefusedPasswordForgetsTheStoredPasswordAndRefreshToken()
        {
            OnDevice((device, store) =>
            {
                Assert.True(Background(() => AccountManager.LoginServer(UserName, Password)).IsSuccess);
                Assert.NotNull(DataManager.GetUser(UserName).OktaRefreshToken);

                // The refused second sign-in reports IsUnauthorized and wipes the password and
                // refresh token stored by the first.
                Assert.True(Background(() => AccountManager.LoginServer(UserName, "not-the-password")).IsUnauthorized);

                var user = DataManager.GetUser(UserName);
                Assert.Null(user.Password);
                Assert.Null(user.OktaRefreshToken);
            });
        }
    }
}
