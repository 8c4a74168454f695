/*
 * Renders one locker bank as a list row whose whole view is rebuilt each time the binding context
 * changes. The row is a grid: a fixed 100-unit first column holds the bank name and its total
 * locker count, and each entry of SizeColumns adds an equal-width column with that size's count.
 * The total is coloured by HighLevelColor from LockerLevel.
 */
using System;
using FensaZo.Shared.BL;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
	public class LockerCell : ViewCell
	{
		LockerBank lockerBank = null;
		public LockerCell ()
		{
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged ();
			// A null context leaves the bank from the previous binding in place, and with no bank
			// at all the row becomes an empty grid.
			if (BindingContext != null)
			{
				this.lockerBank = (LockerBank)BindingContext;
			} 


			var grid = new Grid { };

			if (this.lockerBank != null) {
				grid.ColumnSpacing = 0;
				grid.RowSpacing = 0;

				Label lockerNameLabel = new Label { FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Start, VerticalTextAlignment = TextAlignment.Center };
				Label lockerCountLabel = new Label { FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Start, VerticalTextAlignment = TextAlignment.Center };
				var leftStackView = new StackLayout { Orientation = StackOrientation.Horizontal };
				leftStackView.Children.Add(lockerNameLabel);
				leftStackView.Children.Add(lockerCountLabel);
				leftStackView.Padding = new Thickness (0, 5, 0, 5);
				leftStackView.Spacing = 0;
				grid.Children.Add(leftStackView,0,0);

			
				grid.Padding =new Thickness(10,0,0,0);
				grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Absolute) });
				int index = 1;

				var lockerCount = 0;
				// Size columns start at index 1 because column 0 holds the name stack. A size
				// missing from LockerCount shows 0, as TryGetValue leaves the out value at its
				// default; SizeColumns S, M, L with counts S=2 and L=3 show 2, 0, 3 and a total of
				// 5.
				foreach (string columnTitle in lockerBank.SizeColumns)
				{
					var columnLabel = new Label { HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
					LockerSize currentLockerSize = LockerBank.GetSize (columnTitle);
					int currentLockerCount = 0;
					lockerBank.LockerCount.TryGetValue(currentLockerSize,out currentLockerCount);
					columnLabel.Text = $"{currentLockerCount}";
					grid.Children.Add(columnLabel, index, 0);
					index++;
					lockerCount += currentLockerCount;
					columnLabel.Style = (Style)(Xamarin.Forms.Application.Current.Resources ["listItemPrimaryStyle"]);
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

				}

				Color levelColor = HighLevelColor ();

				lockerNameLabel.MaxLines = 2;
				lockerNameLabel.Text = (lockerBank.Name??"");
				lockerNameLabel.Style = (Style)(Xamarin.Forms.Application.Current.Resources ["boldContentStyle"]);
				lockerNameLabel.FontSize = 12;
				lockerNameLabel.LineBreakMode = LineBreakMode.WordWrap;
				lockerCountLabel.Text = $"{lockerCount}";
				lockerCountLabel.Style = (Style)(Xamarin.Forms.Application.Current.Resources ["boldContentStyle"]);
				lockerCountLabel.TextColor = levelColor;
			}
			this.View = grid;
		}

		/// <summary>
		/// Green unless LockerLevel matches "meduim" (yellow) or "low" (red), ignoring case; a null
		/// or any other level stays green.
		/// </summary>
		Color HighLevelColor()
		{
			Color retColor = Color.Green;
			if (lockerBank.LockerLevel == null) {
				;
			} else if (lockerBank.LockerLevel.Equals ("meduim", StringComparison.InvariantCultureIgnoreCase)) {
				retColor = Color.Yellow;
			} else if (lockerBank.LockerLevel.Equals ("low", StringComparison.InvariantCultureIgnoreCase)) {
				retColor = Color.Red;
			}
			return retColor;
		}

	}
}
