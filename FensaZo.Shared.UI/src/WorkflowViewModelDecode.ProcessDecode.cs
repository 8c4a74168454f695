/*
 * Applies a barcode decode to an asset and redraws the form. The tracking number is stored
 * uppercased, either under the current field's name or as the asset's tracking number. Negative
 * temporary recipient and sender IDs are swapped for their replacements, and carrier, recipient
 * and sender are copied from the decode. On the scan_id field the decoded value is checked against
 * contacts. The decode and asset are then published to g before images are processed and
 * ShowFormData redraws the form.
 */
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using System;
using System.Threading.Tasks;

namespace FensaZo.Shared.UI
{
    public partial class WorkflowViewModel
    {
        private async Task ProcessDecode(Decode decode, Asset asset, bool isGenerated = false)
        {
            Logger.Log();
            // The value goes under the current field's name only when a form item is active, the
            // decode was not generated and the current field is not the tracking number; in every
            // other case it becomes the asset's tracking number.
            if (CurrentFormItem != null && !isGenerated && !IsCurrentFieldTrackingNumber)
                // For ScanID, save it in order to lookup in the tray later.
                asset.SetProperty(CurrentFormItem.Field.FieldName, decode.TrackingNumber.ToUpper());
            else
                asset.TrackingNumber = decode.TrackingNumber.ToUpper();

            // If a tracking number is decoded that has been scanned previously, replace it with the temp id 
            // being used in the UI and on the record, if applicable.
            if (asset.RecipientID < 0)
            {
                // Negative IDs are temporary; LookupNewID returns the replacement once one exists,
                // otherwise the negative ID is kept.
                var newID = TempIdManager.LookupNewID(asset.RecipientID);
                if (newID.HasValue)
                    asset.RecipientID = newID;
            }
            if (asset.SenderID < 0)
            {
                var newID = TempIdManager.LookupNewID(asset.SenderID);
                if (newID.HasValue)
                    asset.SenderID = newID;
            }

            // Carrier and sender overwrite whenever the decode has them, but an existing recipient
            // is overwritten only on the ReceiveQuick layout when the setting to use 2D data is
            // on.
            if (decode.CarrierId != null)
                asset.CarrierID = decode.CarrierId;
            if (asset.RecipientID == null)
            {
                if (decode.RecipientID != null)
                    asset.RecipientID = decode.RecipientID;
            }
            else if (g.CurrentLayout.Name == "ReceiveQuick" && g.Settings.QuickReceiveRecipient.UseDataFrom2D)
            {
                if (decode.RecipientID != null)
                    asset.RecipientID = decode.RecipientID;
            }
            if (decode.SenderID != null)
                asset.SenderID = decode.SenderID;

            // For scan_id the tracking number is looked up as a contact's unique ID; with no match
            // the user is told and ScanID is cleared, otherwise the contact becomes DeliveredToID.
            if (CurrentFormItem?.Field.FieldName == "scan_id")
            {
                var contact = ContactManager.FindUniqueID(decode.TrackingNumber);
                if (contact == null)
                {
                    var title = TextResources.recipien_not_found_title;
                    var messageResource = TextResources.form_recipient_not_found_message_scanID;
                    var message = string.Format(messageResource, decode.TrackingNumber);
                    var okbtn = TextResources.button_ok;
                    await ShowDialog(title, message, okbtn);
                    asset.ScanID = null;
                }
                else
                    asset.DeliveredToID = contact.ContactID;
            }

            // These are set before ShowFormData so the redrawn form reads this decode and asset.
            g.CurrentDecode = decode;
            g.CurrentAsset = asset;

            if (IsCurrentFieldTrackingNumber)
            {
                asset.IsDecoded = true;
                // The parameter hides the form's asset field: a decoded tracking number makes it the form's asset.
                this.asset = asset;
            }
            AssetManager.ProcessAssetImages(asset);
            await ShowFormData();
            Logger.Log(LogSeverity.Debug, category: Category.Finish);
        }
    }
}
