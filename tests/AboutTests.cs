using System;
using System.Linq;
using AndroidDevice;
using FensaZo.Shared.BL;
using FensaZo.Stubs.Server;
using Program = FensaZo.Stubs.Server.Program;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static FensaZo.Tests.TestApp;

namespace FensaZo.Tests
{
    /// <summary>
    /// Jobs of the sign-in page's links and the About page, on the stand-in device: forgot
    /// password against an in-process stand-in server, and the environment switch.
    /// </summary>
    [Collection("App")]
    public class AboutTests
    {
        private static Data g => Data.Instance;

        [Fact]
        public void ForgotPasswordSendsTheAddressToTheGateway()
        {
            // Port 0 lets the system pick a free port; the bound address is read back later with
            // Program.BaseAddress.
            var server = Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            server.StartAsync().GetAwaiter().GetResult();
            try
            {
                // The Store comes from the server's own service container, so the test sees
                // exactly what the server recorded.
                var store = server.Services.GetRequiredService<Store>();
                OnDevice(device =>
                {
                    g.Settings.ServerURL = Program.BaseAddress(server);
                    g.Settings.SetEnvironment(Environments.LOCAL);

                    Run(device, "tap labelForgotPassword");
                    // An address the page rejects shows "Invalid", and the empty request list
                    // proves nothing reached the server.
                    Run(device, "type entryEmail not-an-address");
                    string screen = Run(device, "tap buttonSend");
                    Assert.Contains("#labelErrorMessage \"Invalid\"", screen);
                    Assert.Empty(store.PasswordResetRequests);

                    // The address is typed with spaces around it, and the assertion below expects
                    // it without them, so the page trims before sending.
                    Run(device, "type entryEmail  ben.porter@northwind.example ");
                    screen = Run(device, "tap buttonSend");

                    Assert.StartsWith("== ForgotPasswordPage", screen);
                    Assert.Contains("#labelSuccessMessage \"Password recovery link should be sent", screen);
                    var request = Assert.Single(store.PasswordResetRequests);
                    Assert.Equal("ben.porter@northwind.example", (string)request["email"]);
                    // The reset link is built from the settings' WebURL plus the reset route, and
                    // the client id comes from the settings too.
                    Assert.Equal(g.Settings.WebURL + "/#/uam_resetPassword", (string)request["passwordResetUrl"]);
                    Assert.Equal(g.Settings.HorizonClientId, (string)request["clientId"]);
                });
            }
            finally
            {
                // Stopped in finally so a failed assertion does not leave the server listening.
                server.StopAsync().GetAwaiter().GetResult();
            }
        }

        [Fact]
        public void SwitchingEnvironmentMarksDataForErasingAndLogsOutAtNextStart()
        {
            try
            {
                OnDevice(device =>
                {
                    // PROD is saved with the erase flag cleared, so any flag seen afterwards was
                    // set by the switch.
                    g.Settings.SetEnvironment(Environments.PROD);
                    g.Settings.IsEraseDataRequired = false;
                    g.SaveSettings();

                    Run(device, "tap labelSwitchEnvironment");
                    // "answer QA" picks QA in the dialog that the tap opened.
                    string screen = Run(device, "answer QA");

                    Assert.Contains("#labelEnvironment \"QA\"", screen);
                    var saved = DataManager.GetSetting();
                    Assert.Equal(Environments.QA, saved.Environment);
                    Assert.True(saved.IsEraseDataRequired);
                    // Switching to QA also moves the Horizon API address to the QA gateway.
                    Assert.Equal("https://api-qa.gateway.example/horizon", g.Settings.HorizonApiUrl);

                    // as if the last sync ran against PROD and the user stayed signed in
                    g.Settings.LastEnvironment = Environments.PROD;
                    g.Settings.IsEraseDataRequired = false;
                    g.Settings.IsLoggedIn = true;
                    g.SaveSettings();
                });

                // the next start sees the environment differ from the last sync's
                OnDevice(device =>
                {
                    // This second launch starts with Environment QA but LastEnvironment PROD, so
                    // the app signs out, marks data for erasing and shows the sign-in page.
                    Assert.StartsWith("== LoginPage", device.Screen());
                    var saved = DataManager.GetSetting();
                    Assert.False(saved.IsLoggedIn);
                    Assert.True(saved.IsEraseDataRequired);
                });
            }
            finally
            {
                // Restores PROD with the flags cleared and saves it, so later tests do not start
                // signed in or marked for erasing.
                g.Settings.SetEnvironment(Environments.PROD);
                g.Settings.LastEnvironment = Environments.NA;
                g.Settings.IsEraseDataRequired = false;
                g.Settings.IsLoggedIn = false;
                g.SaveSettings();
            }
        }
    }
}
