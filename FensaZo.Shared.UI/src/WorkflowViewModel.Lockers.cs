/*
 * Drives the locker part of the workflow form. It reacts to popup choices, fills the locker type
 * and size dropdowns from the selected banks, reserves a locker on the server, keeps that
 * reservation alive and releases it again. The methods share state in asset and in g
 * (SelectedLockerBanks, EnabledLockerBanks, CurrentReceipient), change it, then push it to form
 * items through SetBinding and OnPropertyChanged. The expected order is: bank choice, then
 * SetLockerTypes; type choice, then SetLockerSize; size choice, then ExecuteReserveLocker, which
 * starts a refresh loop that FreeLocker or DeleteReservedLocker ends. Server work runs on
 * Task.Run, and form updates go back through Device.BeginInvokeOnMainThread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaZo.Shared.Localization.Resx;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using Xamarin.Forms;
using System.Windows.Input;

namespace FensaZo.Shared.UI
{
    public partial class WorkflowViewModel : ViewModelBase
    {
        /// <summary>
        /// Applies a popup choice to the current form item, then runs side effects chosen by that
        /// item's FieldName. If no item is current, nothing happens and IsDirty is left as it was.
        /// </summary>
        internal void ProcessPopupSelection(DropdownData dd)
        {
            if (CurrentFormItem == null) return;

            SetCurrentPopupFormItemValue(dd);

            IsError = false;
            if (CurrentFormItem.Field.FieldName == "recipient_id")
            {
                SetDefaultDeliverTo(dd);
                g.CurrentReceipient = dd;
                // Locker handling runs only for New, Reroute or rear loading workflows, and only
                // when lockers are defined. In other cases the recipient is just stored.
                if ((g.CurrentLayout.WorkFlowType == WorkFlowType.New || g.CurrentLayout.WorkFlowType == WorkFlowType.Reroute || IsRearLoading)
                    && g.IsLockerDefined)
                {
                    // When offline, this returns before the focus move and IsDirty at the end, so
                    // the form stays on the recipient field and shows the error.
                    if (!IsConnectedToNetwork())
                    {
                        ErrorMessage = TextResources.lockers_offline_msg;
                        IsError = true;
                        return;
                    }

                    // Reset locker stuff if workflow and person has changed
                    if (g.CurrentLayout.WorkFlowType == WorkFlowType.New)
                    {
                        // ResetLockerDetails clears LockerNumber. Outside rear loading the number
                        // is put back so the FreeLocker call in EnableLockerField still sees a
                        // value above zero and releases the old reservation.
                        var reservedLockerNumber = asset.LockerNumber;
                        ResetLockerDetails(true);
                        if (!IsRearLoading)
                            asset.LockerNumber = reservedLockerNumber;
                    }
                    if (IsRearLoading)
                    {
                        //clear Locker details if not loaded from server again
                        if (asset.StatusID != 105)
                        {
                            asset.LockerName = string.Empty;
                            asset.LockerNumber = default(int?);
                            asset.Locker = new Locker();

                            LockerBarcodeFormItem.SetBinding();
                            AssignedLockerFormItem.SetDisplayValue(null);
                        }

                        ShowLockerControls(IsRearLoading);
                    }
                    else
                        EnableLockerField(); //enable rear locker fields

                }
            }

			if (CurrentFormItem.Field.FieldName == "assigned_id")
			{
				SetDefaultLocation(dd);
			}

			if (CurrentFormItem.Field.FieldName == "LocationID")
			{
                SetLocation(dd);
                // The chosen location id is kept in StickyLocationID, so it carries over to later
                // items.
                LocationManager.StickyLocationID = dd.Value;
			}

			if (CurrentFormItem.Field.FieldName == "locker_bank")
            {
                // The number is saved and restored around the reset so FreeLocker inside the task
                // can find and release the previous reservation. The task is not awaited, so focus
                // moves on before the types are rebuilt.
                var reservedLockerNumber = asset.LockerNumber;
                ResetLockerDetails(true);
                asset.LockerNumber = reservedLockerNumber;
				Task.Run(async () =>
				{
					await FreeLocker();
                    if (g.SelectedLockerBanks.Count > 0)
                        SetLockerTypes();
                });
            }

			if (CurrentFormItem.Field.FieldName == "assigned_locker")
			{
                //Selecting locker number from dialog is same as typing
                asset.RearLockerNumber = string.Format("{0}", asset.LockerNumber);
                // A typed or picked number ends up in the same place. For example, LockerNumber 12
                // becomes "12", and a null number becomes an empty string.
                OnPropertyChanged("RearLockerNumber");
                OnPropertyChanged("LockerFullName");
                LockerBankDropoDownFormItem.SetDisplayValue(asset.LockerName);
                LockerBarcodeFormItem.SetBinding();
            }

            // Focus goes to the locker barcode after a recipient is chosen. Otherwise it goes to
            // the tracking number item, or stays where it is if that item is null.
            if (CurrentFormItem.Field.FieldName == "recipient_id")
                CurrentFormItem = LockerBarcodeFormItem;
            else
                CurrentFormItem = TrackingNumberFormItem ?? CurrentFormItem;
            IsDirty = true;
        }

        /// <summary>
        /// Frees any held locker in the background unless this is the edit flow, where the existing
        /// assignment is kept. It then reloads lockers and enables the bank field if any enabled
        /// banks came back. The method returns before that work ends, so its "end" log comes before
        /// the task's logs.
        /// </summary>
        private void EnableLockerField(bool isEditFlow = false)
        {
            if (!g.IsLockerDefined)
                return;

            Logger.Log("WorkFlowViewModel.EnableLockerField", LogSeverity.Information, "start");

            Task.Run(async () =>
			{
                if(!isEditFlow) await FreeLocker();
                Logger.Log("WorkFlowViewModel.EnableLockerField", LogSeverity.Information, "After free locker");

                await LoadLockersFromServer(true);
                Logger.Log("WorkFlowViewModel.EnableLockerField", LogSeverity.Information, $"g.EnabledLockerBanks {g.EnabledLockerBanks.Count}");
                bool enabled = g.EnabledLockerBanks.Count > 0;
                Logger.Log("WorkFlowViewModel.EnableLockerField", LogSeverity.Information, $"Enabled Lockers: {enabled}");

                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
					Logger.Log("WorkFlowViewModel.EnableLockerField", LogSeverity.Information, $"Update UI -- {LockerBankFormItem == null}");
					SetFormItemEnabled(LockerBankFormItem, enabled); 
                    Logger.Log("WorkFlowViewModel.EnableLockerField", LogSeverity.Information, "After enabling locker field");

					//If Edit flow - fill available lockers to respective lockers bank according to logged in user rights to update.... 
					if (asset.LockerBankID.HasValue && g.EnabledLockerBanks.Count > 0)
					{
						// Availability is copied into the selected banks by matching LockerBankID,
						// so the type and size lists reflect the freshly loaded counts.
						foreach (var lockerBank in g.EnabledLockerBanks)
						{
							var locker = g.SelectedLockerBanks.FirstOrDefault(o => o.LockerBankID == lockerBank.LockerBankID);
							if (locker != null)
								locker.AvailableLockers = lockerBank.AvailableLockers;
						}

						// Selected banks whose AvailableLockers is still null are dropped here.
						// SetLockerTypes and SetLockerSize read that map for every selected bank.
						g.SelectedLockerBanks.RemoveAll(o => o.AvailableLockers == null);
					}
					Logger.Log("WorkFlowViewModel.EnableLockerField", LogSeverity.Information, $"g.SelectedLockerBanks -- {g.SelectedLockerBanks == null} {g.SelectedLockerBanks.Count}");

					// The type field is enabled only when some selected bank is left and the
					// device is online.
					enabled = g.SelectedLockerBanks.Count > 0 && IsConnectedToNetwork();
                    SetFormItemEnabled(LockerTypeFormItem, enabled);
                    Logger.Log("WorkFlowViewModel.EnableLockerField", LogSeverity.Information, $"LockerTypeFormItem -- {LockerTypeFormItem == null}");

					if (isEditFlow)
					{
						Contact contact = ContactManager.GetContact(asset.RecipientID);
						Logger.Log("WorkFlowViewModel.EnableLockerField", LogSeverity.Information, $"contact -- {contact == null}  {g.CurrentReceipient == null}");

						// In the edit flow, the current recipient is rebuilt from the asset's
						// RecipientID. It becomes null if no contact is found.
						g.CurrentReceipient = contact?.ToDropdownData();
                    }
                });
            });

            Logger.Log("WorkFlowViewModel.EnableLockerField", LogSeverity.Information, "end");
        }

        private void ShowHideLockerFields(bool visible)
        {
            SetFormItemVisible(LockerBankFormItem, visible);
            SetFormItemVisible(LockerTypeFormItem, visible);
            SetFormItemVisible(LockerSizeFormItem, visible);
            SetFormItemVisible(ReserveLockerField, visible);
        }

        /// <summary>
        /// Handles a locker type choice. It frees any held locker and clears size and number while
        /// keeping the type. It then keeps the selected banks that offer the chosen type and lists
        /// sizes from the first of them. Each size's Value is LockerBank.GetSize as an int, which
        /// ExecuteReserveLocker later sends as the size parameter.
        /// </summary>
        async public Task SetLockerSize(DropdownData dd)
        {
			await FreeLocker();
			ResetLockerDetails();
            Logger.Log("WorkFlowViewModel.SetLockerSize", LogSeverity.Information, dd.displayText2 + " " + asset.LockerType);

			List<DropdownData> dropdownDatas = new List<DropdownData>();

			//	Search for lockers to the corresponding Locker Type... .All the lockers should have same type of locker size... 
			List <LockerBank> lockerBanks = g.SelectedLockerBanks.FindAll(o => o.AvailableLockers.ContainsKey(dd.displayText2));
			// Every selected bank is tagged with the chosen type, including banks without it.
			// ExecuteReserveLocker reads the type from the first selected bank.
			g.SelectedLockerBanks.ForEach(o => o.LockerBankType = dd.displayText2);

			// With no matching bank, the size field stays disabled from ResetLockerDetails and no
			// dialog is shown.
			if (lockerBanks.Count == 0)
				return;

			//	Remove the lockers that are not available for each bank.... 
			var banks = UpdateAvailableLockerSizes(lockerBanks, dd.displayText2, true);
			// Only the first returned bank's SizeColumns feed the dropdown, which relies on all
			// banks of one type sharing the same sizes.
			foreach (var size in banks.First().SizeColumns)
			{
				DropdownData dropdownData = new DropdownData();
				dropdownData.DisplayText1 = size;
				dropdownData.Value = (int)(LockerBank.GetSize(size));
				Logger.Log("WorkFlowViewModel.SetLockerSize", LogSeverity.Information, size ?? "");
				dropdownDatas.Add(dropdownData);
			}

			Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
			{

				LockerSizeFormItem.SetLookupData(dropdownDatas);
				bool lockerAvailable = dropdownDatas.Count > 0;
				SetFormItemEnabled(LockerSizeFormItem, lockerAvailable);

				// An empty size list tells the user the lockers are full and resets the locker
				// dropdowns.
				if (!lockerAvailable)
				{
					var title = TextResources.rear_locker_full_title;
					var message = TextResources.locker_full_msg;
					var okbtn = TextResources.button_close;
					await ShowDialog(title, message, okbtn);
					ResetLockerDropdownDataSource();
				}
			});
		}

        /// <summary>
        /// Builds the type dropdown with one entry for each distinct type key, across all selected
        /// banks, that has at least one size entry, in first-seen order. The "std" key is shown
        /// with its localized name, while displayText2 keeps the raw key that SetLockerSize looks
        /// up.
        /// </summary>
        private void SetLockerTypes()
        {
			List<DropdownData> dropdownDatas = new List<DropdownData>();
            List<string> lockerTypes = new List<string>();
			var index = 0;
			foreach (var bank in g.SelectedLockerBanks)
			{
				foreach (var availableLocker in bank.AvailableLockers.Keys)
				{
					Dictionary<LockerSize, int> availableSize = bank.AvailableLockers[availableLocker];

					if (availableSize.Count > 0)
					{
						DropdownData dropdownData = new DropdownData();
						//Added string truncstandard... in order to check std column in case of locker banks from lockerstatus(traveler page) call for lockers for showing suggested locker...
                        dropdownData.DisplayText1 = (availableLocker.Equals("std") ? TextResources.form_standard_locker_type: availableLocker);
                        dropdownData.displayText2 = availableLocker;
                        // The index grows for every candidate, including discarded duplicates. For
                        // example, bank A {std, fridge} and bank B {std} give std=1 and fridge=2,
                        // and B's std takes 3 and is skipped.
                        dropdownData.Value = ++index;
						if (!lockerTypes.Contains(availableLocker))
						{
							dropdownDatas.Add(dropdownData);
                            lockerTypes.Add(availableLocker);
						}
					}
				}
			}
            lockerTypes = null;
			Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
			{
				LockerTypeFormItem.SetLookupData(dropdownDatas);
				bool lockerAvailable = dropdownDatas.Count > 0;
				SetFormItemEnabled(LockerTypeFormItem, lockerAvailable);

				if (!lockerAvailable)
				{
					var title = TextResources.rear_locker_full_title;
					var message = TextResources.locker_full_msg;
					var okbtn = TextResources.button_close;
					await ShowDialog(title, message, okbtn);
					ResetLockerDropdownDataSource();
				}
			});
		}

        /// <summary>
        /// A null LockerNumber fails the "&gt; 0" test, so only a real number triggers the server
        /// release.
        /// </summary>
        async Task FreeLocker()
        {
            // release any locker that has been reserved already to start over
            if (asset.LockerNumber > 0)
                await DeleteReservedLocker();
        }


        /// <summary>
        /// Checks a scanned bank and locker number with the server. It then either assigns that
        /// locker to the asset or shows a dialog explaining why it can't be used. When offline, the
        /// user can retry, which repeats the whole check.
        /// </summary>
        async public Task CheckLockerStatus(string lockerBankNumber, int lockerNo)
        {
            if (!IsConnectedToNetwork())
            {
                bool retry = await NetworkErrorDialog();
                if (retry)
                    await CheckLockerStatus(lockerBankNumber, lockerNo);
                return;
            }

            string title = string.Empty;
            string message = string.Empty;
            string okbtn = TextResources.locker_dialog_ok;
            bool showDialog = false;
            bool isAccessible = false;
            var response = await SyncManager.CheckLockerStatus(lockerBankNumber, lockerNo);

            ShowProcessingDialog("Verifing Locker", false);
           
            // Accessibility needs come from the asset's recipient contact. With no recipient or no
            // contact, they count as not required.
            if (asset.RecipientID.HasValue)
            {
                var contact = DataManager.GetContact(asset.RecipientID.Value);
                isAccessible = contact?.IsAccessibilityRequired ?? false;
            }
            
            if (!response.IsEnabled || response.IsReserved || response.IsOccupied)
            {
                showDialog = true;
                title = TextResources.rear_locker_unavailable_title;
                message = TextResources.rear_locker_unavailable_msg;
                okbtn = TextResources.button_got_it;
            }

			// Later checks replace the text set earlier. For a recipient needing accessibility, a
			// reserved or occupied locker shows the accessible-full message instead of the generic
			// unavailable one.
			if (isAccessible && (response.IsReserved || response.IsOccupied))
			{
				showDialog = true;
				title = TextResources.rear_locker_accessible_full_title;
				message = TextResources.rear_locker_accessible_full_msg;
				okbtn = TextResources.button_got_it;
			}
			else if (isAccessible && !response.IsAccessible)
			{
				showDialog = true;
				title = TextResources.rear_locker_inaccessible_title;
				message = TextResources.rear_locker_inaccessible_msg;
				okbtn = TextResources.button_got_it;
			}
			else if (!response.IsReserved && !response.IsOccupied)
            {
                // The bank is found by number among the enabled banks. If none matches, the bank
                // id, bank number and names become null while the locker number is still set.
                var lockerBank = g.EnabledLockerBanks.Find(o => o.LockerBankNumber == lockerBankNumber);
				asset.RearLockerNumber = $"{lockerNo}";
				asset.LockerBankID = lockerBank?.LockerBankID;
				asset.LockerNumber = lockerNo;
                LockerBankDropoDownFormItem?.SetBinding();
                asset.LockerBankNumber = lockerBank?.LockerBankNumber;
                asset.LockerName = lockerBank?.Name;
                asset.LockerBankName = lockerBank?.Name;

                OnPropertyChanged("LockerFullName");
                LockerBarcodeFormItem?.SetBinding();
                TrackingNumberFormItem.SetFocus();
            }

            // After a refusal dialog, focus returns to the locker barcode field so the user can
            // scan again.
            if(showDialog)
            {
                await ShowDialog(title, message, okbtn);
                if (LockerBarcodeFormItem != null)
                {
                    CurrentFormItem = LockerBarcodeFormItem;
                    LockerBarcodeFormItem.SetFocus();
                }
            }

            // LockerBankScanned is cleared on every path past the network check.
            LockerBankScanned = false;
        }

        /// <summary>
        /// The command is created on first access and cached in its field. The other commands here
        /// follow the same pattern.
        /// </summary>
        public ICommand ReserveLockerCommand => _reserveLockerCommand
                                        ?? (_reserveLockerCommand = new Command<DropdownData>(async data => await ExecuteReserveLocker(data)));

        /// <summary>
        /// Reserves a locker of the chosen size across all selected banks. It returns at once with
        /// no selected banks or no choice.
        /// </summary>
        async Task ExecuteReserveLocker(DropdownData data)
        {

            if (g.SelectedLockerBanks.Count == 0 || data == null)
                return;

            if(!IsConnectedToNetwork())
            {
                await ShowNotConnectedDialog();
                return;
            }

			List<int> lockerids = g.SelectedLockerBanks.Select(o => o.LockerBankID).ToList();
            // The bank ids are joined with commas. For example, banks 4 and 9 give "4,9".
            string lockerIds = string.Join(",", lockerids) ?? "";
            string lockerType = g.SelectedLockerBanks.First().LockerBankType;
			bool isRefrigerated = true;

            // Both the localized standard name and "std" are sent as "std" with
            // refrigerated=false. Any other type is sent as it is, with refrigerated=true.
            if (lockerType.Equals(TextResources.form_standard_locker_type) || lockerType.Equals("std"))
			{
                lockerType = "std";
				isRefrigerated = false;
			}

			if (!IsConnectedToNetwork())
            {
				bool retry = await NetworkErrorDialog();
				if (retry)
					await ExecuteReserveLocker(data);
				return;
			}

			ShowProcessingDialog(TextResources.reserving_locker, true);

			// The size is the dropdown Value from SetLockerSize. Accessibility and the address
			// book id come from g.CurrentReceipient, so a recipient must already be chosen.
			string filter =
					$"tracking_number={g.CurrentAsset.TrackingNumber}&locker_bank_ids={lockerIds}&size={data.Value}&accessibility_required={g.CurrentReceipient.IsAccessibilityRequired}&address_book_id={g.CurrentReceipient.DisplayText4}&refrigerated={isRefrigerated}&locker_type={lockerType}";
			var response = await SyncManager.ReservedLocker(filter);

			if (response?.ReservedLocker != null)
			{
				// The bank name is looked up among the selected banks by the bank id the server
				// returned.
				string lockerName = g.SelectedLockerBanks.Find(o => o.LockerBankID == response.ReservedLocker.LockerBankID).Name;

				asset.LockerBankID = response.ReservedLocker.LockerBankID;
                asset.LockerNumber = response.ReservedLocker.LockerNumber;
				asset.LockerBankName = lockerName;
				asset.IsLockerReserved = true;
				// The reservation is refreshed every 5 minutes until it is freed or saved.
				CancelReserLocker = new System.Threading.CancellationTokenSource();
				_ = RefreshLockerToken();

                // Exceptions from updating availability are swallowed, so the reservation stays
                // recorded and the bindings below still refresh.
                try
                {
					UpdateLockers(response);
				}
                catch (Exception) { }

				OnPropertyChanged("LockerFullName");
				ReserveLockerField?.SetBinding();
			}

			else ShowToast("Error in Reserving Locker.", ToastLength.Long);
			// The processing dialog is closed on both the success and the failure path.
			ShowProcessingDialog(TextResources.reserving_locker, false);
		}

        /// <summary>
        /// Replaces the availability map of the selected bank, matched by bank number, with the
        /// counts returned by the reservation.
        /// </summary>
        void UpdateLockers(LockerReservation response)
        {
			g.SelectedLockerBanks
				.Find(o => o.LockerBankNumber == response.ReservedLocker.LockerBankNumber)
				.AvailableLockers = response.AvailableLockerCount.AvailableLockerCount;
        }

		/// <summary>
		/// Waits 300000 ms on the thread pool, then refreshes. Each successful refresh calls this
		/// again, so the loop goes on until the token is cancelled or a refresh fails. The token is
		/// checked only after the wait.
		/// </summary>
		private async Task RefreshLockerToken()
		{
			await Task.Run(async () =>
			{
				await Task.Delay(300000);
				await RefreshReservedLocker();
			});
		}

        /// <summary>
        /// Clears size and number and disables the size field. With isTypeReset it also clears the
        /// type and disables the type field. Bank id and names are left for DeleteReservedLocker to
        /// clear.
        /// </summary>
        void ResetLockerDetails(bool isTypeReset = false)
        {
			//Reset locker reservation        
			asset.LockerSize = null;
			asset.LockerNumber = default(int?);
			OnPropertyChanged("LockerType");
			OnPropertyChanged("LockerSize");
			OnPropertyChanged("LockerNumber");

			SetFormItemEnabled(LockerSizeFormItem, false);
			ReserveLockerField?.SetBinding();
			LockerSizeFormItem?.SetBinding();

			if(isTypeReset)
			{
				asset.LockerType = null;
				SetFormItemEnabled(LockerTypeFormItem, false);
				LockerTypeFormItem?.SetBinding();
			}
        }

        /// <summary>
        /// Releases the reservation on the server. It does nothing unless the asset is in a locker
        /// or has a bank id. On success it clears the asset's locker fields, reloads lockers,
        /// resets the dropdowns on the main thread and stops the refresh loop. On failure the
        /// fields are left as they are.
        /// </summary>
        public async Task DeleteReservedLocker(bool manuallyDelete = false)
        {
			if (!asset.IsInLocker && !asset.LockerBankID.HasValue)
				return;

            if (!IsConnectedToNetwork())
            {
                bool retry = await NetworkErrorDialog();
                if (retry)
                    await DeleteReservedLocker(manuallyDelete);
                return;
            }
            ShowProcessingDialog(TextResources.processing, true);
            bool isSuccess = await SyncManager.FreeReservedLocker();
			if (isSuccess)
			{
                asset.IsLockerReserved = false;
                await LoadLockersFromServer(true);

                asset.LockerBankName = string.Empty;
                asset.LockerNumber = default(int?);
                asset.LockerBankID = default(int?);
                asset.LockerName = string.Empty;

                OnPropertyChanged("LockerBankID");
                OnPropertyChanged("LockerName");
				OnPropertyChanged("LockerBankName");
				OnPropertyChanged("LockerNumber");

                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
				{
					ResetLockerDetails(true);
					ReserveLockerField?.SetBinding();
				});


				// Cancelling ends the refresh loop at its next check, and the locker session
				// cookie is dropped with it.
				if (CancelReserLocker != null)
                {
                    CancelReserLocker.Cancel();
                    g.LockerSessionCookie = null;
                }
            }
            ShowProcessingDialog(TextResources.processing, false);
        }

        /// <summary>
        /// Continues the refresh loop only while the reservation's token is live and not cancelled.
        /// </summary>
        public async Task RefreshReservedLocker()
        {
            if (CancelReserLocker != null && !CancelReserLocker.IsCancellationRequested)
            {
                bool isSuccess = await SyncManager.RefreshReservedLocker();
                if (isSuccess)
				{
					await RefreshLockerToken();
				}
			}
        }

        public ICommand BarcodeScannedCommand => _barcodeScannedCommand
                                        ?? (_barcodeScannedCommand = new Command<string>(async data => await ExecuteBarcodeScanned(data)));

        /// <summary>
        /// The scan is fully processed before the scan event is tracked.
        /// </summary>
        async Task ExecuteBarcodeScanned(string data)
        {
            await ProcessScanResult(data);
            Logger.Track(TrackEvent.LayoutNamePlus("Scan"));
        }

        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new Command(async () => await ExecuteCancel()));

        /// <summary>
        /// Asks before discarding unsaved work. Only an accepted dialog resets the form.
        /// </summary>
        async Task ExecuteCancel()
        {
            Logger.Track(TrackEvent.LayoutNamePlus("Cancel"), NameValue.TrackingNumber(asset.TrackingNumber));

            string title = TextResources.package_details_unsaved_dialog_title;
            string message = TextResources.package_details_unsaved_dialog_message;
            string acceptButton = TextResources.package_details_unsaved_dialog_discard;
            string cancelButton = TextResources.package_details_unsaved_dialog_stayonpage;
            bool accept = await ShowDialogAccept(title, message, acceptButton, cancelButton);

            Logger.Track(TrackEvent.LayoutNamePlus(accept ? "Cancel.StayOnPage" : "Cancel.Discard"), NameValue.TrackingNumber(asset.TrackingNumber));

            if (accept)
            {
                // FreeLocker runs first, while asset still holds the reserved number it checks.
                // The asset and form are rebuilt only after that.
                await FreeLocker();
                InitNewAsset(true);
                RefreshForm();
                SetLockersStickyValues();
                IsEditing = false;
            }
        }

        public ICommand GroupBackCommand => _groupBackCommand ?? (_groupBackCommand = new Command(async () => await ExecuteGroupBack()));

        /// <summary>
        /// Works only in the group form state. It logs the group's count and tracking numbers, then
        /// returns to the item controls.
        /// </summary>
        async Task ExecuteGroupBack()
        {
            if (CurrentFormState == FormState.GroupForm)
            {
                string trackingNumbers = AssetManager.GetTrackingNumbers(Data.Instance.CurrentAssetGroup);
                int count = Data.Instance.CurrentAssetGroup.Count();
                Logger.Track(TrackEvent.LayoutNamePlus("GroupBack"), NameValue.Count(count), NameValue.TrackingNumbers(trackingNumbers));

                await GoToItemControls();
            }
        }

        public ICommand GroupStartOverCommand => _groupStartOverCommand ?? (_groupStartOverCommand = new Command(async () => await ExecuteGroupStartOver()));
    }
}
