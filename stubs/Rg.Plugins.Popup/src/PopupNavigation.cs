// Stand-in for Rg.Plugins.Popup.Services.PopupNavigation and IPopupNavigation (package Rg.Plugins.Popup): the popup stack, kept in process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        Task PopAsync(bool animate = true);

        Task PopAllAsync(bool animate = true);

        Task RemovePageAsync(PopupPage page, bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        static readonly IPopupNavigation instance = new PopupNavigationImpl();

        public static IPopupNavigation Instance => instance;
    }

    internal class PopupNavigationImpl : IPopupNavigation
    {
        readonly object sync = new object();
        readonly List<PopupPage> stack = new List<PopupPage>();

        /// <summary>The open popups, the top one last.</summary>
        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (sync)
                    return stack.ToList();
            }
        }

        /// <summary>
        /// The animate argument is ignored and the task is already complete on return, whereas
        /// Rg.Plugins.Popup shows the page on the platform's popup layer and, when animate is true,
        /// completes only after the page's Animation has run.
        /// </summary>
        public Task PushAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            lock (sync)
            {
                if (stack.Contains(page))
                    throw new InvalidOperationException("The page has been pushed already. Pop or remove the page before to push it again");
                stack.Add(page);
            }
            // As on a device, the popup takes the application as parent so its resources resolve.
            page.Parent = Application.Current;
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            PopupPage page;
            lock (sync)
            {
                if (stack.Count == 0)
                    throw new IndexOutOfRangeException("No Page in PopupStack");
                page = stack[stack.Count - 1];
            }
            return RemovePageAsync(page, animate);
        }

        public async Task PopAllAsync(bool animate = true)
        {
            List<PopupPage> pages;
            lock (sync)
            {
                if (stack.Count == 0)
                    throw new IndexOutOfRangeException("No Page in PopupStack");
                pages = stack.ToList();
            }
            for (var i = pages.Count - 1; i >= 0; i--)
                await RemovePageAsync(pages[i], animate);
        }

        public Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            lock (sync)
            {
                if (!stack.Remove(page))
                    throw new InvalidOperationException("The page has not been pushed yet or has been removed already");
            }
            page.SendDisappearing();
            page.Parent = null;
            return Task.CompletedTask;
        }
    }
}

namespace Rg.Plugins.Popup.Popups
{
    // The code imports this namespace without using anything from it; a namespace only exists
    // in an assembly while it holds a type.
    internal static class NamespaceMarker
    {
    }
}
