// Stand-in for Mono.Android's Android.Content (Context, Intent, IntentFilter, BroadcastReceiver and
// its attribute) and Android.Net.Uri. Context keeps the system's broadcast registry: SendBroadcast
// delivers an Intent to every receiver registered with a matching IntentFilter, on the main looper,
// as Android does for receivers registered at run time.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        private sealed class Registration
        {
            public Context Owner;
            public BroadcastReceiver Receiver;
            public IntentFilter Filter;
        }

        private static readonly List<Registration> registrations = new List<Registration>();
        private static readonly List<Intent> startedIntents = new List<Intent>();
        private static readonly PackageManager packageManager = new PackageManager();
        private static readonly Resources resources = new Resources();
        private static readonly ContentResolver contentResolver = new ContentResolver();
        private static readonly AssetManager assets = new AssetManager();

        public const string InputMethodService = "input_method";

        /// <summary>The app's package name, as in its manifest.</summary>
        public static string AppPackageName { get; set; } = "com.pb.fensazo";

        public virtual Context ApplicationContext
        {
            get { return Application.Context; }
        }

        public virtual string PackageName
        {
            get { return AppPackageName; }
        }

        public virtual PackageManager PackageManager
        {
            get { return packageManager; }
        }

        public virtual Resources Resources
        {
            get { return resources; }
        }

        public virtual ContentResolver ContentResolver
        {
            get { return contentResolver; }
        }

        public virtual AssetManager Assets
        {
            get { return assets; }
        }

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            // Only the input method service exists here, and every other name gives null. Android
            // returns a service for each name it knows.
            return name == InputMethodService ? Android.Views.InputMethods.InputMethodManager.Default : null;
        }

        /// <summary>Implicit intents the app asked the system to start (nothing else is installed to take them).</summary>
        public static IReadOnlyList<Intent> StartedIntents
        {
            get { lock (startedIntents) { return startedIntents.ToArray(); } }
        }

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (registrations)
            {
                registrations.Add(new Registration { Owner = this, Receiver = receiver, Filter = filter });
            }
            // Always null, because this stub keeps no sticky broadcasts. Android returns the
            // current sticky intent that matches the filter, if there is one.
            return null;
        }

        public virtual void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (registrations)
            {
                if (registrations.RemoveAll(r => r.Receiver == receiver) == 0)
                {
                    throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
                }
            }
        }

        public virtual void SendBroadcast(Intent intent)
        {
            List<Registration> targets = new List<Registration>();
            lock (registrations)
            {
                foreach (var r in registrations)
                {
                    // Receivers are matched on the action alone. Android also checks the intent's
                    // data and categories against the filter.
                    if (r.Filter != null && r.Filter.MatchAction(intent.Action))
                    {
                        targets.Add(r);
                    }
                }
            }

            var handler = new Handler(Looper.MainLooper);
            foreach (var target in targets)
            {
                var t = target;
                handler.Post(() =>
                {
                    bool stillRegistered;
                    lock (registrations)
                    {
                        stillRegistered = registrations.Contains(t);
                    }
                    if (stillRegistered)
                    {
                        t.Receiver.OnReceive(t.Owner, intent);
                    }
                });
            }
        }

        /// <summary>
        /// An explicit intent (new Intent(context, typeof(SomeActivity))) launches that activity
        /// on the main looper: OnCreate, OnStart, OnResume, then window focus. Any other intent is
        /// recorded in StartedIntents.
        /// </summary>
        public virtual void StartActivity(Intent intent)
        {
            if (Looper.MainLooper.Thread == null)
            {
                Looper.PrepareMainLooper();
            }

            // An implicit intent is only recorded here. Android resolves it to an installed
            // activity and throws ActivityNotFoundException when none matches.
            if (intent.ComponentType == null)
            {
                lock (startedIntents)
                {
                    startedIntents.Add(intent);
                }
                return;
            }

            new Handler(Looper.MainLooper).Post(() =>
            {
                var activity = (Activity)Activator.CreateInstance(intent.ComponentType);
                activity.Intent = intent;
                activity.Launch();
            });
        }

        public virtual Permission CheckSelfPermission(string permission)
        {
            return PackageManager.IsGranted(permission) ? Permission.Granted : Permission.Denied;
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string DataString
        {
            get { return Data?.ToString(); }
        }

        /// <summary>The activity class of an explicit intent.</summary>
        public Type ComponentType { get; private set; }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name)
        {
            object value;
            return extras.TryGetValue(name, out value) ? value as string : null;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        private readonly List<string> actions = new List<string>();

        public IntentFilter()
        {
        }

        public IntentFilter(string action)
        {
            actions.Add(action);
        }

        public void AddAction(string action)
        {
            actions.Add(action);
        }

        public bool MatchAction(string action)
        {
            return action != null && actions.Contains(action);
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public string Name { get; set; }
    }
}

namespace Android.Net
{
    public abstract class Uri : Java.Lang.Object
    {
        private sealed class StringUri : Uri
        {
            private readonly string text;

            public StringUri(string text)
            {
                this.text = text;
            }

            public override string ToString()
            {
                return text;
            }
        }

        public static Uri Parse(string uriString)
        {
            // The text is kept as given, so a null string gives a Uri whose ToString is null.
            // Android's Uri.Parse throws NullPointerException for null.
            return new StringUri(uriString);
        }
    }
}
