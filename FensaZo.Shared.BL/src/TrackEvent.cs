/*
 * Holds a fixed set of string event names and one helper that prefixes a name with the current
 * layout's name. The constants are dot-separated, with related events sharing a leading segment
 * and failure variants usually ending in ".Error". LayoutNamePlus reads the shared Data.Instance
 * each time it runs, so its result follows whichever layout is current at the call.
 */
namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Static and stateless apart from the Data.Instance lookup, so any thread or caller can use it
    /// without setup.
    /// </summary>
    public static class TrackEvent
    {
        /// <summary>
        /// These are const fields, so their values are copied into each referencing assembly at
        /// compile time; changing a string here only reaches other assemblies once they are
        /// rebuilt.
        /// </summary>
        public const string Page = "Page";
        public const string AirWatchUpdateName = "AirWatch.UpdateName";
        public const string AirWatchErrorUnauthorized = "AirWatch.Error.Unauthorized";
        public const string AirWatchError = "AirWatch.Error";
        /// <summary>
        /// Names under the "MigrateDB6" prefix share one base segment, with ".Table" and ".Error"
        /// adding one segment each.
        /// </summary>
        public const string MigrateDB6 = "MigrateDB6";
        public const string MigrateDB6Table = "MigrateDB6.Table";
        public const string MigrateDB6Error = "MigrateDB6.Error";
        public const string DbOpenError = "DbOpen.Error";
        public const string FixDeleteOrphannedTempAsset = "Fix.DeleteOrphannedTempAsset";
        /// <summary>
        /// The login names use a base name for each login route plus an ".Error" form of it,
        /// matching the pattern used across the class.
        /// </summary>
        public const string Login = "Login";
        public const string LoginOkta = "LoginOkta";
        public const string LoginOktaError = "LoginOkta.Error";
        public const string LoginBRADELIN = "LoginBRADELIN";
        public const string LoginBRADELINError = "LoginBRADELIN.Error";
        /// <summary>
        /// There was a bad response from the gateway server
        /// </summary>
        public const string LoginParseError = "Login.Parse.Error";
        public const string LoginTenantChanged = "Login.TenantChanged";
        public const string AuthTokenRefresh = "AuthTokenRefresh";
        /// <summary>
        /// Refresh access token using auth token
        /// </summary>
        public const string AccessTokenRefresh = "AccessTokenRefresh";
        public const string AuthTokenRefreshError = "AuthTokenRefresh.Error";
        /// <summary>
        /// Sync, upload and download names differ only by prefix; the ".Error" variants here follow
        /// their base names, so a search for ".Error" finds them together.
        /// </summary>
        public const string Sync = "Sync";
        public const string SyncTrans = "SyncTrans";
        public const string SyncTranError = "SyncTrans.Error";
        public const string SyncTimer = "SyncTimer";
        public const string UploadTrans = "UploadTrans";
        public const string UploadContacts = "UploadContacts";
        public const string UploadContactsError = "UploadContacts.Error";
        public const string UploadAssets = "UploadAssets";
        public const string UploadRearLockerAsset = "UploadRearLockerAsset";
        public const string UploadRearLockerAssetError = "UploadRearLockerAssetError.Error";
        public const string UploadAssetsError = "UploadAssets.Error";
        public const string UploadLocations = "UploadLocations";
        public const string DownloadTrans = "DownloadTrans";
        public const string DownloadContacts = "DownloadContacts";
        public const string DownloadAssets = "DownloadAssets";
        public const string DownloadLocations = "DownloadLocations";
        public const string DownloadSysEntities = "DownloadSysEntities";
        public const string DownloadHelpImages = "DownloadHelpImages";
        /// <summary>
        /// The "DeleteOld." prefix groups the removal events, with the record kind as the second
        /// segment.
        /// </summary>
        public const string DeleteOldAsset = "DeleteOld.Asset";
        public const string DeleteOldImage = "DeleteOld.Image";
        public const string DeleteOldContact = "DeleteOld.Contact";
        public const string DeleteOldLocation = "DeleteOld.Location";
        public const string Save = "Save";
        public const string SaveError = "Save.Error";
        public const string SaveGroup = "Save.Group";
        public const string AutoSave = "AutoSave";
        public const string Sign = "Sign";
        public const string AddToDelivery = "AddToDelivery";
        public const string Done = "Done";
        public const string WorkflowOpen = "Workflow.Open";
        public const string FormLoad = "Form.Load";
        public const string FormLoadGroup = "Form.Load.Group";
        public const string FormRefresh = "Form.Refresh";
        public const string FormValidationError = "Form.Validation.Error";
        public const string AssetNotFoundInDb = "Asset.NotFoundInDb";
        public const string AssetNotFoundInManifest = "Asset.NotFoundInManifest";
        public const string ExistingMatch = "ExistingMatch";
        public const string NotConnected = "NotConnected";
        public const string Scan = "Scan";
        public const string Scan2dAddNewRecipient = "Scan.2D.AddNew.Recipient";
        public const string Scan2dAddNewSender = "Scan.2D.AddNew.Sender";
        public const string BadScan = "BadScan";
        public const string BadScanAccept = "BadScan.Accept";
        public const string BadScanCancel = "BadScan.Cancel";
        public const string BadScanSure = "BadScan.Sure";
        public const string KeyboardEntry = "KeyboardEntry";
        public const string Cancel = "Cancel";
        public const string CancelDiscard = "Cancel.Discard";
        public const string CancelStayOnPage = "Cancel.StayOnPage";
        public const string GroupStartOver = "GroupStartOver";
        public const string GroupStartOverCancel = "GroupStartOver.Cancel";
        public const string GroupStartOverAccept = "GroupStartOver.Accept";
        public const string GroupBack = "GroupBack";
        public const string GoToGroup = "GoToGroup";
        public const string ContactSave = "Contact.Save";
        public const string ContactCancel = "Contact.Cancel";
        public const string ContactCancelDiscard = "Contact.Cancel.Discard";
        public const string ContactCancelStayOnPage = "Contact.Cancel.StayOnPage";
        public const string ErrorSetAssetProperty = "Error.SetAssetProperty";
        public const string ErrorGetAssetProperty = "Error.GetAssetProperty";

        /// <summary>
        /// Label printing has one general ".Error" name and two more specific ones,
        /// ".Error.Connect" and ".Error.Write", each adding one segment.
        /// </summary>
        public const string PrintLabel = "PrintLabel";
        public const string PrintLabelError = "PrintLabel.Error";
        public const string PrintLabelErrorConnect = "PrintLabel.Error.Connect";
        public const string PrintLabelErrorWrite = "PrintLabel.Error.Write";

        /// <summary>
        /// Search names use three segments: the action, the thing searched, and the key searched
        /// by.
        /// </summary>
        public const string SearchPackageByTrackingNumber = "Search.Package.TrackingNumber";
        public const string SearchPackageByRecipient = "Search.Package.Recipient";
        public const string SearchManifest = "Search.Manifest";

        /// <summary>
        /// Expression-bodied, so Data.Instance is read again on every access rather than cached
        /// here.
        /// </summary>
        public static Data g => Data.Instance;

        /// <summary>
        /// Turns an event name into a layout-qualified one by joining the current layout name and
        /// eventName with a dot, for example layout "Intake" and eventName Scan give "Intake.Scan".
        /// </summary>
        public static string LayoutNamePlus(string eventName)
        {
            // The null-conditional covers both a null CurrentLayout and a null Name, and either
            // case falls back to "NoLayout". It does not guard g itself, so a null Data.Instance
            // throws here.
            var layoutName = g.CurrentLayout?.Name ?? "NoLayout";
            // A null eventName is concatenated as an empty string, giving a result such as
            // "Intake." instead of throwing.
            var result = layoutName + "." + eventName;
            return result;
        }
    }
}
