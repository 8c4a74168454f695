// Stand-in for Xamarin.Forms.Platform.Android's Forms.Init: puts a headless platform in place
// (Device.PlatformServices on the Android main looper, Device.Info, the renderer registrar, the
// system resources provider) and routes the pages' DisplayAlert / DisplayActionSheet /
// DisplayPromptAsync messages into Dialogs, where a console device shows and answers them.
using System;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.Dependency(typeof(ResourcesProvider))]
[assembly: Xamarin.Forms.Dependency(typeof(Deserializer))]

namespace Xamarin.Forms
{
    public static class Forms
    {
        private static readonly object subscriber = new object();

        public static bool IsInitialized { get; private set; }

        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (Looper.MainLooper.Thread == null)
            {
                Looper.PrepareMainLooper();
            }
            if (IsInitialized)
            {
                return;
            }

            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });

            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, args) => Dialogs.Show(new Dialog(args)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, args) => Dialogs.Show(new Dialog(args)));
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, args) => Dialogs.Show(new Dialog(args)));

            IsInitialized = true;
        }
    }
}
