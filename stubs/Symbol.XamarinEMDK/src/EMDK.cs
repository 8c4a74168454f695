// Stand-in for Zebra's Symbol.XamarinEMDK (EMDK for Xamarin): the EMDK service of a Zebra handheld.
// GetEMDKManager answers Success and opens the manager on the main looper (OnOpened), as the service
// does; ProfileManager.ProcessProfile applies a profile by name and keeps it in AppliedProfiles.
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Symbol.XamarinEMDK
{
    public sealed class EMDKResults : Java.Lang.Object
    {
        public sealed class STATUS_CODE : Java.Lang.Object
        {
            public static readonly STATUS_CODE Success = new STATUS_CODE("SUCCESS");
            public static readonly STATUS_CODE Failure = new STATUS_CODE("FAILURE");
            public static readonly STATUS_CODE CheckXml = new STATUS_CODE("CHECK_XML");

            private readonly string name;

            private STATUS_CODE(string name)
            {
                this.name = name;
            }

            public override string ToString()
            {
                return name;
            }
        }

        internal EMDKResults(STATUS_CODE statusCode, string statusString)
        {
            StatusCode = statusCode;
            StatusString = statusString;
        }

        public STATUS_CODE StatusCode { get; }

        public string StatusString { get; }
    }

    public sealed class EMDKManager : Java.Lang.Object
    {
        public interface IEMDKListener
        {
            void OnOpened(EMDKManager emdkManager);
            void OnClosed();
        }

        public enum FEATURE_TYPE
        {
            Barcode,
            Profile
        }

        private ProfileManager profileManager;
        private bool released;

        private EMDKManager()
        {
        }

        public static EMDKResults GetEMDKManager(Context context, IEMDKListener listener)
        {
            var manager = new EMDKManager();
            new Handler(Looper.MainLooper).Post(() => listener.OnOpened(manager));
            return new EMDKResults(EMDKResults.STATUS_CODE.Success, string.Empty);
        }

        public Java.Lang.Object GetInstance(FEATURE_TYPE featureType)
        {
            if (released)
            {
                throw new Java.Lang.IllegalStateException("EMDKManager is released");
            }
            if (featureType == FEATURE_TYPE.Profile)
            {
                return profileManager ?? (profileManager = new ProfileManager());
            }
            // For FEATURE_TYPE.Barcode this stub gives null, unlike the EMDK, which returns a
            // BarcodeManager that callers cast and use for scanning.
            return null;
        }

        public void Release()
        {
            released = true;
            profileManager = null;
        }
    }

    public sealed class ProfileManager : Java.Lang.Object
    {
        public enum PROFILE_FLAG
        {
            Set,
            Get,
            Reset
        }

        private static readonly List<string> applied = new List<string>();

        internal ProfileManager()
        {
        }

        /// <summary>Profiles set on the device, in order.</summary>
        public static IReadOnlyList<string> AppliedProfiles
        {
            get { lock (applied) { return applied.ToArray(); } }
        }

        public EMDKResults ProcessProfile(string profileName, PROFILE_FLAG profileFlag, string[] extraData)
        {
            if (string.IsNullOrEmpty(profileName))
            {
                return new EMDKResults(EMDKResults.STATUS_CODE.Failure, string.Empty);
            }
            if (profileFlag == PROFILE_FLAG.Set)
            {
                lock (applied)
                {
                    applied.Add(profileName);
                }
            }
            // Any non-empty name passes here, and a Set is only recorded before Success comes back
            // with an empty StatusString. The EMDK applies a profile defined in the app's
            // EMDKConfig.xml and can answer CheckXml, with its result XML in StatusString.
            return new EMDKResults(EMDKResults.STATUS_CODE.Success, string.Empty);
        }
    }
}

namespace Symbol.XamarinEMDK.Barcode
{
    public sealed class BarcodeManager : Java.Lang.Object
    {
        private BarcodeManager()
        {
        }
    }
}
