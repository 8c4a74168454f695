using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using Xamarin.Forms;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// The receive job's decode rules on the stand-in server's seeded decode formats and fields,
    /// read as the app reads them after a sync, and the form's binding to a value set by field name.
    /// </summary>
    [Collection("App")]
    public class ReceiveTests
    {
        private static Data g => Data.Instance;

        public ReceiveTests()
        {
            TestApp.Init();
            g.CurrentAssetGroup.Clear();
            g.Carriers = new List<DropdownData> { new DropdownData(1, "UPS"), new DropdownData(2, "FedEx"), new DropdownData(3, "USPS") };
            var seed = File.ReadAllText(SeedPath());
            g.DecodeFormats = DecodeFormats.DeserializeItems(seed);
            var fields = DecodeFields.DeserializeItems(seed);
            foreach (var format in g.DecodeFormats)
                format.DecodeFields = fields.FindAll(o => o.DecodeFormatId == format.DecodeFormatId);
        }

        private static string SeedPath()
        {
            var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "Server", "seed.json")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "Server", "seed.json");
        }

        [Theory]
        [InlineData("1z12345e0205271688", "1Z12345E0205271688", "UPS", 1)]
        [InlineData("123456789099", "123456789099", "FedEx", 2)]
        public async Task SeededFormatsDecodeEachCarrier(string scan, string trackingNumber, string carrier, int carrierId)
        {
            var assets = await DecodeManager.DecodeAsync(scan);

            var decode = Assert.Single(assets.Decodes);
            Assert.Equal(trackingNumber, decode.TrackingNumber.ToUpper());
            Assert.Equal(carrier, decode.CarrierName);
            Assert.Equal(carrierId, decode.CarrierId);
        }

        [Fact]
        public async Task BarcodeOfTwoCarriersGivesOneDecodeEachSortedByCarrier()
        {
            // A 92-prefixed 22-digit number is both USPS and FedEx SmartPost: the workflow then
            // shows the DecodeList popup to pick the carrier.
            var assets = await DecodeManager.DecodeAsync("9261290100130435082814");

            Assert.Equal(2, assets.Decodes.Count);
            Assert.Equal("FedEx", assets.Decodes[0].CarrierName);
            Assert.Equal(2, assets.Decodes[0].CarrierId);
            Assert.Equal("USPS", assets.Decodes[1].CarrierName);
            Assert.Equal(3, assets.Decodes[1].CarrierId);
            Assert.All(assets.Decodes, d => Assert.Equal("9261290100130435082814", d.TrackingNumber));
        }

        [Fact]
        public void FormEntryShowsNamePickedAfterItWasBound()
        {
            // FormItemPopupListView binds the entry to the asset first and sets the display name
            // by field name afterwards. Bindings apply at once only on the main thread.
            Android.OS.Looper.PrepareMainLooper();
            var asset = new Asset(CollectionType.Package);
            var entry = new Entry { BindingContext = asset };
            entry.SetBinding(Entry.TextProperty, "RecipientName");

            asset.SetProperty("RecipientName", "Dana Lee");

            Assert.Equal("Dana Lee", entry.Text);
        }
    }
}
