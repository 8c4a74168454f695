/*
 * Exercises DecodeManager.DecodeAsync against decode formats built in memory. Each test puts its
 * formats into the shared Data singleton, decodes one barcode and checks the resulting decodes,
 * the scan type or an asset found in the local database. The constructor resets the current asset
 * group, the carrier list and the format list first, so only the formats a test adds can match.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these tests need because they all
    /// change the same Data.Instance.
    /// </summary>
    [Collection("App")]
    public class DecodeManagerTests
    {
        private static Data g => Data.Instance;

        /// <summary>
        /// Carrier ids 7 and 9 are what a hardcoded carrier name is looked up against; the first
        /// test expects id 7 for the name its field sets.
        /// </summary>
        public DecodeManagerTests()
        {
            TestApp.Init();
            g.CurrentAssetGroup.Clear();
            g.Carriers = new List<DropdownData> { new DropdownData(7, "UPS"), new DropdownData(9, "FedEx") };
            g.DecodeFormats = new List<DecodeFormat>();
        }

        /// <summary>
        /// Builds a format whose fields are the given ones; with no fields, as in the bad-scan
        /// test, the format still gets an empty list.
        /// </summary>
        private static DecodeFormat Format(int id, string pattern, int min, int max, params DecodeField[] fields)
        {
            var format = new DecodeFormat { DecodeFormatId = id, Pattern = pattern, MinLength = min, MaxLength = max };
            format.DecodeFields = fields.ToList();
            return format;
        }

        [Fact]
        public async Task DecodesTrackingNumberAndCarrierFromMatchingFormat()
        {
            // The barcode is 18 characters, 1z followed by 16 letters and digits, so it fits this
            // pattern and the 18 to 18 length range; the tracking number comes back upper-cased
            // through the field's expression.
            g.DecodeFormats.Add(Format(1, "^1z[0-9a-z]{16}$", 18, 18,
                new DecodeField { DecodeFormatId = 1, FieldName = "tracking_number", EvalExpressionCSharp = "value.ToUpper()" },
                new DecodeField { DecodeFormatId = 1, FieldName = "carrier_name", HardcodedValue = "UPS" }));
            // Does not match the pattern, so it adds nothing.
            g.DecodeFormats.Add(Format(2, "^[0-9]{18}$", 18, 18,
                new DecodeField { DecodeFormatId = 2, FieldName = "carrier_name", HardcodedValue = "FedEx" }));
            // Matches, but its slice runs past the barcode's end: it adds nothing, and the others stand.
            g.DecodeFormats.Add(Format(5, "^1z", 18, 18,
                new DecodeField { DecodeFormatId = 5, FieldName = "tracking_number", SliceFrom = 10, SliceTo = 30 }));

            var assets = await DecodeManager.DecodeAsync("1z999aa10123456784");

            var decode = Assert.Single(assets.Decodes);
            Assert.Equal("1Z999AA10123456784", decode.TrackingNumber);
            Assert.Equal("UPS", decode.CarrierName);
            Assert.Equal(7, decode.CarrierId);
            Assert.Equal(ScanType.GoodScan, assets.GetScanType());
        }

        [Fact]
        public async Task SplitsTwoDimensionalScanOnEscapedControlCharacters()
        {
            // A 2D label: fields separated by group separators (char 29), which the decoder
            // first writes as "&#29;".
            var barcode = "[)>\u001e01\u001d96\u001d9405511899223197428490\u001dJOHN SMITH\u001e\u0004";
            // Once char 29 becomes &#29;, splitting gives index 2 as the 22-digit number and index
            // 3 as the name plus what trails it; SliceTo 10 keeps the first 10 characters, exactly
            // the two words of the name.
            g.DecodeFormats.Add(Format(3, "^\\[\\)>&#30;01", 10, 200,
                new DecodeField { DecodeFormatId = 3, FieldName = "tracking_number", SplitDelimiter = "&#29;", SplitIndex = 2 },
                new DecodeField { DecodeFormatId = 3, FieldName = "recipient_name", SplitDelimiter = "&#29;", SplitIndex = 3, SliceTo = 10, EvalExpressionCSharp = "value.Split(' ')" }));

            var assets = await DecodeManager.DecodeAsync(barcode);

            var decode = Assert.Single(assets.Decodes);
            Assert.Equal("9405511899223197428490", decode.TrackingNumber);
            Assert.Equal("JOHN SMITH", decode.RecipientName);
        }

        [Fact]
        public async Task BadScanFormatMarksTheOriginalBarcode()
        {
            g.DecodeFormats.Add(Format(4, "^RETURN", 6, 30));
            // The list was emptied in the constructor, so index 0 is the format just added; the
            // test expects the whole barcode as the tracking number, since the format has no
            // fields.
            g.DecodeFormats[0].BadScanType = ScanType.SureBadScan;

            var assets = await DecodeManager.DecodeAsync("RETURN-0042");

            var decode = Assert.Single(assets.Decodes);
            Assert.Equal("RETURN-0042", decode.TrackingNumber);
            Assert.Equal(ScanType.SureBadScan, assets.GetScanType());
        }

        [Fact]
        public async Task FindsStoredAssetIgnoringCase()
        {
            var stored = new Asset(CollectionType.Package) { AssetID = 4711, TrackingNumber = "ABC123XYZ", RecipientName = "Ann Lee", StatusID = 100 };
            // The asset is stored upper-case, so the lower-case scan finds it only if the lookup
            // ignores case.
            LocalDatabase.SaveItem(stored);

            var assets = await DecodeManager.DecodeAsync("abc123xyz");

            var asset = Assert.Single(assets.Items);
            Assert.Equal(4711, asset.AssetID);
            Assert.Equal("Ann Lee", asset.RecipientName);
            Assert.True(asset.IsOnServer);
        }
    }
}
