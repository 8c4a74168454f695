/*
 * Loads the reservable lockers for the asset's locker bank and enables the assigned-locker field
 * only when some remain. It clears the previous locker, finds the bank in g.EnabledLockerBanks,
 * builds a query from the bank number and recipient, and awaits SyncManager. When the recipient
 * needs accessibility, it drops inaccessible lockers. If none remain, it shows a full-bank message
 * and clears the bank choice.
 */
using System;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using FensaZo.Shared.UI.ViewModels;
using Plugin.Vibrate;
using DLToolkit.Forms.Controls;
using System.Linq;
using CarouselView.FormsPlugin.Abstractions;
using ZXing.Net.Mobile.Forms;
using ZXing;
using ZXing.Mobile;

namespace FensaZo.Shared.UI
{
	public partial class WorkflowViewModel: ViewModelBase
	{
		private async void CheckLockersForDropdown()
		{
			if (!IsConnectedToNetwork())
			{
				bool? godsUnsure = await NetworkErrorDialog();
				// Only an explicit true answer leads to GetAvailableLockers; null or false simply
				// returns.
				if (godsUnsure.HasValue && godsUnsure.Value)
					GetAvailableLockers();
				return;
			}
			CurrentFormItem = LockerBarcodeFormItem;
			ShowProcessingDialog(TextResources.loading_lockers_txt);
			asset.RearLockerNumber = string.Empty;
			asset.LockerNumber = null;
			AssignedLockerFormItem.SetBinding();
			SetFormItemEnabled(AssignedLockerFormItem, true);
			LockerBank lb = g.EnabledLockerBanks.Find(o => o.LockerBankID == asset.LockerBankID);
			// For an unknown bank, the field is disabled and the processing dialog shown above is
			// closed before returning.
			if (lb == null)
			{
				SetFormItemEnabled(AssignedLockerFormItem, false);
				ShowProcessingDialog(TextResources.loading_lockers_txt, false);
				return;
			}
			asset.LockerBankNumber = lb.LockerBankNumber;
			// For example, bank number 12 with recipient 5 gives "locker_bank=12&recipient_id=5".
			string availableUrl = string.Concat("locker_bank=", lb?.LockerBankNumber);
			bool requiresAccessbile = false;
			if (asset.RecipientID.HasValue)
			{
				Contact RecipientInfo = DataManager.GetContact(asset.RecipientID.Value);
				availableUrl = string.Format("{0}&recipient_id={1}", availableUrl, RecipientInfo?.ContactID);
				requiresAccessbile = RecipientInfo?.IsAccessibilityRequired ?? false;
				RecipientInfo = null;
			}
			await SyncManager.GetAvailableLockers(availableUrl);
			asset.LockerBankNumber = lb.LockerBankNumber;
			if (requiresAccessbile)
				g.AvailabledReserveLockers.RemoveAll(o => !o.IsAccessible);
			asset.LockerBankNumber = lb.LockerBankNumber;
			OnPropertyChanged("LockerFullName");
			LockerBarcodeFormItem.SetBinding();
			SetFormItemEnabled(AssignedLockerFormItem, g.AvailabledReserveLockers.Count > 0);
			ShowProcessingDialog(TextResources.loading_lockers_txt, false);
			if (g.AvailabledReserveLockers.Count == 0)
			{
				string title = TextResources.rear_locker_full_title;
				string message = TextResources.locker_full_msg;
				string button = TextResources.button_close;
				// Recipients needing accessibility get a message specific to accessible lockers.
				if (requiresAccessbile)
				{
					title = TextResources.rear_locker_accessible_full_title;
					message = TextResources.rear_locker_accessible_full_msg;
					button = TextResources.button_got_it;
				}
				await ShowDialog(title, message, button);
				asset.LockerBankID = null;
				OnPropertyChanged("LockerBankID");
				LockerBankDropoDownFormItem.SetBinding();
				return;
			}
		}
	}
}
