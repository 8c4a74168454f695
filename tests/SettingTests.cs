/*
 * Checks Setting on its own: how SetEnvironment derives the API and web hosts from ServerURL, and
 * how the delivery-proof flags follow the SettingManager values.
 */
using FensaZo.Shared.BL;
using Xunit;

namespace FensaZo.Tests
{
    [Collection("App")]
    public class SettingTests
    {
        [Fact]
        public void LocalServerUrlGivesApiAndWebHosts()
        {
            var setting = new Setting { ServerURL = "http://127.0.0.1:5080/" };
            Setting.InitEnvironmentInfoList();

            setting.SetEnvironment(Environments.LOCAL);

            // A ServerURL with a trailing slash gives HostURL with "api" appended and WebURL
            // without the slash.
            Assert.Equal("http://127.0.0.1:5080/api", setting.HostURL);
            Assert.Equal("http://127.0.0.1:5080", setting.WebURL);
            Assert.Equal("LOCAL", setting.EnvironmentText);

            // Under PROD the environment text is empty, while HostURL is still derived from the
            // same ServerURL.
            setting.SetEnvironment(Environments.PROD);
            Assert.Equal(string.Empty, setting.EnvironmentText);
            Assert.Equal("http://127.0.0.1:5080/api", setting.HostURL);
        }

        [Fact]
        public void DeliveryProofFlagsFollowAppSettingValues()
        {
            var setting = new Setting
            {
                SignatureDeliveryValue = SettingManager.SIGNATURE_DELIVERY_SETTING_REQUIRED,
                PictureDeliveryValue = SettingManager.PICTURE_DELIVERY_SETTING_SAVE_ONLY,
                ScanIDDeliveryValue = SettingManager.SCANID_DELIVERY_SETTING_OPTIONAL,
                SignatureCheckpointValue = SettingManager.SIGNATURE_CHECKPOINT_SETTING_NO_SIGNATURE,
            };

            // A required signature is both shown and required, a save-only picture is hidden, and
            // an optional scan ID is shown without being required; with two proofs shown, delivery
            // counts as multiple proof.
            Assert.True(setting.ShowSignature);
            Assert.True(setting.IsSignatureRequired);
            Assert.False(setting.ShowPicture);
            Assert.True(setting.ShowScanID);
            Assert.False(setting.IsScanIdRequired);
            Assert.False(setting.ShowSignatureCheckPiont);
            Assert.True(setting.IsMultipleProofDelivery);

            // A save-only scan ID leaves the signature as the only shown proof, so multiple proof
            // becomes false.
            setting.ScanIDDeliveryValue = SettingManager.SCANID_DELIVERY_SETTING_SAVE_ONLY;
            Assert.False(setting.IsMultipleProofDelivery);
        }
    }
}
