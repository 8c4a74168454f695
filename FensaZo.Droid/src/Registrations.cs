using FensaZo.Shared.UI;
using Xamarin.Forms;

// Platform services and renderers of the Android head.
[assembly: Dependency(typeof(FensaZo.Droid.FileService_Android))]
[assembly: Dependency(typeof(FensaZo.Droid.PrinterDiscovery_Android))]

[assembly: ExportRenderer(typeof(CameraPage), typeof(FensaZo.Droid.CameraPageRenderer))]
[assembly: ExportRenderer(typeof(PbContentPage), typeof(FensaZo.Droid.PbContentPageRenderer))]
[assembly: ExportRenderer(typeof(PbButton), typeof(FensaZo.Droid.PbButtonRenderer))]
[assembly: ExportRenderer(typeof(PbEntry), typeof(FensaZo.Droid.PbEntryRenderer))]
[assembly: ExportRenderer(typeof(PbEditor), typeof(FensaZo.Droid.PbEditorRenderer))]
[assembly: ExportRenderer(typeof(PbImage), typeof(FensaZo.Droid.PbImageRenderer))]
[assembly: ExportRenderer(typeof(ScrollViewWithNotBar), typeof(FensaZo.Droid.ScrollViewWithNotBarRenderer))]
[assembly: ExportRenderer(typeof(ProgressBar), typeof(FensaZo.Droid.CustomProgressBarRenderer))]
