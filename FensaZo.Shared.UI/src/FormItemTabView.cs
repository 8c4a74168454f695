/*
 * Shows a two-option tab control for choosing the front or rear locker and passes each change of
 * selection to the view model's LockerTypeChanged.
 */
using System;
using Xamarin.Forms;
using FensaZo.Shared.BL;

namespace FensaZo.Shared.UI
{
	internal sealed class FormItemTabView : FormItemBase
	{
		readonly PbTab tabs;

		public FormItemTabView(MobileTabs layoutField, WorkflowViewModel vm, string selectedTab) : base(layoutField, vm)
		{
			tabs = new PbTab
			{
				AutomationId = "lockerTabs",
				Margin = new Thickness(0, 16, 0, 0)
			};

			// The handler is attached before the initial segment is set, so any ValueChanged
			// raised by that assignment also reaches the view model.
			tabs.ValueChanged += Tabs_ValueChanged;

			PbTabOption tabFront = new PbTabOption("Front Locker");
			PbTabOption tabRear = new PbTabOption("Rear Locker");
			tabs.Children.Add(tabFront);
			tabs.Children.Add(tabRear);

			int selectedIndex = 0;
			// If selectedTab does not parse, as with null or "abc", TryParse writes 0 and Front
			// Locker is selected; "1" selects Rear Locker.
			int.TryParse(selectedTab, out selectedIndex);

			tabs.SelectedSegment = selectedIndex;

			view.Children.Add(tabs);
		}

		private void Tabs_ValueChanged(object sender, EventArgs e)
		{
			vm.LockerTypeChanged(tabs.SelectedSegment);
		}

		#region Methods

		/// <summary>
		/// These overrides do nothing; the selection lives only in the tab control.
		/// </summary>
		public override void SetBinding()
		{
		}

		public override void SetFocus()
		{
		}

		public override void SetIsEnabled(bool isEnabled)
		{
		}

		public override void SetIsValid(bool isValid)
		{
		}

		#endregion Methods
	}
}
