namespace FensaZo.Shared.UI
{
    /// <summary>
    /// MessagingCenter message names, sent and subscribed with ToString(). Where one message is
    /// spelled two ways, the second name is an alias of the first, so both give the same string.
    /// </summary>
    public enum MessageNames
    {
        ReloadViews,
        SyncTrans,
        UpdateWorkflowToolbarItems,
        UpdatePackageListToolbarItems,
        UpdateImageGalleryToolbarItems,
        ScrollToTop,
        SYNC_COMPLETE,
        ADD_CONTACT_ERROR,
        AppEnteredForegroundWhileLoggedIn,
        LockersConnected,

        SYNC_TRANS = SyncTrans,
        LOCKER_BANKS_UPDATED = ReloadViews,
        SettingsChanged = UpdateWorkflowToolbarItems,
        UserAccountChanged = UpdatePackageListToolbarItems,
        OnUpdateImageGalleryToolbarItemsMessage = UpdateImageGalleryToolbarItems
    }
}
