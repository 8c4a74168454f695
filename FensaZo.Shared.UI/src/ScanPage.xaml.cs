using System;
using System.Collections.Generic;
using FensaZo.Shared.BL;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Scan page.
    /// </summary>
    public partial class ScanPage : PbContentPage
    {
        private ScanViewModel vm;
        ZXingScannerView zxing;
        ZXingDefaultOverlay overlay;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScanPage"/> class.
        /// </summary>
        public ScanPage() : base(true)
        {
            vm = null;

            InitializeComponent();
            // The view model is assigned in the same statement that sets it as BindingContext, so
            // both always refer to the same instance.
            BindingContext = vm = new ScanViewModel();
            InitUI();
        }

        /// <summary>
        /// Raises the appearing event.
        /// </summary>
        /// <remarks>* autofocus</remarks>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Scanning has to be on before the timer starts, or its first tick would find
            // IsScanning false and stop it.
            zxing.IsScanning = true;

            var autofocus_timer = new TimeSpan(0, 0, 0, 2);
            // The timer keeps running while the callback returns true; once IsScanning is false it
            // returns false and stops, so OnDisappearing ends it without a stored handle.
            Device.StartTimer(autofocus_timer, () =>
            {
                var res = true;
                if (zxing.IsScanning)
                {
                    zxing.AutoFocus();
                }
                else
                {
                    res = false;
                }
                return res;
            });
        }

        /// <summary>
        /// Raises the disappearing event.
        /// </summary>
        /// <remarks>* stop autofocus timer</remarks>
        protected override void OnDisappearing()
        {
            zxing.IsScanning = false;
            base.OnDisappearing();
        }

        /// <summary>
        /// Init UI.
        /// </summary>
        private void InitUI()
        {
            // configure the scanner
            var options = new MobileBarcodeScanningOptions
            {
                // wait a little bit between frame analysis to stop flickering.
                InitialDelayBeforeAnalyzingFrames = 100,
                DelayBetweenAnalyzingFrames = 50,
                PossibleFormats = new List<BarcodeFormat>
                {
                    BarcodeFormat.CODE_39,
                    BarcodeFormat.CODE_93,
                    BarcodeFormat.CODE_128,
                    BarcodeFormat.EAN_13,
                    BarcodeFormat.ITF,
                    BarcodeFormat.PDF_417,  // 2D
                    BarcodeFormat.CODABAR,
                    BarcodeFormat.DATA_MATRIX, // 2D
                    BarcodeFormat.QR_CODE,
                }
            };

            // create scanner
            zxing = new ZXingScannerView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                AutomationId = "zxingScannerView",
                Options = options
            };
            // ZXing raises this callback off the UI thread; the work is marshalled to the main
            // thread because it touches the view and navigation.
            zxing.OnScanResult += (result) =>
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Analysis is stopped first so further frames read while the pop is in
                    // progress cannot raise more results; results already queued are ignored.
                    if (!zxing.IsAnalyzing)
                    {
                        return;
                    }
                    zxing.IsAnalyzing = false;
                    g.LastScanResult = result;
                    g.PageResult = PageResults.Success;
                    // Pops without animation, which raises OnDisappearing and turns scanning off.
                    await Navigation.PopAsync(false);
                });

            // create overlay
            overlay = new ZXingDefaultOverlay
            {
                ShowFlashButton = false, // часто "моргает" при наводке
            };

            // The flash button is hidden above, so this handler runs only if ShowFlashButton is
            // turned back on.
            overlay.FlashButtonClicked += (sender, e) =>
            {
                zxing.IsTorchOn = !zxing.IsTorchOn;
            };

            // create layout with scanner and overlay
            Grid layout = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // On a simulator the scanner view is never added, leaving the grid empty.
            if (!App.Instance.Device.IsSimulator)
            {
                layout.Children.Add(zxing);
            }

            // add
            layoutScanner.Children.Add(layout);
        }
    }
}
