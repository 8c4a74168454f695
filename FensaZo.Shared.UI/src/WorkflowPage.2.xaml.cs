using System;
using System.Collections.Generic;
using FensaZo.Shared.BL;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Activity to render the current workflow step.
    /// </summary>
    public partial class WorkflowPage : PbContentPage
    {
        // This is to This is to bypass the visibility of the Message Bar for sidebar page until all messaging is ported to one central location
        public bool BypassMessageVisibility;

        /// <summary>
        /// Builds the page from the package the rule engine is executing; the hidden package name
        /// and value are stored first so that lookup can find them.
        /// </summary>
        public WorkflowPage(string packageName, string packageValue, string selectedTabName = null, int contentOffsetY = 0)
        {
            try
            {

                InitializeComponent();
                ((DisplayActionBar) CurrentPage.ActionBar).Title = "";

                // Registered as the current workflow page before any package setup runs, so later
                // calls made during setup reach this instance.
                g._currentWorkflowPage = this;

                g.Settings.HiddenPackageName = packageName;
                g.Settings.HiddenPackageValue = packageValue;

                // The click event for this button created inside the method below:
                SetupButtonStackForPage();

                // A null package skips all tab and sidebar setup and the icon load.
                g.Package = RuleEngine.GetInstance().GetExecutingPackage();
                if (g.Package != null)
                {
                    // Activity Result container object that is used to collect data
                    g.PackageResultsContainer = g.Package.GetPackageContainer();

                    // init the page
                    g.InitSidebarToolbar(g.Package);
                    g.InitPackageStateIndicator();

                    // Tabs stay hidden when TabList is empty; any single tab makes the tab bar
                    // visible.
                    layoutTabs.IsVisible = false; // Assume there are no tabs
                    tabControl.Headers = new List<string>();
                    foreach (Layout tab in g.Package.TabList)
                    {
                        tabControl.Headers.Add(tab.Header);
                        layoutTabs.IsVisible = true; // Since we have a tab, show the tab control
                    }

                    // Headers are filled before the tab control is set up and before SelectedIndex
                    // is assigned, so the index always refers to a filled header list.
                    SetUpPackageTabControl();

                    if (String.IsNullOrEmpty(selectedTabName))
                        tabControl.SelectedIndex = 0;
                    else
                    {
                        // Search for specified tab in the package.
                        var tab = g.Package.TabList.Find(o => o.Name == selectedTabName);
                        // An unknown tab name falls back to the first tab instead of leaving the
                        // selection unset.
                        if (tab == null)
                            tabControl.SelectedIndex = 0; // We didn't find the specified tab, so select the first one.
                        else
                            tabControl.SelectedIndex = g.Package.TabList.IndexOf(tab);
                    }
                    // Not awaited; the scroll restore runs on its own after the constructor
                    // carries on.
                    scrollView.ScrollToAsync(0, contentOffsetY, false);
                    InitSidebarEvents();
                    // Locking is tried only after the tabs and sidebar events are wired up.
                    g.AttemptToLockPackage();

                    // Don't do this too soon.  Android had a problem with stack intitalize
                    if (g.Settings.PreviousFormStepState != null)
                        g.SetPreviousState(g.Settings.PreviousFormStepState.FormName, g.Settings.PreviousFormStepState.FormTypeName, g.Settings.PreviousFormStepState.StepVarName, g.Settings.PreviousFormStepState.IsOffline);


                    // Runs last so visible actions reflect the selected tab and any restored
                    // previous state.
                    RuleEngine.GetInstance().RefreshAllVisibleActions(g.Package);
                }

                g.SaveInProgressPackageSettings();
                if (g.Package != null)
                    CurrentPage.TryLoadIcon(g.Package.PackageId);
                // These trigger flags are reset on every successful load, so a forced refresh or
                // launch reason is used for one page load only.
                Triggers.GetInstance().ForceRefresh = false;
                Triggers.GetInstance().DisableForceRefresh = true;
                Triggers.GetInstance().LaunchReason = LaunchReason.None;
                // The refresh request is copied into this page and then cleared, so only this load
                // sees it.
                PageLoadedUsingReloadTab = g.IsPageStackRefreshRequired;
                g.IsPageStackRefreshRequired = false;
                

            }
            catch (Exception ex)
            {
                // Any failure during setup is shown as an alert that includes the package name and
                // value; the page may then be left partly built.
                g.ShowAlert("Unable to load Workflow Page - " + packageName + " / " + packageValue + " - " + ex);
            }
        }

        /// <summary>
        /// Rebuilds the page from a saved workflow state, restoring the package, the selected tab
        /// and the scroll position.
        /// </summary>
        public WorkflowPage(WorkflowState wmag)
        {
            try
            {
                // g is assigned here before anything else, because the catch block also uses it.
                g = App.getCurrentInstance();
                g.CurrentWorkflowMetaData = wmag;

                string packageName = wmag.ManifestName;
                string packageValue = wmag.ManifestValue;
                string selectedTabName = wmag.TabName;
                int contentOffsetY = wmag.ScrollOffset;

                InitializeComponent();
                g._currentWorkflowPage = this;
                g.Settings.HiddenPackageName = packageName;
                g.Settings.HiddenPackageValue = packageValue;
                SetupButtonStackForPage();

                // Resets the UI based on prev/next where the condition fails
                g.Package = RuleEngine.GetInstance().GetExecutingPackage();
                if (g.Package != null)
                {
                    // Activity Result container object that is used to collect data
                    g.PackageResultsContainer = g.Package.GetPackageContainer();

                    // init the page
                    g.InitSidebarToolbar(g.Package);
                    g.InitPackageStateIndicator();

                    layoutTabs.IsVisible = false; // Assume there are no tabs
                    tabControl.Headers = new List<string>();
                    // Headers come from the saved metadata's tab list, while the selected index is
                    // looked up in g.Package.TabList; both lists must keep the same order.
                    foreach (Layout tab in g.CurrentWorkflowMetaData.PackageMetadata.TabList)
                    {
                        tabControl.Headers.Add(tab.Header);
                        layoutTabs.IsVisible = true; // Since we have a tab, show the tab control
                    }

                    SetUpPackageTabControl();

                    if (String.IsNullOrEmpty(selectedTabName))
                        tabControl.SelectedIndex = 0;
                    else
                    {
                        // Search for specified tab in the package.
                        var tab = g.Package.TabList.Find(o => o.Name == selectedTabName);
                        if (tab == null)
                            tabControl.SelectedIndex = 0; // We didn't find the specified tab, so select the first one.
                        else
                            tabControl.SelectedIndex = g.Package.TabList.IndexOf(tab);
                    }
                    scrollView.ScrollToAsync(0, contentOffsetY, false);
                    InitSidebarEvents();
                    g.AttemptToLockPackage();

                    // Don't do this too soon.  Android had a problem with stack intitalize
                    if (g.Settings.PreviousFormStepState != null)
                        g.SetPreviousState(g.Settings.PreviousFormStepState.FormName, g.Settings.PreviousFormStepState.FormTypeName, g.Settings.PreviousFormStepState.StepVarName, g.Settings.PreviousFormStepState.IsOffline);


                    RuleEngine.GetInstance().RefreshAllVisibleActions(g.Package);
                }
                g.SaveInProgressPackageSettings();
                // As in the other constructor, a null package skips the icon load.
                if (g.Package != null)
                    CurrentPage.TryLoadIcon(g.Package.PackageId);
                Triggers.GetInstance().ForceRefresh = false;
                Triggers.GetInstance().DisableForceRefresh = true;
                Triggers.GetInstance().LaunchReason = LaunchReason.None;
                PageLoadedUsingReloadTab = g.IsPageStackRefreshRequired;
                g.IsPageStackRefreshRequired = false;
            

            }
            catch (Exception ex)
            {
                // Unlike the other constructor, this alert leaves out the package name and value.
                g.ShowAlert("Unable to load Workflow Page - " + " - " + ex);
            }
        }
    }
}
