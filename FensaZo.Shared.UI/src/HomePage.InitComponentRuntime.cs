/*
 * Loads the page's XAML at runtime and copies each named element into the page's fields, so
 * __InitComponentRuntime must run before any of those fields are read. It also builds three list
 * item templates in code instead of XAML: layout items (an icon button over a caption), locker
 * rows (LockerCell), and overflow menu entries (ImageCell). The layout template resolves its
 * styles through FindStaticResource, which tries the page's own resources and then the
 * application's. Each template's factory runs once per realized item, so resource lookups and
 * event subscriptions repeat for every item.
 */
using FensaZo.Shared.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI
{
	public partial class HomePage : PbContentPage {
        void __InitComponentRuntime () {
			// The XAML has to be loaded first; the named elements looked up below only exist in
			// the page's name scope after this call.
			Xamarin.Forms.Xaml.Extensions.LoadFromXaml (this, typeof(global::FensaZo.Shared.UI.HomePage));
			// Each lookup uses the exact x:Name string from the XAML, so renaming an element there
			// means changing its string here too.
			layoutMain = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout> (this, "layoutMain");
			locationIcon = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Button> (this, "locationIcon");
			labelLocation = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::FensaZo.Shared.UI.PbLabel> (this, "labelLocation");
			workflowLayout = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout> (this, "workflowLayout");
			LockerHeader = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Grid> (this, "LockerHeader");
			LockersList = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.ListView> (this, "LockersList");
			activityIndicator = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.ActivityIndicator> (this, "activityIndicator");
			layoutBottom = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout> (this, "layoutBottom");
			labelGettingReady = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label> (this, "labelGettingReady");
			progressBar = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.ProgressBar> (this, "progressBar");
			labelProcessing = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label> (this, "labelProcessing");
			searchBarHome = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout> (this, "searchBarHome");
			searchBar = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.SearchBar> (this, "searchBar");
			buttonScan = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Button> (this, "buttonScan");
			locationImage = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Button> (this, "locationImage");
			entryLocation = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::FensaZo.Shared.UI.PbEntry> (this, "entryLocation");
			buttonOK = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::FensaZo.Shared.UI.PbButton> (this, "buttonOK");
			iconLocationReminder = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Image> (this, "iconLocationReminder");
			labelLocationReminder = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label> (this, "labelLocationReminder");
			layoutHero = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout> (this, "layoutHero");
			buttonCloseHero = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Button> (this, "buttonCloseHero");
			labelHeroMainTitle = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label> (this, "labelHeroMainTitle");
			labelHeroMessage1Title = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label> (this, "labelHeroMessage1Title");
			labelHeroMessage1Text = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label> (this, "labelHeroMessage1Text");
			labelHeroMessage2Title = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label> (this, "labelHeroMessage2Title");
			labelHeroMessage2Text = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label> (this, "labelHeroMessage2Text");
			labelHeroMessage3Title = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label> (this, "labelHeroMessage3Title");
			labelHeroMessage3Text = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label> (this, "labelHeroMessage3Text");
			buttonGotIt = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::FensaZo.Shared.UI.PbButton> (this, "buttonGotIt");
			buttonRemindLater = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::FensaZo.Shared.UI.PbButton> (this, "buttonRemindLater");
			labelHeroDisclaimerText = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label> (this, "labelHeroDisclaimerText");
			layoutOverflowMenu = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.StackLayout> (this, "layoutOverflowMenu");
			overflowMenu = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.ListView> (this, "overflowMenu");
		}

		/// <summary>
		/// Gives page-level resources precedence, so a key defined on the page overrides the
		/// application-wide entry with the same key.
		/// </summary>
		object FindStaticResource (string key) {
			object value;
			if (Resources != null && Resources.TryGetValue (key, out value))
				return value;
			// The ResourceDictionary indexer throws if the key is missing from the application's
			// dictionary as well, so every key passed in must exist in one of the two
			// dictionaries.
			return Application.Current.Resources[key];
		}

		/// <summary>
		/// The factory runs once for each item the list shows, and every item gets its own button,
		/// label and handler subscriptions.
		/// </summary>
		DataTemplate CreateLayoutItemTemplate () {
			return new DataTemplate (() => {
				var layout = new StackLayout {
					Orientation = StackOrientation.Vertical,
					HorizontalOptions = LayoutOptions.Center,
					Spacing = 0d,
					Margin = new Thickness (0d, 10d, 0d, 10d)
				};

				var button = new Button ();
				// Binding paths resolve against each item's BindingContext, so items need
				// ButtonAutomationID, Icon, LabelAutomationID and Caption properties.
				button.SetBinding (AutomationIdBinding.AutomationIdProperty, "ButtonAutomationID");
				button.SetBinding (Button.ImageProperty, "Icon");
				// Both the button click and the label tap below go to OnLayoutItemTapped, so
				// tapping either the icon or the caption triggers the same handler.
				button.Clicked += OnLayoutItemTapped;
				// The cast throws if the resource under this key is not a Style.
				button.Style = (Style)FindStaticResource ("transparentButtonStyle");
				layout.Children.Add (button);

				var label = new Label ();
				label.SetBinding (AutomationIdBinding.AutomationIdProperty, "LabelAutomationID");
				label.SetBinding (Label.TextProperty, "Caption");
				label.Style = (Style)FindStaticResource ("homeSelectionLabelStyle");
				label.VerticalOptions = LayoutOptions.End;
				label.HorizontalOptions = LayoutOptions.Center;
				label.HorizontalTextAlignment = TextAlignment.Center;
				// On iOS the caption gets 10 units of space above and below; on every other
				// platform its margin is zero.
				label.Margin = Device.RuntimePlatform == Device.iOS
					? new Thickness (0d, 10d, 0d, 10d)
					: new Thickness (0d);
				var tapGesture = new TapGestureRecognizer ();
				tapGesture.Tapped += OnLayoutItemTapped;
				label.GestureRecognizers.Add (tapGesture);
				layout.Children.Add (label);

				return layout;
			});
		}

		DataTemplate CreateLockerItemTemplate () {
			// Each item gets a new LockerCell; the cell's own code defines its layout and
			// bindings.
			return new DataTemplate (() => new LockerCell ());
		}

		DataTemplate CreateOverflowMenuItemTemplate () {
			return new DataTemplate (() => {
				var cell = new ImageCell {
					StyleId = "menuItems",
					AutomationId = "menuItems"
				};
				cell.SetBinding (ImageCell.ImageSourceProperty, "Icon");
				cell.SetBinding (TextCell.TextProperty, "Text");
				// Unlike the styles above, which are looked up once per item, a dynamic resource
				// is re-applied whenever the DarkGray entry changes.
				cell.SetDynamicResource (TextCell.TextColorProperty, "DarkGray");
				return cell;
			});
		}
	}
}
