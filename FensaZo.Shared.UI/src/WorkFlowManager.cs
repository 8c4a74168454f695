using System;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Workflow-level server calls that combine the current asset with the locker data.
    /// </summary>
    public static class WorkFlowManager
    {
        public static Data g => Data.Instance;

        /// <summary>
        /// Loads the free lockers of the current asset's locker bank into g.Lockers; for a
        /// recipient who needs accessibility only accessible lockers are kept.
        /// </summary>
        public static async Task<WorkFlowResponse> GetAvailableLockers()
        {
            var asset = g.CurrentAsset;
            LockerBank lb = g.EnabledLockerBanks?.Find(o => o.LockerBankID == asset?.LockerBankID);
            if (lb == null)
            {
                return new WorkFlowResponse { IsError = true, ErrorMessage = TextResources.err_locker_no_lockers_avail };
            }

            string filter = string.Concat("locker_bank=", lb.LockerBankNumber);
            bool requiresAccessible = false;
            if (asset.RecipientID.HasValue)
            {
                Contact recipient = DataManager.GetContact(asset.RecipientID.Value);
                filter = string.Format("{0}&recipient_id={1}", filter, recipient?.ContactID);
                requiresAccessible = recipient?.IsAccessibilityRequired ?? false;
            }

            try
            {
                await SyncManager.GetAvailableLockers(filter);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "GetAvailableLockers failed", ex);
                return new WorkFlowResponse { IsError = true, ErrorMessage = ex.Message };
            }

            if (requiresAccessible)
                g.AvailabledReserveLockers.RemoveAll(o => !o.IsAccessible);
            g.Lockers = g.AvailabledReserveLockers;
            return new WorkFlowResponse();
        }
    }

    /// <summary>
    /// Outcome of a WorkFlowManager call.
    /// </summary>
    public class WorkFlowResponse
    {
        public bool IsError { get; set; }
        public string ErrorMessage { get; set; }
    }
}
