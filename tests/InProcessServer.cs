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
    /// The stand-in server started in-process on a free port, the app pointed at it through
    /// Setting.ServerURL as a fresh install, and signed in on AccountManager.LoginServer's
    /// stored-token path (the sign-in service's refresh token kept from an earlier sign-in).
    /// </summary>
    public sealed class InProcessServer
    {
        private static Data g => Data.Instance;
        private string appServerUrl;

        public WebApplication Web { get; private set; }
        public Store Store { get; private set; }

        public static async Task<InProcessServer> StartAsync()
        {
            TestApp.Init();
            var server = new InProcessServer { Web = Program.Build(new[] { "--urls", "http://127.0.0.1:0" }) };
            await server.Web.StartAsync();
            server.Store = server.Web.Services.GetRequiredService<Store>();
            CrossConnectivity.ForcedState = true;
            return server;
        }

        /// <summary>A fresh install pointed at the server: nothing synced yet.</summary>
        public void PointAppAtServer()
        {
            if (g.Settings == null)
                g.LoadSettings();
            appServerUrl = appServerUrl ?? g.Settings.ServerURL;
            g.Settings.ServerURL = Program.BaseAddress(Web);
            g.Settings.SetEnvironment(g.Settings.Environment);
            DataManager.EraseLocalData();
            g.Settings.LastSyncDate = Util.InitialDate;
            g.Settings.IsSyncSystemDataRequired = true;
            g.Settings.SignalLogout = false;
            ServiceClient.CacheSysSetting = null;
        }

        /// <summary>The user signed in on this device before: the app kept a refresh token the server issued.</summary>
        public void KeepSignInToken(string userName, string password)
        {
            string token;
            lock (Store.Sync)
                token = Store.NewRefreshToken(Store.Id(Store.FindUser(userName)));
            var user = DataManager.GetUser(userName) ?? new User();
            user.UserName = userName;
            user.OktaRefreshToken = token;
            user.Password = Hash.GetHash(password, HashAlgorithm.Sha256);
            DataManager.SaveUser(user);
        }

        /// <summary>Points the app at the server, signs in and runs the first sync, as after sign-in.</summary>
        public async Task SignInAndSync(string userName, string password)
        {
            PointAppAtServer();
            KeepSignInToken(userName, password);
            var response = await AccountManager.LoginServer(userName, password);
            Assert.True(response.IsSuccess, response.StatusCode.ToString());
            Assert.True(await SyncManager.Sync(null));
        }

        /// <summary>Signed out, the local data gone, the app pointed back where it was, the server stopped.</summary>
        public async Task StopAsync()
        {
            CrossConnectivity.ForcedState = null;
            AccountManager.Logout();
            DataManager.EraseLocalData();
            g.Settings.SignalLogout = false;
            if (appServerUrl != null)
                g.Settings.ServerURL = appServerUrl;
            g.Settings.SetEnvironment(g.Settings.Environment);
            g.SaveSettings();
            await Web.StopAsync();
            await Web.DisposeAsync();
        }
    }

    /// <summary>Tests against the in-process server with anna signed in and synced.</summary>
    public abstract class SignedInServerTests : IAsyncLifetime
    {
        protected static Data g => Data.Instance;
        protected InProcessServer server;
        protected Store store => server.Store;

        public async Task InitializeAsync()
        {
            server = await InProcessServer.StartAsync();
            await server.SignInAndSync("anna.clerk@northwind.example", "Parcel#2024");
        }

        public virtual Task DisposeAsync()
        {
            return server.StopAsync();
        }
    }
}
