// Stand-in for the part of Xamarin.Forms.Platform.Android's Platform that the core relies on without
// drawing: every element of the app's pages is platform-enabled (so alerts, busy signals and other
// pending page actions go out), and pages get Appearing/Disappearing as their renderers would give
// when shown or hidden (main page, modal stack, navigation stacks). A page pushed on a navigation
// stack appears, and the one under it disappears, from the main looper once the push transition
// has run, as the navigation renderer's fragment transaction shows it on a phone.
using System.Linq;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal static class HeadlessPlatform
    {
        // Android's fragment open transition, which the navigation renderer waits out on a push.
        private const int TransitionDuration = 220;

        private static readonly Handler handler = new Handler(Looper.MainLooper);
        private static Page shown;

        public static void Attach(Application application)
        {
            application.DescendantAdded += (s, e) => Enable(e.Element);
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                {
                    Show(application);
                }
            };
            application.ModalPushed += (s, e) => Show(application);
            application.ModalPopped += (s, e) => Show(application);
        }

        private static void Enable(Element element)
        {
            var visual = element as VisualElement;
            if (visual != null && !visual.IsPlatformEnabled)
            {
                visual.IsPlatformEnabled = true;
            }
            var navigation = element as NavigationPage;
            if (navigation != null)
            {
                navigation.Pushed += (s, e) =>
                {
                    Enable(e.Page);
                    handler.PostDelayed(() =>
                    {
                        // a page popped or covered again before its transition ended never appears
                        if (navigation.CurrentPage != e.Page)
                        {
                            return;
                        }
                        foreach (var page in navigation.Navigation.NavigationStack.Where(p => p != e.Page).ToList())
                        {
                            ((IPageController)page).SendDisappearing();
                        }
                        ((IPageController)e.Page).SendAppearing();
                    }, TransitionDuration);
                };
                navigation.Popped += (s, e) =>
                {
                    ((IPageController)e.Page).SendDisappearing();
                    ((IPageController)navigation.CurrentPage)?.SendAppearing();
                };
                navigation.PoppedToRoot += (s, e) =>
                {
                    foreach (var page in ((PoppedToRootEventArgs)e).PoppedPages)
                    {
                        ((IPageController)page).SendDisappearing();
                    }
                    ((IPageController)navigation.CurrentPage)?.SendAppearing();
                };
            }
            foreach (var child in element.LogicalChildren.ToList())
            {
                Enable(child);
            }
        }

        /// <summary>The page on top (topmost modal, else the main page) appears; the one before disappears.</summary>
        public static void Show(Application application)
        {
            var main = application?.MainPage;
            if (main == null)
            {
                return;
            }
            Enable(main);
            var top = main.Navigation.ModalStack.LastOrDefault() ?? main;
            Enable(top);
            if (top != shown)
            {
                ((IPageController)shown)?.SendDisappearing();
                shown = top;
            }
            ((IPageController)top).SendAppearing();
        }
    }
}
