// Stand-in for ZXing.Mobile.MobileBarcodeScanningOptions (package ZXing.Net.Mobile): what the scanner looks for and how often.
using System.Collections.Generic;
using ZXing;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public MobileBarcodeScanningOptions()
        {
            PossibleFormats = new List<BarcodeFormat>();
            DelayBetweenAnalyzingFrames = 150;
            InitialDelayBeforeAnalyzingFrames = 300;
        }

        public List<BarcodeFormat> PossibleFormats { get; set; }

        public int DelayBetweenAnalyzingFrames { get; set; }

        public int InitialDelayBeforeAnalyzingFrames { get; set; }
    }
}
