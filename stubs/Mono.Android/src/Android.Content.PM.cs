// Stand-in for Mono.Android's Android.Content.PM (PackageManager, Permission, ConfigChanges,
// ScreenOrientation). The package manager knows the installed packages and the app's granted
// permissions; both are plain sets the host may change (e.g. install another app).
using System;
using System.Collections.Generic;

namespace Android.Content.PM
{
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

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            lock (InstalledPackages)
            {
                if (packageName != Context.AppPackageName && !InstalledPackages.Contains(packageName))
                {
                    throw new NameNotFoundException(packageName);
                }
            }
            return new PackageInfo { PackageName = packageName };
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
