using System;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Log levels in increasing order; Logger.LogLevel and the stored Setting.LogLevel (int) use
    /// these numbers. The other spellings used by the UI are aliases.
    /// </summary>
    public enum LogSeverity
    {
        Verbose = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        Exception = 5,
        Fatal = 6,

        Diagnostic = Verbose,
        DEBUG = Debug,
        INFO = Info,
        info = Info,
        Information = Info,
        Important = Info,
        Stat = Info,
        Report = Info,
        WARN = Warning,
        Warn = Warning,
        warning = Warning,
        ERROR = Error,
    }

    /// <summary>
    /// What is tracked; used as flags (custom fields apply to several types), sent as a number to
    /// the server and lower-cased into setting names.
    /// </summary>
    [Flags]
    public enum CollectionType
    {
        Package = 1,
        Asset = 2,
        New = 4,
        Retrieve = 8,
        Shipment = 16,
        PackagesScanned = 32,
        PackageSorting = 64,
        Class = 128,

        PACKAGE = Package,
        Packages = Package,
        ASSET = Asset,
        asset = Asset,
        Assets = Asset,
    }

    /// <summary>
    /// The job a layout serves; lower-cased into setting names.
    /// </summary>
    public enum WorkFlowType
    {
        Receive = 0,
        Edit = 1,
        Deliver = 2,
        Checkpoint = 3,
        Locker = 4,
        Asset = 5,
        Create = 6,
        Retrieve = 7,
        Map = 8,
        Manual = 9,
        Scan = 10,
        RedirectToFacility = 11,
        New = 12,
        Reroute = 13,
        Pickup = 14,
        Collection = 15,
        RecipientDelivery = 16,
        LockerRearLoad = 17,
        ReverseLogistic = 18,
        Ferrari = 19,
        Outbound = 21,
        Inventory = 22,
        // the decode names the checkpoint workflow Out: a scanned package opens in edit mode
        Out = Checkpoint,

        RECEIVE = Receive,
        receive = Receive,
        UPDATE = Edit,
        Update = Edit,
        DELIVER = Deliver,
        deliver = Deliver,
        Delivery = Deliver,
        CHECKPOINT = Checkpoint,
        CheckPoint = Checkpoint,
        LOCKER = Locker,
    }

    /// <summary>
    /// Contact roles as bit flags (a contact can be both); NONE matches any.
    /// </summary>
    [Flags]
    public enum ContactType
    {
        NONE = 0,
        RECIPIENT = 1,
        SENDER = 2,

        Recipient = RECIPIENT,
        Sender = SENDER,
    }

    /// <summary>
    /// Kind of a stored image (ImageItem.Type, stored as int).
    /// </summary>
    public enum ImageItemType
    {
        Image = 0,
        Signature = 1,
        ProofOfDelivery = 2,
        Attachment = 3,
        HelpImage = 4,
        JPG = 5,

        Asset = Image,
        HelpScanImage = HelpImage,
        ScanHelp = HelpImage,
    }

    /// <summary>
    /// Older name of ImageItemType, kept by the image filter in DataManager.
    /// </summary>
    public enum ImageType
    {
        Regular = ImageItemType.Image,
    }

    /// <summary>
    /// Locker sizes as the server numbers them (JSON "size").
    /// </summary>
    public enum LockerSize
    {
        XXS = 0,
        XS = 1,
        S = 2,
        M = 3,
        L = 4,
        XL = 5,
        XXL = 6,
    }

    /// <summary>
    /// Result of decoding a scan (JSON "bad_scan_type").
    /// </summary>
    public enum ScanType
    {
        GoodScan = 0,
        BadScan = 1,
        SureBadScan = 2,
    }

    public enum FilterType
    {
        StartsWith,
        Contains,
    }

    public enum Method
    {
        GET,
        POST,
        PUT,
        DELETE,
        PATCH,
    }

    /// <summary>
    /// Request time-outs in seconds. A negative value means the time-out grows by 3 seconds on
    /// each retry, starting from its magnitude.
    /// </summary>
    public enum Timeout
    {
        DEFAULT = 8,
        SHORT = 5,
        DEFAULT_AUTO_INCREMENT = -8,
        SHORT_AUTO_INCREMENT = -5,
    }

    public enum SortOrder
    {
        ASCENDING = 0,
        DESCENDING = 1,
    }

    public enum SortField
    {
        TRACKING_NUMBER = 0,
        RECIPIENT_LOCATION = 1,
    }

    public enum PrintResult
    {
        SUCCESS = 0,
        ERROR_CANNOT_WRITE = 1,
        ERROR_CANNOT_OPEN_CONNECTION = 2,
        ERROR_NO_PRINTER_SELECTED = 3,

        PrinterNotSelected = ERROR_NO_PRINTER_SELECTED,
    }

    /// <summary>
    /// When a label is printed (app setting "off", "auto" or "manual").
    /// </summary>
    public enum PrintLabel
    {
        Off = 0,
        Automatic = 1,
        Manual = 2,

        auto = Automatic,
        manual = Manual,
        // the package list offers printing the selected labels under these names: printed on
        // first capture (automatic) or on demand, the print button always shown (manual)
        ShowOnFirstCapture = Automatic,
        ShowAlways = Manual,
    }

    public enum DataSourceType
    {
        None = 0,
        Api = 1,
        Local = 2,
    }

    /// <summary>
    /// Status rule ids as the server numbers them ("status_rule_id"); 0 means none.
    /// </summary>
    public enum AssetStatusRule
    {
        PackageReceive = 1,
        PackageEdit = 2,
        PackageDeliver = 3,
        Asset = 4,
        AssetEvent = 5,
        PackageCheckpointFeature = 6,
        PackageLockerFeature = 7,
    }

    public enum LayoutType
    {
        Form = 0,
        List = 1,
    }

    public enum FormState
    {
        Form = 0,
        Group = 3,
        Locked = 7,
        AllowSave = 8,

        // the item form (the layout's controls) and the group form (its group controls) of a
        // layout go by several names
        Item = Form,
        SingleForm = Form,
        single = Form,
        // a manifest layout's item form is its package list
        List = Form,
        GroupForm = Group,
        group = Group,
        // the signature page signs the whole group in the group form
        Bulk = Group,
    }

    public enum PageResults
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Success = 3,
        Selected = 4,
        Updated = 5,
        OK_OnPause = 6,
        CaptureImage = 7,
        TakePicturerOnOpen = 8,
        PictureDelete = 9,
        // the workflow page reads the signature page's Updated and the camera page's OK by the page's name
        SignaturePage = Updated,
        DeliveryImagePage = OK,
        EditAssets = 12,
        EditPanels = 13,
        PackageChange = 14,
        ManifestFilterSelect = 15,
        ManifestFilterConfirmed = 16,
    }

    /// <summary>
    /// Custom error "type" of an HTTP 420 response body.
    /// </summary>
    public enum CustomErrorType
    {
        None = 0,
        DeviceLimitReached = 1,
    }

    /// <summary>
    /// Back-end environments; Setting derives the server host from the environment.
    /// </summary>
    public enum Environments
    {
        PROD = 0,
        PREPROD = 1,
        STAGING = 2,
        DEMO = 3,
        QA = 4,
        DEV = 5,
        SANDBOX = 6,
        QA1 = 7,
        QA2 = 8,
        QA3 = 9,
        QA4 = 10,
        LOCAL = 11,
        NA = 12,
        UNDEFINED = 13,
    }

    public enum SyncState
    {
        None = 0,
        Progress = 1,
        Pending = 2,
        Error = 3,
    }

    public enum ScanModeType
    {
        Barcode = 0,
        Search = 1,

        BARCODE = Barcode,
        SEARCH = Search,
    }

    public enum Category
    {
        Finish = 0,
    }
}

namespace FensaZo.Shared.BL.Misc
{
    public enum CustomFieldType
    {
        TextField = 0,
        DropDown = 1,
    }
}

namespace FensaZo.Shared.BL.Enums
{
    /// <summary>
    /// Form field names a task keys on (compared with FieldDef.FieldName as text).
    /// </summary>
    public enum TaskType
    {
        locker_bank,
    }

    /// <summary>
    /// Fixed status ids (Asset.StatusID / OldStatusID) the UI tests for by name. The other fixed
    /// ids (100 received, 101 ready for pickup, 102 delivered, 105 in locker, 204 disposed) are
    /// written as numbers by their callers.
    /// </summary>
    public enum AssetStatus
    {
        Damaged = 107,
    }
}

namespace LorriRa.Shipping.Api.Horizon.Enums
{
    /// <summary>
    /// Horizon (sign-in) environments. Prod, Stage and Small are the names ServiceClient uses for
    /// Production, Staging and Qa.
    /// </summary>
    public enum HorizonEnvironmentType
    {
        Dev = 0,
        Qa = 1,
        Demo = 2,
        Staging = 3,
        PreProd = 4,
        Production = 5,

        Prod = Production,
        Stage = Staging,
        Small = Qa,
    }
}
