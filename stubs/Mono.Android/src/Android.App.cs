// Stand-in for Mono.Android's Android.App (Activity, Application, the manifest attributes). The host
// drives the activity lifecycle as Android's ActivityThread does: Context.StartActivity with an
// explicit intent runs Launch (create, start, resume, window focus); Perform* run the single
// steps (sleep/resume of the device); Finish runs pause/stop/destroy on the main looper.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
    }

    public class Application : Context
    {
        private static readonly Application instance = new Application();

        public static Context Context
        {
            get { return instance; }
        }

        public override Context ApplicationContext
        {
            get { return instance; }
        }
    }

    public class Activity : Context
    {
        private enum State
        {
            None,
            Created,
            Started,
            Resumed,
            Paused,
            Stopped,
            Destroyed
        }

        private static readonly List<Activity> activities = new List<Activity>();

        private State state = State.None;
        private bool hasFocus;
        private LayoutInflater layoutInflater;
        private View decorView;

        /// <summary>Activities created and not yet destroyed, oldest first (the task's back stack).</summary>
        public static IReadOnlyList<Activity> Activities
        {
            get { lock (activities) { return activities.ToArray(); } }
        }

        public Intent Intent { get; set; }

        public bool IsFinishing { get; private set; }

        public bool IsDestroyed
        {
            get { return state == State.Destroyed; }
        }

        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;

        public IWindowManager WindowManager
        {
            get { return Android.Views.WindowManager.Default; }
        }

        /// <summary>The view with focus in the activity's window (its decor view while the window has focus).</summary>
        public View CurrentFocus
        {
            get { return hasFocus ? (decorView ?? (decorView = new Android.Widget.FrameLayout(this))) : null; }
        }

        public LayoutInflater LayoutInflater
        {
            get { return layoutInflater ?? (layoutInflater = new LayoutInflater(this)); }
        }

        /// <summary>
        /// The lifecycle methods have empty bodies, and the Perform* methods do not check whether
        /// an override calls its base method. Android throws SuperNotCalledException when an
        /// override of a lifecycle method skips the base call.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual void OnWindowFocusChanged(bool hasFocus)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void Finish()
        {
            if (IsFinishing)
            {
                return;
            }
            IsFinishing = true;
            new Handler(Looper.MainLooper).Post(() =>
            {
                PerformPause();
                PerformStop();
                PerformDestroy();
            });
        }

        public void FinishAndRemoveTask()
        {
            // Only this activity is finished. Android also removes the activity's task.
            Finish();
        }

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            new Handler(Looper.MainLooper).Post(() =>
            {
                var results = new Permission[permissions.Length];
                for (int i = 0; i < permissions.Length; i++)
                {
                    // Each permission is settled by PackageManager.Request without any dialog, and
                    // the results arrive on the main looper.
                    results[i] = PackageManager.Request(permissions[i]) ? Permission.Granted : Permission.Denied;
                }
                OnRequestPermissionsResult(requestCode, permissions, results);
            });
        }

        /// <summary>Create, start, resume and give the window focus.</summary>
        public void Launch()
        {
            PerformCreate(null);
            PerformStart();
            PerformResume();
            PerformWindowFocusChanged(true);
        }

        public void PerformCreate(Bundle savedInstanceState)
        {
            lock (activities)
            {
                activities.Add(this);
            }
            state = State.Created;
            OnCreate(savedInstanceState);
        }

        public void PerformStart()
        {
            if (IsFinishing || state == State.Destroyed)
            {
                return;
            }
            if (state == State.Stopped)
            {
                OnRestart();
            }
            state = State.Started;
            OnStart();
        }

        public void PerformResume()
        {
            if (IsFinishing || (state != State.Started && state != State.Paused))
            {
                return;
            }
            state = State.Resumed;
            OnResume();
        }

        public void PerformWindowFocusChanged(bool focus)
        {
            if (focus == hasFocus || (focus && state != State.Resumed))
            {
                return;
            }
            hasFocus = focus;
            OnWindowFocusChanged(focus);
        }

        public void PerformPause()
        {
            if (state != State.Resumed)
            {
                return;
            }
            PerformWindowFocusChanged(false);
            state = State.Paused;
            OnPause();
        }

        public void PerformStop()
        {
            if (state != State.Paused && state != State.Started)
            {
                return;
            }
            state = State.Stopped;
            OnStop();
        }

        public void PerformDestroy()
        {
            if (state == State.Destroyed || state == State.None)
            {
                return;
            }
            state = State.Destroyed;
            lock (activities)
            {
                activities.Remove(this);
            }
            OnDestroy();
        }
    }
}
