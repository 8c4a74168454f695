// Stand-in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity (on the Mono.Android stand-in's
// Activity instead of AppCompatActivity). LoadApplication makes the app current; the lifecycle sends
// the app's start, sleep and resume as the real activity does; the back key goes to the open dialog,
// the top modal page or the main page before the activity finishes.
using System;
using System.Linq;
using Android.App;
using Android.OS;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        private enum LifecycleState
        {
            None,
            OnCreate,
            OnStart,
            OnResume,
            OnPause,
            OnStop,
            OnRestart,
            OnDestroy
        }

        private Application application;
        private LifecycleState previousState;
        private LifecycleState currentState;

        /// <summary>
        /// This stub only stores the value and nothing here reads it. In Xamarin.Forms, the Android
        /// renderers inflate the tab layout from this resource.
        /// </summary>
        public static int TabLayoutResource { get; set; }

        /// <summary>
        /// This stub only stores the value and nothing here reads it. In Xamarin.Forms, the Android
        /// renderers inflate the toolbar from this resource.
        /// </summary>
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }
            this.application = application;
            Application.SetCurrentApplication(application);
            HeadlessPlatform.Attach(application);
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetState(LifecycleState.OnCreate);
        }

        protected override void OnStart()
        {
            base.OnStart();
            SetState(LifecycleState.OnStart);
        }

        protected override void OnRestart()
        {
            base.OnRestart();
            SetState(LifecycleState.OnRestart);
        }

        protected override void OnResume()
        {
            base.OnResume();
            SetState(LifecycleState.OnResume);
            if (application != null)
            {
                HeadlessPlatform.Show(application);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            SetState(LifecycleState.OnPause);
        }

        protected override void OnStop()
        {
            base.OnStop();
            SetState(LifecycleState.OnStop);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SetState(LifecycleState.OnDestroy);
        }

        public override void OnBackPressed()
        {
            if (Dialogs.Dismiss())
            {
                return;
            }

            var main = application?.MainPage;
            if (main != null)
            {
                var modal = main.Navigation.ModalStack.LastOrDefault();
                if (modal != null)
                {
                    if (!modal.SendBackButtonPressed())
                    {
                        main.Navigation.PopModalAsync();
                    }
                    return;
                }
                if (main.SendBackButtonPressed())
                {
                    return;
                }
            }
            base.OnBackPressed();
        }

        private void SetState(LifecycleState state)
        {
            previousState = currentState;
            currentState = state;
            if (application == null)
            {
                return;
            }
            if (previousState == LifecycleState.OnCreate && currentState == LifecycleState.OnStart)
            {
                application.SendStart();
            }
            else if (previousState == LifecycleState.OnRestart && currentState == LifecycleState.OnStart)
            {
                application.SendResume();
            }
            else if (previousState == LifecycleState.OnPause && currentState == LifecycleState.OnStop)
            {
                application.SendSleep();
            }
        }
    }
}
