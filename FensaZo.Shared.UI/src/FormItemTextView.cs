/*
 * Builds one form row for a text field in a workflow: a label, an entry bound to the view model's
 * asset or to one of its custom properties, and, for barcode or locker fields, a row of tappable
 * icons. The field name decides which handlers are wired. tracking_number and LockerFullName run
 * checks when focus is lost, scan_id sends its text down the scan result path, and LockerFullName
 * also reacts to each keystroke. Scan icons set the view model's current form item before pushing
 * a ScanPage, so the scan result is routed to that item. Every edit marks the view model dirty.
 */
using System;
using System.Threading.Tasks;
using FensaZo.Shared.BL;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    sealed class FormItemTextView : FormItemBase
    {
        readonly PbEntry entry;
        readonly Image imageScan;
        readonly Image imageAutoGenerate;
        /// <summary>
        /// Kept typed as MobileTextBox so HintText, IsMultiLine, FieldName and DefaultValue can be
        /// read without casting the base Field.
        /// </summary>
        readonly MobileTextBox layoutField;

        public FormItemTextView(MobileTextBox layoutField, WorkflowViewModel vm) : base(layoutField, vm)
        {
            this.layoutField = layoutField;
            var entryLabel = GetLabel();

            var stackLayout = new StackLayout { Orientation = StackOrientation.Horizontal };

            // On Android the row has no gap between the entry column and the icons. Other
            // platforms keep the default spacing.
            if (Device.RuntimePlatform == Device.Android)
            {
                stackLayout.Spacing = 0;
            }

            var entryLayout = new StackLayout { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand };
            stackLayout.Children.Add(entryLayout);

            entryLayout.Children.Add(entryLabel);

            entry = new PbEntry
            {
                IsEnabled = layoutField.IsEnabled,
                AutomationId = layoutField.IsCustomField ? layoutField.AutomationId : layoutField.FieldName,
                Style = (Style)Application.Current.Resources["formEntryStyle"],
                ReturnKey = PbEntryReturnKey.Next,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Placeholder = layoutField.HintText,
				MultiLine = layoutField.IsMultiLine
            };
            entryLayout.Children.Add(entry);

            // The icon row is added to the layout only if at least one icon went into it. That is
            // the generate icon when the field auto-generates, and the scan icon when
            // g.Device.IsZebraDevice is false.
            if (Field.IsBarcode)
            {
                var barcodeLayoutNeedAdded = false;

                var barCodeLayout = new StackLayout { Orientation = StackOrientation.Horizontal };


                if (Field.IsAutoGenerate)
                {
                    imageAutoGenerate = new Image
                    {
                        AutomationId = "buttonPlus",
                        Source = "icon_generate_number.png",
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        Margin = new Thickness(5, 0, 0, 5),
						BackgroundColor = Color.Transparent
                    };

                    barCodeLayout.Children.Add(imageAutoGenerate);
                    var autoGenerateGestureRecognizer = new TapGestureRecognizer();
                    autoGenerateGestureRecognizer.Tapped += async (sender, e) => await ButtonPlus_Clicked(sender, e);
                    imageAutoGenerate.GestureRecognizers.Add(autoGenerateGestureRecognizer);

                    barcodeLayoutNeedAdded = true;
                }

                if (!g.Device.IsZebraDevice)
                {
                    // Auto correction is turned off so a typed barcode is not altered by the
                    // keyboard.
                    entry.AutoCorrection = false;
                    imageScan = new Image
                    {
                        AutomationId = "buttonScan",
                        Source = "icon_scan.png",
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        Margin = new Thickness(5, 0, 0, 5),
                    };

                    barCodeLayout.Children.Add(imageScan);
                    var gestureRecognizer = new TapGestureRecognizer();

                    // The field name picks which form item the ScanPage result is routed to. Any
                    // barcode field not named here falls back to the comments item.
                    if (Field.FieldName == "tracking_number")
                    {
                        gestureRecognizer.Tapped += async (sender, e) => await ButtonScan_Clicked(sender, e);
                    }
                    else if (Field.FieldName == "scan_id")
                    {
                        gestureRecognizer.Tapped +=
                            async (sender, e) => await ScanIDButtonScan_Clicked(sender, e);
                    }
                    else if (Field.FieldName == "LockerFullName")
                    {
                        gestureRecognizer.Tapped +=
                            async (sender, e) => await LockerQRButtonScan_Clicked(sender, e);
                    }
                    else
                    {
                        gestureRecognizer.Tapped +=
                            async (sender, e) => await CommentsButtonScan_Clicked(sender, e);
                    }
                    
                    imageScan.GestureRecognizers.Add(gestureRecognizer);

                    barcodeLayoutNeedAdded = true;
                }

                if (barcodeLayoutNeedAdded)
                {
                    stackLayout.Children.Add(barCodeLayout);
                }

            }

			// Locker fields get a delete icon that releases the reserved locker. It is stored in
			// imageAutoGenerate, so on a field that is also an auto-generating barcode, that field
			// ends up holding the delete icon.
			if (Field.IsLockerField)
			{
				var lockerLayoutNeedAdded = false;
                var lockerLayout = new StackLayout { Orientation = StackOrientation.Horizontal };

                imageAutoGenerate = new Image
                {
                    AutomationId = "buttonRemoveLocker",
                    Source = "icon_delete_blue.png",
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    Margin = new Thickness(5, 0, 0, 10),
                    BackgroundColor = Color.Transparent
                };

                lockerLayout.Children.Add(imageAutoGenerate);
                var autoGenerateGestureRecognizer = new TapGestureRecognizer();
                autoGenerateGestureRecognizer.Tapped += async (sender, e) => await Remove_ReservedLocker(sender, e);
                imageAutoGenerate.GestureRecognizers.Add(autoGenerateGestureRecognizer);

                lockerLayoutNeedAdded = true;

				if (lockerLayoutNeedAdded)
				{
					stackLayout.Children.Add(lockerLayout);
				}
			}

            // For these two fields, leaving the entry runs Entry_Unfocused, which picks the locker
            // check or the tracking number path by field name.
            if (Field.FieldName == "tracking_number" || Field.FieldName == "LockerFullName") { 
                entry.Unfocused += async (sender, e) => await Entry_Unfocused(sender, e);
            }

            if (Field.FieldName == "scan_id")
            {
                entry.Unfocused += async (sender, e) => await ProcessScanID(sender, e);
            }

            if (Field.FieldName == "LockerFullName")
            {
                // This handler is attached before Entry_TextChanged below, so on LockerFullName
                // both run on each change.
                entry.TextChanged += async (sender, e) => await ResetRearLocker(sender);
            }

            // SetBinding does nothing while BindingField is null, so the name must be resolved
            // first.
            BindingField = LayoutManager.GetBindingPropertyName(Field);
            SetBinding();

            entry.TextChanged += Entry_TextChanged;
            entry.Completed += Entry_Completed;
            // Focusing the entry makes this row the view model's current form item, which the scan
            // flow relies on.
            entry.Focused += async (sender, e) => EntryTapped();

            view.Children.Add(stackLayout);
        }

        private void EntryTapped()
        {
            vm.CurrentFormItem = this;
			// Entering the locker name field clears any rear locker chosen earlier.
			if (layoutField.FieldName == "LockerFullName") vm.ResetRearLocker();
        }

        public override void SetBinding()
        {
            if (BindingField != null)
            {
                object bindingContext;
                string bindingField;

                // A custom field binds to its CustomProperty in the asset's list. If none has the
                // matching id, one is created and appended, so later edits always land in the
                // asset. For example, a missing id 5 adds a new property with CustomFieldID 5 and
                // an empty value.
                if (Field.IsCustomField)
                {
                    var customFieldId = LayoutManager.GetCustomFieldIdFromName(BindingField);
                    var customProperty = vm.asset.CustomProperties.Find(o => o.CustomFieldID == customFieldId);
                    if (customProperty == null)
                    {
                        customProperty = new CustomProperty();
                        customProperty.CustomFieldID = customFieldId;
                        vm.asset.CustomProperties.Add(customProperty);

                    }
                    // The default is filled in only for a decoded asset whose value is still
                    // empty. A value already entered is never overwritten.
                    if (vm.asset.IsDecoded && string.IsNullOrEmpty(customProperty.Value))
                        customProperty.Value = layoutField.DefaultValue;
                    bindingContext = customProperty;
                    bindingField = "Value";
                }
                else
                {
                    bindingContext = vm.asset;
                    bindingField = BindingField;
                }
                entry.Placeholder = ((MobileTextBox)Field).HintText;
                entry.BindingContext = bindingContext;
                entry.SetBinding(Entry.TextProperty, bindingField);
            }
        }

        public override void SetFocus()
        {
        }

        public void SetUnFocus()
        {
            // Returns at once. After 500 ms the unfocus is posted back to the main thread, because
            // the continuation does not run on the UI thread.
            Task.Delay(500).ContinueWith(t => { Device.BeginInvokeOnMainThread(() => entry.Unfocus()); });
        }

        void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any text change, including one made through the binding, marks the workflow as
            // having unsaved changes.
            vm.IsDirty = true;
        }

		void Entry_Completed(object sender, EventArgs e)
		{
			// Pressing the return key on any field sets LockerBankScanned, which ResetRearLocker
			// then uses to decide whether to end editing.
			vm.LockerBankScanned = true;
		}

		async Task Entry_Unfocused(object sender, FocusEventArgs e)
        {
            if(layoutField.FieldName == "LockerFullName")
            {
                CheckLockerStatus(null, null);
			}
            else await TrackingNumberEntered();
        }

		async Task ProcessScanID(object sender, FocusEventArgs e)
		{
			var value = entry.Text;
			// Empty text skips the scan result processing, but the keyboard entry is still logged.
			if (!string.IsNullOrEmpty(value))
			{
				vm.IsTrackingNumberManuallyEntered = false;
				await vm.ProcessScanResult(value, false);
			}

			Logger.Track(
					"KeyboardEntry",
					NameValue.TrackingNumber(value),
					NameValue.Model(g.Device.Model) );
		}

		void CheckLockerStatus(object sender, FocusEventArgs e)
		{
			var value = entry.Text;
			if (!string.IsNullOrEmpty(value))
			{
                // Only a non-empty locker name is sent for processing. The true argument marks the
                // value as manually entered, matching the keyboard entry that is logged.
                vm.ProcessScannedLockerDetails(value, true);
			}
			Logger.Track(
				"KeyboardEntry",
				NameValue.LockerNumber(value),
				NameValue.Model(g.Device.Model));
		}

		async Task ResetRearLocker(object sender)
		{
			var value = entry.Text;
			if (!string.IsNullOrEmpty(value))
			{
                // A typed name that differs from the asset's stored locker name, with no locker
                // bank confirmed yet, clears the rear locker. Retyping the stored name leaves it
                // alone.
                if (!value.Equals(vm.asset.LockerFullName) && !vm.LockerBankScanned)
                {
                    vm.ResetRearLocker();
                }
                // Unfocus runs only once a locker bank was confirmed, so typing a name by hand
                // does not end editing and run the locker status check on each keystroke.
                if (vm.LockerBankScanned)
                    entry.Unfocus();
			}
			// This logs on every text change, including when the text becomes empty.
			Logger.Track(
				"KeyboardEntry",
                NameValue.LockerNumber(value),
				NameValue.Model(g.Device.Model));
		}

		async Task TrackingNumberEntered()
        {
            if (Field.IsBarcode)
            {
                var value = entry.Text;
                // Processing only happens before the asset has been decoded, so leaving the field
                // after a successful scan does not process the number again.
                if (!vm.asset.IsDecoded && !string.IsNullOrEmpty(value))
                {
					// The manual-entry flag is true only for the tracking_number field while
					// ProcessTrackingNumber runs and the entry is logged. It is cleared afterwards
					// so later scans are not marked as typed.
					vm.IsTrackingNumberManuallyEntered = layoutField.FieldName == "tracking_number";
					await vm.ProcessTrackingNumber(value, true, false);
					Logger.Track(
						"KeyboardEntry",
						NameValue.TrackingNumber(value),
						NameValue.Model(g.Device.Model));
					vm.IsTrackingNumberManuallyEntered = false;
				}
            }
        }

        async Task ButtonPlus_Clicked(object sender, EventArgs e)
        {
            var prefixText = "ELDALIA";
            // The number is built as prefix, then DeviceID, then "X", then
            // g.NextAutoTrackingNumber. For example, DeviceID 12 and next number 7 give the prefix
            // followed by "12X7".
            string trackingNumber = $"{prefixText}{g.Settings.DeviceID}X{g.NextAutoTrackingNumber}";

            // The generated value always goes to the tracking number item, whichever barcode
            // field's icon was tapped.
            vm.CurrentFormItem = vm.TrackingNumberFormItem;
			await vm.ProcessScanResult(trackingNumber, true);
        }

		async Task Remove_ReservedLocker(object sender, EventArgs e)
		{
            await vm.DeleteReservedLocker(true);
		}

		async Task ButtonScan_Clicked(object sender, EventArgs e)
        {
            // The tracking number item must be current before the scan page opens, so the result
            // returned by ScanPage fills that item.
            vm.CurrentFormItem = vm.TrackingNumberFormItem;
            await vm.PushPage(new ScanPage(), true);
        }

        async Task LockerQRButtonScan_Clicked(object sender, EventArgs e)
		{
			vm.CurrentFormItem = vm.LockerBarcodeFormItem;
			await vm.PushPage(new ScanPage(), true);
        }

        async Task ScanIDButtonScan_Clicked(object sender, EventArgs e)
		{
			vm.CurrentFormItem = vm.ScanIdFormItem;
			await vm.PushPage(new ScanPage(), true);
		}

		async Task CommentsButtonScan_Clicked(object sender, EventArgs e)
        {
            vm.CurrentFormItem = vm.CommentsFormItem;
            await vm.PushPage(new ScanPage(), true);
        }

        public override void SetIsValid(bool isValid)
        {
            // Only the flag is stored here; this row does not change its appearance when validity
            // changes.
            IsValid = isValid;
        }

        public override void SetIsEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
            // Enabling or disabling affects the entry alone. The icons' tap handlers stay active.
            entry.IsEnabled = isEnabled;
        }
    }
}
