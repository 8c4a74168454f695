// Stand-in for ZXing.Net.Mobile.Forms.ZXingScannerView (package ZXing.Net.Mobile.Forms): the camera view. The stand-in
// device shows it an image file (SeeImage); the image is decoded with ZXing.Net and a found barcode raises OnScanResult.
using System;
using System.Threading;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(ZXing.Result result);

    public class ZXingScannerView : View
    {
        public static readonly BindableProperty OptionsProperty =
            BindableProperty.Create(nameof(Options), typeof(MobileBarcodeScanningOptions), typeof(ZXingScannerView), new MobileBarcodeScanningOptions());

        public static readonly BindableProperty IsScanningProperty =
            BindableProperty.Create(nameof(IsScanning), typeof(bool), typeof(ZXingScannerView), false,
                propertyChanged: (b, o, n) =>
                {
                    if ((bool)n && !(bool)o)
                        ((ZXingScannerView)b).scanStarted = DateTime.UtcNow;
                });

        public static readonly BindableProperty IsAnalyzingProperty =
            BindableProperty.Create(nameof(IsAnalyzing), typeof(bool), typeof(ZXingScannerView), true);

        public static readonly BindableProperty IsTorchOnProperty =
            BindableProperty.Create(nameof(IsTorchOn), typeof(bool), typeof(ZXingScannerView), false);

        DateTime scanStarted;
        DateTime lastAnalysis;
        readonly object analysisLock = new object();

        public event ScanResultDelegate OnScanResult;

        public MobileBarcodeScanningOptions Options
        {
            get { return (MobileBarcodeScanningOptions)GetValue(OptionsProperty); }
            set { SetValue(OptionsProperty, value); }
        }

        /// <summary>The camera preview is running.</summary>
        public bool IsScanning
        {
            get { return (bool)GetValue(IsScanningProperty); }
            set { SetValue(IsScanningProperty, value); }
        }

        /// <summary>Frames seen by the camera are decoded.</summary>
        public bool IsAnalyzing
        {
            get { return (bool)GetValue(IsAnalyzingProperty); }
            set { SetValue(IsAnalyzingProperty, value); }
        }

        public bool IsTorchOn
        {
            get { return (bool)GetValue(IsTorchOnProperty); }
            set { SetValue(IsTorchOnProperty, value); }
        }

        /// <summary>An image file is always in focus, so there is nothing to adjust.</summary>
        public void AutoFocus()
        {
        }

        /// <summary>
        /// The camera sees the PNG image in this file: while scanning and analyzing, the frame is
        /// decoded (after the options' initial and between-frame delays, as the camera loop waits)
        /// and a barcode found is handed to OnScanResult on this (non-UI) thread. Returns the
        /// result, or null when the view is not scanning/analyzing or finds no barcode.
        /// </summary>
        public Result SeeImage(string file)
        {
            if (!IsScanning || !IsAnalyzing)
                return null;

            var options = Options ?? new MobileBarcodeScanningOptions();
            lock (analysisLock)
            {
                var wait = scanStarted.AddMilliseconds(options.InitialDelayBeforeAnalyzingFrames) - DateTime.UtcNow;
                var gap = lastAnalysis.AddMilliseconds(options.DelayBetweenAnalyzingFrames) - DateTime.UtcNow;
                if (gap > wait)
                    wait = gap;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                lastAnalysis = DateTime.UtcNow;
            }
            if (!IsScanning || !IsAnalyzing)
                return null;

            int width, height;
            var luminance = PngLuminance.Load(file, out width, out height);
            var reader = new BarcodeReaderGeneric();
            if (options.PossibleFormats != null && options.PossibleFormats.Count > 0)
                reader.Options.PossibleFormats = options.PossibleFormats;
            var result = reader.Decode(new RGBLuminanceSource(luminance, width, height, RGBLuminanceSource.BitmapFormat.Gray8));
            if (result != null)
                OnScanResult?.Invoke(result);
            return result;
        }
    }
}
