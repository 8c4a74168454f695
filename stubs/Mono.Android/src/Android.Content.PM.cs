// Stand-in for Mono.Android's Android.Content.PM (PackageManager, Permission, ConfigChanges,
// ScreenOrientation). The package manager knows the installed packages and the app's granted
// permissions; both are plain sets the host may change (e.g. install another app).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Android.Content.PM
{
    /// <summary>
    /// Only the constants the app uses are present, and package and permission queries answer from
    /// the static sets below instead of from the system.
    /// </summary>
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        Locked = 14
    }

    [Flags]
    public enum PackageInfoFlags
    {
        None = 0
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }

        /// <summary>android:versionName of the app's manifest.</summary>
        public string VersionName { get; internal set; }

        /// <summary>android:versionCode of the app's manifest.</summary>
        public int VersionCode { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        public class NameNotFoundException : Android.Util.AndroidException
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }

        /// <summary>Packages installed besides the app itself.</summary>
        public static ISet<string> InstalledPackages { get; } = new HashSet<string>();

        /// <summary>Runtime permissions the user has granted to the app.</summary>
        public static ISet<string> GrantedPermissions { get; } = new HashSet<string>();

        /// <summary>How the user answers a runtime permission request (true: Allow).</summary>
        public static bool GrantOnRequest { get; set; } = true;

        /// <summary>
        /// The flags argument is ignored here, whereas Android uses it to choose which extra
        /// PackageInfo fields to fill.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            lock (InstalledPackages)
            {
                if (packageName != Context.AppPackageName && !InstalledPackages.Contains(packageName))
                {
                    throw new NameNotFoundException(packageName);
                }
            }
            var info = new PackageInfo { PackageName = packageName };
            if (packageName == Context.AppPackageName)
            {
                ReadManifest(info);
            }
            return info;
        }

        /// <summary>The version of the app, from the AndroidManifest.xml embedded in the app assembly.</summary>
        private static void ReadManifest(PackageInfo info)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            // If no manifest resource is found, VersionName stays null and VersionCode stays 0,
            // unlike on Android; a versionCode that fails to parse also gives 0.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("AndroidManifest.xml", StringComparison.OrdinalIgnoreCase));
                if (name == null)
                {
                    continue;
                }
                using (var stream = assembly.GetManifestResourceStream(name))
                {
                    var root = XDocument.Load(stream).Root;
                    info.VersionName = (string)root.Attribute(android + "versionName");
                    int code;
                    int.TryParse((string)root.Attribute(android + "versionCode"), out code);
                    info.VersionCode = code;
                }
                return;
            }
        }

        internal static bool IsGranted(string permission)
        {
            lock (GrantedPermissions)
            {
                return GrantedPermissions.Contains(permission);
            }
        }

        internal static bool Request(string permission)
        {
            lock (GrantedPermissions)
            {
                if (!GrantedPermissions.Contains(permission) && GrantOnRequest)
                {
                    GrantedPermissions.Add(permission);
                }
                return GrantedPermissions.Contains(permission);
            }
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
        }
    }
}
