/*
 * Builds a form row for a field whose value is picked from a list on a separate search page
 * instead of being typed. Focusing the entry opens that page. SetValue takes a chosen
 * DropdownData, stores its numeric value through the base class and its display text on the asset,
 * then refreshes the secondary and helper labels. SetBinding works the other way: it looks up the
 * dropdown entry for the stored value, derives the text to show, and binds the entry to either a
 * custom property or an asset property.
 */
using System;
using System.Collections.Generic;
using FensaZo.Shared.BL;
using Xamarin.Forms;
using System.Threading.Tasks;
using Enums = FensaZo.Shared.BL.Enums;

namespace FensaZo.Shared.UI
{
	internal sealed class FormItemPopupListView : FormItemBase
	{
		#region Fields

		/// <summary>
		/// The list field definition, which gives this class its list-specific settings such as
		/// ShowDisplayText2, DataSourceID and DefaultValueFromField.
		/// </summary>
		readonly MobilePopupList layoutField;

		/// <summary>
		/// Shows the selected item's text. Focusing it opens the search page rather than accepting
		/// typing.
		/// </summary>
		PbEntry entry;

		// display text2
		Label labelSecondary;

		Label labelHelperText;
		Button imageHelperIcon;
		Button lockerHelperIcon;
		/// <summary>
		/// When the field is a locker field, this first holds the locker label row and is then
		/// reassigned to the helper-text row. After construction it always refers to the
		/// helper-text row that SetLabelHelperText shows or hides.
		/// </summary>
		StackLayout layoutHelperText;

		#endregion Fields

		#region Constructors

		public FormItemPopupListView(MobilePopupList layoutField, WorkflowViewModel vm) : base(layoutField, vm)
		{
			this.layoutField = layoutField;

			Label labelText = GetLabel();
			if (this.Field.IsLockerField)
			{
				layoutHelperText = new StackLayout
				{ Orientation = StackOrientation.Horizontal };

				layoutHelperText.Children.Add(labelText);

				lockerHelperIcon = new Button
				{
					Image = "icon_info_blue",
					Style = (Style)Application.Current.Resources["helperButtonStyle"],
					Command = this.Field.LockerHelperCommand,
					Margin = new Thickness(0, 10, 0, 0)
				};
				layoutHelperText.Children.Add(lockerHelperIcon);
				layoutHelperText.IsVisible = true;

				// The recognizer resolves Field.LockerHelperCommand against the row's
				// BindingContext, so a tap anywhere on the label row runs the same command as the
				// icon button.
				var TapGesture = new TapGestureRecognizer();
				TapGesture.SetBinding(TapGestureRecognizer.CommandProperty, "Field.LockerHelperCommand");
				layoutHelperText.GestureRecognizers.Add(TapGesture);

				view.Children.Add(layoutHelperText);
			}
			else
			{
				view.Children.Add(labelText);
			}

			// Custom fields take their automation id from the layout field, and other fields use
			// the field name.
			entry = new PbEntry
			{
				AutomationId = layoutField.IsCustomField ? layoutField.AutomationId : layoutField.FieldName,
				Style = (Style)Application.Current.Resources["formEntryStyle"],
				ReturnKey = PbEntryReturnKey.Next
			};
			entry.Focused += async (object sender, FocusEventArgs e) => await EntryTapped();
			view.Children.Add(entry);

			labelSecondary = GetLabelSecondary();
			// Hidden until SetLabelSecondary finds a DisplayText2 to show.
			labelSecondary.IsVisible = false;
			view.Children.Add(labelSecondary);

			layoutHelperText = new StackLayout { Orientation = StackOrientation.Horizontal };

			labelHelperText = GetLabelHelperText();
			layoutHelperText.Children.Add(labelHelperText);

			imageHelperIcon = new Button
			{
				Image = (FileImageSource)"icon_info_blue",
				Style = (Style)Application.Current.Resources["helperButtonStyle"],
				Command = Field.HelperCommand
			};

			layoutHelperText.Children.Add(imageHelperIcon);
			// Starts hidden; SetLabelHelperText shows it only when the chosen helper text has a
			// value.
			layoutHelperText.IsVisible = false;

			var tapGesture = new TapGestureRecognizer();
			tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, "Field.HelperCommand");
			layoutHelperText.GestureRecognizers.Add(tapGesture);

			view.Children.Add(layoutHelperText);

			// BindingField must be set before SetBinding, which binds the entry to it and writes
			// the display value under that name.
			BindingField = LayoutManager.GetBindingDisplayPropertyName(layoutField);

			SetBinding();
		}

		#endregion Constructors

		#region Methods

		/// <summary>
		/// Drops focus at once so no typing starts, and marks this item as the view model's current
		/// form item before the search page opens. The entry stays disabled while the push is
		/// awaited, so a further focus event cannot start a second push; it is re-enabled when the
		/// call returns.
		/// </summary>
		async Task EntryTapped()
		{
			entry.Unfocus();
			entry.IsEnabled = false;
			vm.CurrentFormItem = this;
			g.CurrentSelectedItem = null;
			await vm.PushModalPageWithBack(new SearchPage(layoutField, false));
			entry.IsEnabled = true;
		}

		/// <summary>
		/// Resets the label first so a previous selection's second line never lingers. The text is
		/// shown only when there is an item, the field allows a second line, and the item has one.
		/// An empty DisplayText2 is not null, so it still makes the label visible.
		/// </summary>
		public void SetLabelSecondary(DropdownData dd)
		{
			labelSecondary.Text = string.Empty;
			labelSecondary.IsVisible = false;

			if (dd != null && layoutField.ShowDisplayText2 && dd.DisplayText2 != null)
			{
				labelSecondary.Text = dd.DisplayText2;
				labelSecondary.IsVisible = true;
			}
		}

		public void SetLabelHelperText(DropdownData dd)
		{
			// A null item means nothing is selected and picks HelperTextWhenEmpty; any item picks
			// HelperText.
			bool isEmpty = (dd == null) ? true : false;
			labelHelperText.Text = isEmpty ? Field.HelperTextWhenEmpty : Field.HelperText;
			layoutHelperText.IsVisible = (labelHelperText.Text.HasValue());
		}

		public override void SetBinding()
		{
			#region GetDataSourceValue

			// A null DataSourceID maps to 0, which later selects the plain asset-property branch.
			int dataSourceID = 0;
			if (layoutField.DataSourceID != null)
			{ dataSourceID = (int)layoutField.DataSourceID; }

			#endregion GetDataSourceValue

			// Anything other than a boxed int, including null, becomes null before the lookup.
			int? selectedValue = GetValue() as int?;

			DropdownData dropdownData = LayoutManager.GetDropdownDataFromDataSource(selectedValue, layoutField.FieldName, dataSourceID);

			string val = null;

			if (dropdownData != null)
			{ val = dropdownData.DisplayText1; }

			SetLabelSecondary(dropdownData);
			SetLabelHelperText(dropdownData);

			// For the assigned_id field, the matched item is also stored as CurrentSigner, even
			// when it is null.
			if (Field.FieldName == "assigned_id")
				ViewModelBase.g.CurrentSigner = dropdownData;

			// For the locker bank field with banks selected, the shown text becomes their names
			// joined. For example, banks A and B give "A, B", which replaces DisplayText1.
			if (Field.FieldName == Enums.TaskType.locker_bank.ToString() && g.SelectedLockerBanks.Count > 0)
			{
				List<string> lockerBanks = new List<string>();
				foreach (LockerBank b in g.SelectedLockerBanks)
				{
					lockerBanks.Add(b.Name);
				}
				val = string.Join(", ", lockerBanks);
			}

			if (BindingField != null)
			{
				// A nonzero data source id means the value lives in the asset's custom property
				// with that id. One is created and added when missing, so the entry always has an
				// object to bind to.
				if (dataSourceID != 0)
				{
					CustomProperty cp = vm.asset.CustomProperties.Find(o => o.CustomFieldID == dataSourceID);
					if (cp == null)
					{
						cp = new CustomProperty();
						cp.CustomFieldID = dataSourceID;                        
						vm.asset.CustomProperties.Add(cp);
					}

					// The default is applied only to an empty value on a decoded asset, so any
					// value already present is kept.
					if (vm.asset.IsDecoded && string.IsNullOrEmpty(cp.Value))
					{
						cp.Value = layoutField.DefaultValueFromField;
					}

					// In this branch the property's value replaces any dropdown or locker bank
					// text derived above.
					val = cp.Value;

					entry.BindingContext = cp;
					entry.SetBinding(Entry.TextProperty, nameof(cp.Value));
				}
				else
				{
					entry.BindingContext = vm.asset;
					entry.SetBinding(Entry.TextProperty, BindingField);
				}
			}

			vm.asset.SetProperty(BindingField, val);
		}

		/// <summary>
		/// ddValue must be a non-null DropdownData, since it is cast and dereferenced directly. A
		/// Value of int.MinValue marks a cleared selection: the stored value becomes null and the
		/// display text empty. The labels are still refreshed from the same item, so the helper
		/// text uses HelperText, not the empty-state text.
		/// </summary>
		public void SetValue(object ddValue)
		{
			var dd = (DropdownData)ddValue;

			int? val = dd.Value;
			string dispVal = dd.DisplayText1;

			if (val == int.MinValue)
			{ val = null; dispVal = string.Empty; }

			base.SetValue(val);

			var name = LayoutManager.GetBindingDisplayPropertyName(layoutField);
			vm.asset.SetProperty(name, dispVal);

			SetLabelSecondary(dd);
			SetLabelHelperText(dd);
		}

		public override void SetFocus()
		{
		}

		public override void SetIsValid(bool isValid)
		{
			IsValid = isValid;
		}

		public override void SetIsEnabled(bool isEnabled)
		{
			// Only the entry is toggled; the labels and helper buttons keep their state.
			IsEnabled = isEnabled;
			entry.IsEnabled = isEnabled;
		}

		#endregion Methods
	}
}
