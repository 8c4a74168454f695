/*
 * Builds the shared UI's pages on the Android device emulation and checks their view models and
 * named controls, then drives the sign-in page through typed commands. OnMainThread launches the
 * device with the test thread as its main thread. It shuts the device down and puts back the
 * runner's SynchronizationContext even when a step throws. Navigation calls are not awaited:
 * device.WaitIdle runs the looper until they settle, and Top then reads the current page.
 * RequestCounter listens to HttpClient's diagnostic events, so a test can show that a rejected
 * sign-in sent no request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Android.OS;
using AndroidDevice;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using FensaZo.Shared.UI;
using FensaZo.Shared.UI.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// The shared UI's pages built from their XAML with their view models, on the stand-in device as
    /// the app creates them, and the sign-in page's input checks as the user meets them.
    /// </summary>
    [Collection("App")]
    public class UiPageTests
    {
        /// <summary>
        /// Data.Instance is shared by every test in the collection, so state changed here is put
        /// back in a finally.
        /// </summary>
        private static Data g => Data.Instance;

        /// <summary>
        /// The inner finally shuts down a device that did launch. The outer one restores the
        /// runner's context even if Init, PrepareMainLooper or Launch throws, because Forms and the
        /// looper replace the current context.
        /// </summary>
        private static void OnMainThread(Action<Handheld> body)
        {
            var context = SynchronizationContext.Current;
            try
            {
                TestApp.Init();
                Looper.PrepareMainLooper();
                var device = Handheld.Launch();
                try
                {
                    body(device);
                }
                finally
                {
                    device.Shutdown();
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        /// <summary>
        /// Assert.IsType fails the test unless the navigation stack's current page is exactly T,
        /// and it returns the page already cast.
        /// </summary>
        private static T Top<T>() where T : Page
        {
            return Assert.IsType<T>(((NavigationPage)Application.Current.MainPage).CurrentPage);
        }

        [Fact]
        public void EachKindOfPageBuildsFromItsXamlWithItsViewModel()
        {
            OnMainThread(device =>
            {
                // Kept so the finally can restore the user for tests that run later.
                var previousUser = g.CurrentUser;
                try
                {
                    // ContentPage from XAML, with a ContentView-like footer inheriting its view model
                    var login = Top<LoginPage>();
                    Assert.IsType<LoginViewModel>(login.BindingContext);
                    Assert.NotNull(login.FindByName<PbEntry>("entryUsername"));
                    // Single throws if the content holds no LoginFooter or more than one.
                    var footer = ((StackLayout)login.Content).Children.OfType<LoginFooter>().Single();
                    // The same instance, not an equal one, shows the footer inherits the page's
                    // context rather than making its own.
                    Assert.Same(login.BindingContext, footer.BindingContext);
                    Assert.Equal(TextResources.copyright, footer.FindByName<Label>("labelCopyright").Text);

                    // a signed-in user with the receive right, as the app loads it after sign-in
                    AccountManager.SaveUser(new User { UserID = 7, UserName = "ui.tests@northwind.example", HasBasicReceive = true, AllowAllLocations = true });
                    // Read back from the database, so CurrentUser is the stored form of the user,
                    // as after a real sign-in.
                    g.CurrentUser = DataManager.GetUser("ui.tests@northwind.example");
                    // Cleared here and again in the finally, so the workflow page's layout choice
                    // starts from an empty Layouts collection.
                    g.Layouts.Clear();

                    // page with a parameterized constructor, opened as the home page's Receive tile opens it
                    var navigation = Application.Current.MainPage.Navigation;
                    // Not awaited: the push completes only while WaitIdle runs the main looper.
                    navigation.PushAsync(new WorkflowPage(CollectionType.PACKAGE, WorkFlowType.RECEIVE));
                    device.WaitIdle();
                    var workflow = Top<WorkflowPage>();
                    var workflowVm = Assert.IsType<WorkflowViewModel>(workflow.BindingContext);
                    Assert.Equal("Receive", g.CurrentLayout.Name);
                    Assert.NotNull(workflow.FindByName<PbButton>("buttonSave"));

                    // popup: the carrier choice for a barcode that decodes for several carriers
                    var assets = new Assets { Decodes = new List<Decode> { new Decode(), new Decode() } };
                    PopupNavigation.Instance.PushAsync(new DecodeList(workflowVm, assets));
                    device.WaitIdle();
                    var popup = Assert.IsType<DecodeList>(PopupNavigation.Instance.PopupStack.Last());
                    Assert.IsType<DecodeListViewModel>(popup.BindingContext);
                    Assert.Equal(2, popup.FindByName<ListView>("listDecode").ItemsSource.Cast<object>().Count());
                    // Popped so the popup does not sit above the pages pushed next.
                    PopupNavigation.Instance.PopAsync();
                    device.WaitIdle();

                    // ContentView, as the manifest form item makes it
                    var manifest = new ManifestView(workflowVm);
                    Assert.Same(workflowVm, manifest.BindingContext);
                    Assert.NotNull(manifest.FindByName<ListView>("packageList"));

                    // list page, as the home page's location picker opens it
                    var field = new MobilePopupList { FieldName = "LocationBuilding", ValueField = "", Caption = TextResources.multi_location_title };
                    navigation.PushAsync(new SearchPage(field, true));
                    device.WaitIdle();
                    var search = Top<SearchPage>();
                    Assert.IsType<SearchViewModel>(search.BindingContext);
                    Assert.NotNull(search.FindByName<ListView>("searchList"));
                    // Checked after every step, so a crash anywhere in the sequence fails here.
                    Assert.DoesNotContain("FATAL EXCEPTION", device.Screen());
                }
                finally
                {
                    // Restores the shared user even if an assertion above failed.
                    g.CurrentUser = previousUser;
                    g.Layouts.Clear();
                }
            });
        }

        [Fact]
        public void SignInWithAnEmptyFieldDoesNothing()
        {
            OnMainThread(device =>
            {
                // The using ends the diagnostic subscriptions before the device shuts down.
                using (var requests = new RequestCounter())
                {
                    // The password is left empty, so the sign-in must stop at the input check.
                    device.Execute("type entryUsername anna.clerk@northwind.example", out _);
                    string screen = device.Execute("tap buttonSignIn", out _);

                    Assert.StartsWith("== LoginPage", screen);
                    var vm = (LoginViewModel)Top<LoginPage>().BindingContext;
                    Assert.False(vm.IsError);
                    // No error flag and no request: an empty field is ignored without a message.
                    Assert.Equal(0, requests.Count);
                }
            });
        }

        [Fact]
        public void SignInWithAUserNameThatIsNotAnEmailShowsTheInvalidEmailMessage()
        {
            OnMainThread(device =>
            {
                using (var requests = new RequestCounter())
                {
                    device.Execute("type entryUsername anna.clerk", out _);
                    device.Execute("type entryPassword Parcel#2024", out _);
                    string screen = device.Execute("tap buttonSignIn", out _);

                    Assert.StartsWith("== LoginPage", screen);
                    // The message is read from the rendered screen, so it must be visible and not
                    // just set on the view model.
                    Assert.Contains(TextResources.login_error_invalid_email, screen);
                    Assert.Equal(0, requests.Count);
                }
            });
        }

        /// <summary>Counts the HTTP requests the app starts while it is alive.</summary>
        private sealed class RequestCounter : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>, IDisposable
        {
            /// <summary>
            /// The subscription to AllListeners, which reports each DiagnosticListener, including
            /// those that already exist.
            /// </summary>
            private readonly IDisposable subscription;
            /// <summary>
            /// One subscription per HTTP diagnostic listener, each disposed with the counter.
            /// </summary>
            private readonly List<IDisposable> listeners = new List<IDisposable>();
            /// <summary>
            /// Requests may start on other threads, so the count is incremented with Interlocked
            /// and read with Volatile.
            /// </summary>
            private int count;

            public RequestCounter()
            {
                subscription = DiagnosticListener.AllListeners.Subscribe(this);
            }

            public int Count => Volatile.Read(ref count);

            public void OnNext(DiagnosticListener listener)
            {
                // The handler asks whether the activity name is enabled before writing its Start
                // event, so the filter has to pass both names.
                if (listener.Name == "HttpHandlerDiagnosticListener")
                    listeners.Add(listener.Subscribe(this, name => name == "System.Net.Http.HttpRequestOut.Start" || name == "System.Net.Http.HttpRequestOut"));
            }

            public void OnNext(KeyValuePair<string, object> value)
            {
                // Only Start is counted, so each request adds one even though its activity also
                // raises a Stop event.
                if (value.Key == "System.Net.Http.HttpRequestOut.Start")
                    Interlocked.Increment(ref count);
            }

            /// <summary>
            /// No completion handling is needed, since only the count matters.
            /// </summary>
            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }

            public void Dispose()
            {
                // The per-listener subscriptions go first, then the one that would add new
                // listeners.
                listeners.ForEach(o => o.Dispose());
                subscription.Dispose();
            }
        }
    }
}
