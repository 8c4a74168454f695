/*
 * Builds the add-contact form in code: controls bind by property name to the binding context,
 * labels use translated keys, and styles come from page or application resources.
 */
using FensaZo.Shared.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace FensaZo.Shared.UI
{
	public partial class AddContactPage : PbContentPage
	{
		private void InitializeComponent()
		{
			Title = Translate("add_contact_title");
			Padding = Device.RuntimePlatform == Device.iOS ? new Thickness(0, 20, 0, 0) : default(Thickness);

			scrollView = new ScrollView
			{
				StyleId = "scrollView",
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			var formLayout = new StackLayout { Padding = new Thickness(16, 0, 16, 16) };

			labelFormError = new Label { StyleId = "labelFormError", AutomationId = "labelFormError" };
			labelFormError.SetBinding(Label.TextProperty, "ErrorMessage");
			labelFormError.SetBinding(VisualElement.IsVisibleProperty, "IsError");
			labelFormError.Style = FindStyle("errorTextStyle");
			formLayout.Children.Add(labelFormError);

			var typeLayout = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Start
			};
			labelType = new Label
			{
				StyleId = "labelType",
				AutomationId = "labelType",
				Text = Translate("add_contact_type_lbl"),
				Style = FindStyle("formLabelStyle")
			};
			typeLayout.Children.Add(labelType);
			formLayout.Children.Add(typeLayout);

			var roleLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			checkboxRecipient = new PbCheckBox { StyleId = "checkboxRecipient", AutomationId = "checkboxRecipient" };
			checkboxRecipient.SetBinding(PbCheckBox.CheckedProperty, "IsRecipient");
			checkboxRecipient.SetBinding(VisualElement.IsEnabledProperty, "IsRecipientEnabled");
			roleLayout.Children.Add(checkboxRecipient);

			labelRecipient = new Label
			{
				StyleId = "labelRecipient",
				AutomationId = "labelRecipient",
				Text = Translate("add_contact_recipient"),
				Style = FindStyle("textStyle"),
				VerticalOptions = LayoutOptions.Center,
				Margin = PlatformLabelMargin()
			};
			labelRecipient.SetBinding(VisualElement.IsEnabledProperty, "IsRecipientEnabled");
			var recipientTap = new TapGestureRecognizer();
			recipientTap.Tapped += IsRecipientLabel_Tapped;
			labelRecipient.GestureRecognizers.Add(recipientTap);
			roleLayout.Children.Add(labelRecipient);

			checkboxSender = new PbCheckBox
			{
				StyleId = "checkboxSender",
				AutomationId = "checkboxSender",
				Margin = new Thickness(20, 0, 0, 0)
			};
			checkboxSender.SetBinding(PbCheckBox.CheckedProperty, "IsSender");
			checkboxSender.SetBinding(VisualElement.IsEnabledProperty, "IsSenderEnabled");
			roleLayout.Children.Add(checkboxSender);

			labelSender = new Label
			{
				StyleId = "labelSender",
				AutomationId = "labelSender",
				Text = Translate("add_contact_sender"),
				Style = FindStyle("textStyle"),
				VerticalOptions = LayoutOptions.Center,
				Margin = PlatformLabelMargin()
			};
			labelSender.SetBinding(VisualElement.IsEnabledProperty, "IsSenderEnabled");
			var senderTap = new TapGestureRecognizer();
			senderTap.Tapped += IsSenderLabel_Tapped;
			labelSender.GestureRecognizers.Add(senderTap);
			roleLayout.Children.Add(labelSender);

			formLayout.Children.Add(roleLayout);

			layoutFullName = new StackLayout
			{
				StyleId = "layoutFullName",
				AutomationId = "layoutFullName",
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			layoutFullName.SetBinding(VisualElement.IsVisibleProperty, "IsFullNameAvailable");

			labelFullName = new Label
			{
				StyleId = "labelFullName",
				AutomationId = "labelFullName",
				Text = Translate("add_contact_name"),
				VerticalOptions = LayoutOptions.Center,
				Style = FindStyle("formLabelStyle")
			};
			layoutFullName.Children.Add(labelFullName);

			entryFullName = new PbEntry { StyleId = "entryFullName", AutomationId = "entryFullName" };
			entryFullName.SetBinding(Entry.TextProperty, new Binding("FullName", BindingMode.TwoWay));
			entryFullName.Style = FindStyle("formEntryStyle");
			entryFullName.SetValue(PbEntry.ReturnKeyProperty, PbEntryReturnKey.Default);
			layoutFullName.Children.Add(entryFullName);

			formLayout.Children.Add(layoutFullName);

			layoutNameDetails = new StackLayout
			{
				StyleId = "layoutNameDetails",
				AutomationId = "layoutNameDetails",
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			layoutNameDetails.SetBinding(VisualElement.IsVisibleProperty, "IsRecipient");

			labelFirstName = new Label
			{
				StyleId = "labelFirstName",
				AutomationId = "labelFirstName",
				Text = Translate("add_contact_first_name"),
				Style = FindStyle("formLabelStyle")
			};
			layoutNameDetails.Children.Add(labelFirstName);

			entryFirstName = new PbEntry { StyleId = "entryFirstName", AutomationId = "entryFirstName" };
			entryFirstName.SetBinding(Entry.TextProperty, new Binding("FirstName", BindingMode.TwoWay));
			entryFirstName.Style = FindStyle("formEntryStyle");
			entryFirstName.SetValue(PbEntry.ReturnKeyProperty, PbEntryReturnKey.Next);
			entryFirstName.Completed += FirstNameCompleted;
			layoutNameDetails.Children.Add(entryFirstName);

			labelMiddleName = new Label
			{
				StyleId = "labelMiddleName",
				AutomationId = "labelMiddleName",
				Text = Translate("add_contact_middle"),
				VerticalOptions = LayoutOptions.Center
			};
			labelMiddleName.SetBinding(VisualElement.IsVisibleProperty, "IsMiddleNameSupported");
			labelMiddleName.Style = FindStyle("formLabelStyle");
			layoutNameDetails.Children.Add(labelMiddleName);

			entryMiddleName = new PbEntry { StyleId = "entryMiddleName", AutomationId = "entryMiddleName" };
			entryMiddleName.SetBinding(Entry.TextProperty, new Binding("MiddleName", BindingMode.TwoWay));
			entryMiddleName.SetBinding(VisualElement.IsVisibleProperty, "IsMiddleNameSupported");
			entryMiddleName.Style = FindStyle("formEntryStyle");
			entryMiddleName.SetValue(PbEntry.ReturnKeyProperty, PbEntryReturnKey.Next);
			entryMiddleName.Completed += MiddleNameCompleted;
			layoutNameDetails.Children.Add(entryMiddleName);

			labelLastName = new Label
			{
				StyleId = "labelLastName",
				AutomationId = "labelLastName",
				Text = Translate("add_contact_last_name"),
				Style = FindStyle("formLabelStyle")
			};
			layoutNameDetails.Children.Add(labelLastName);

			entryLastName = new PbEntry { StyleId = "entryLastName", AutomationId = "entryLastName" };
			entryLastName.SetBinding(Entry.TextProperty, new Binding("LastName", BindingMode.TwoWay));
			entryLastName.Style = FindStyle("formEntryStyle");
			entryLastName.SetValue(PbEntry.ReturnKeyProperty, PbEntryReturnKey.Next);
			entryLastName.Completed += LastNameCompleted;
			layoutNameDetails.Children.Add(entryLastName);

			var uniqueIdLayout = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Start,
				Padding = new Thickness(0, 10, 0, 0)
			};
			uniqueIdLayout.SetBinding(VisualElement.IsVisibleProperty, "HasUniqueIDEnabled");

			labelUniqueId = new Label
			{
				StyleId = "labelUniqueId",
				AutomationId = "labelUniqueId",
				Text = Translate("add_contact_unique_id"),
				Style = FindStyle("formLabelStyle")
			};
			uniqueIdLayout.Children.Add(labelUniqueId);

			entryUniqueID = new PbEntry { StyleId = "entryUniqueID", AutomationId = "entryUniqueID" };
			entryUniqueID.SetBinding(Entry.TextProperty, new Binding("UniqueID", BindingMode.TwoWay));
			entryUniqueID.Style = FindStyle("formEntryStyle");
			entryUniqueID.SetValue(PbEntry.ReturnKeyProperty, PbEntryReturnKey.Next);
			uniqueIdLayout.Children.Add(entryUniqueID);

			layoutNameDetails.Children.Add(uniqueIdLayout);

			labelMobileNumber = new Label
			{
				StyleId = "labelMobileNumber",
				AutomationId = "labelMobileNumber",
				Text = Translate("add_contact_mobile"),
				Style = FindStyle("formLabelStyle")
			};
			layoutNameDetails.Children.Add(labelMobileNumber);

			entryMobileNumber = new PbEntry { StyleId = "entryMobileNumber", AutomationId = "entryMobileNumber" };
			entryMobileNumber.SetBinding(Entry.TextProperty, new Binding("Mobile", BindingMode.TwoWay));
			entryMobileNumber.Style = FindStyle("formEntryStyle");
			entryMobileNumber.Keyboard = Keyboard.Telephone;
			entryMobileNumber.SetValue(PbEntry.ReturnKeyProperty, PbEntryReturnKey.Next);
			layoutNameDetails.Children.Add(entryMobileNumber);

			labelEmail = new Label
			{
				StyleId = "labelEmail",
				AutomationId = "labelEmail",
				Text = Translate("add_contact_email"),
				Style = FindStyle("formLabelStyle")
			};
			layoutNameDetails.Children.Add(labelEmail);

			entryEmailNotification = new PbEntry { StyleId = "entryEmailNotification", AutomationId = "entryEmailNotification" };
			entryEmailNotification.SetBinding(Entry.TextProperty, new Binding("Email", BindingMode.TwoWay));
			entryEmailNotification.Keyboard = Keyboard.Email;
			entryEmailNotification.Style = FindStyle("formEntryStyle");
			entryEmailNotification.SetValue(PbEntry.ReturnKeyProperty, PbEntryReturnKey.Default);
			layoutNameDetails.Children.Add(entryEmailNotification);

			var labelEmailError = new Label
			{
				AutomationId = "labelEmailError",
				Text = Translate("feedback_form_email_error")
			};
			labelEmailError.SetBinding(VisualElement.IsVisibleProperty, "IsInvalidEmail");
			labelEmailError.Style = FindStyle("fieldErrorTextStyle");
			layoutNameDetails.Children.Add(labelEmailError);

			var notificationLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.Start,
				Padding = new Thickness(0, 10, 0, 0)
			};
			notificationLayout.SetBinding(VisualElement.IsVisibleProperty, "IsEmailNotificationVisible");

			checkboxNotification = new PbCheckBox
			{
				StyleId = "checkboxNotification",
				AutomationId = "switchNotificatoin",
				VerticalOptions = LayoutOptions.Start
			};
			checkboxNotification.SetBinding(PbCheckBox.CheckedProperty, "IsNotification");
			checkboxNotification.SetBinding(VisualElement.IsEnabledProperty, "IsValidEmail");
			notificationLayout.Children.Add(checkboxNotification);

			var labelNotification = new Label
			{
				AutomationId = "labelNotification",
				Text = Translate("add_contact_email_notification"),
				Style = FindStyle("formLabelStyle"),
				VerticalOptions = LayoutOptions.Center,
				Margin = PlatformLabelMargin()
			};
			var notificationTap = new TapGestureRecognizer();
			notificationTap.Tapped += IsEmailNotificationLabel_Tapped;
			labelNotification.GestureRecognizers.Add(notificationTap);
			notificationLayout.Children.Add(labelNotification);

			layoutNameDetails.Children.Add(notificationLayout);

			var accessibilityLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.Start,
				Padding = new Thickness(0, 10, 0, 0)
			};
			accessibilityLayout.SetBinding(VisualElement.IsVisibleProperty, "IsLockerEnabled");

			var checkboxIsAccessibilityRequired = new PbCheckBox { AutomationId = "checkboxIsAccessibilityRequired" };
			checkboxIsAccessibilityRequired.SetBinding(PbCheckBox.CheckedProperty, "IsAccessibilityRequired");
			accessibilityLayout.Children.Add(checkboxIsAccessibilityRequired);

			var labelIsAccessibilityRequired = new Label
			{
				AutomationId = "labelIsAccessibilityRequired",
				Text = Translate("add_contact_accessibility_required"),
				Style = FindStyle("formLabelStyle"),
				VerticalOptions = LayoutOptions.Center,
				Margin = PlatformLabelMargin()
			};
			var accessibilityTap = new TapGestureRecognizer();
			accessibilityTap.Tapped += IsAccessibilityRequiredLabel_Tapped;
			labelIsAccessibilityRequired.GestureRecognizers.Add(accessibilityTap);
			accessibilityLayout.Children.Add(labelIsAccessibilityRequired);

			layoutNameDetails.Children.Add(accessibilityLayout);

			labelEmailNotificationText = new Label
			{
				StyleId = "labelEmailNotificationText",
				AutomationId = "labelEmailNotificationText",
				Text = Translate("add_contact_email_notification_text")
			};
			labelEmailNotificationText.SetBinding(VisualElement.IsVisibleProperty, "IsEmailNotificationTextVisible");
			labelEmailNotificationText.Style = FindStyle("formLabelStyle");
			layoutNameDetails.Children.Add(labelEmailNotificationText);

			labelEmailNotificationTextHelper = new Label
			{
				StyleId = "labelEmailNotificationTextHelper",
				AutomationId = "labelEmailNotificationTextHelper",
				Text = Translate("add_contact_email_notification_helper_text")
			};
			labelEmailNotificationTextHelper.SetBinding(VisualElement.IsVisibleProperty, "IsEmailNotificationTextHelperVisible");
			labelEmailNotificationTextHelper.Style = FindStyle("formLabelStyle");
			layoutNameDetails.Children.Add(labelEmailNotificationTextHelper);

			var locationLayout = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.StartAndExpand
			};
			locationLayout.SetBinding(VisualElement.IsVisibleProperty, "HasLocationEnabled");

			labelBuilding = new Label
			{
				StyleId = "labelBuilding",
				AutomationId = "labelBuilding",
				Text = Translate("add_contact_building"),
				Style = FindStyle("formLabelStyle")
			};
			locationLayout.Children.Add(labelBuilding);

			entryBuilding = new PbEntry { StyleId = "entryBuilding", AutomationId = "entryBuilding" };
			entryBuilding.SetBinding(Entry.TextProperty, "Building");
			entryBuilding.SetValue(PbEntry.ReturnKeyProperty, PbEntryReturnKey.Next);
			entryBuilding.Style = FindStyle("formEntryStyle");
			entryBuilding.Focused += BuildingFocused;
			entryBuilding.SetBinding(VisualElement.IsEnabledProperty, "IsBuildingAvailableForContact");
			locationLayout.Children.Add(entryBuilding);

			labelFloor = new Label
			{
				StyleId = "labelFloor",
				AutomationId = "labelFloor",
				Text = Translate("add_contact_floor"),
				Style = FindStyle("formLabelStyle")
			};
			locationLayout.Children.Add(labelFloor);

			entryFloor = new PbEntry { StyleId = "entryFloor", AutomationId = "entryFloor" };
			entryFloor.SetBinding(Entry.TextProperty, "Floor");
			entryFloor.Style = FindStyle("formEntryStyle");
			entryFloor.SetValue(PbEntry.ReturnKeyProperty, PbEntryReturnKey.Next);
			entryFloor.SetBinding(VisualElement.IsEnabledProperty, "IsFloorAvailableForBuilding");
			entryFloor.Focused += FloorFocused;
			locationLayout.Children.Add(entryFloor);

			labelOffice = new Label
			{
				StyleId = "labelOffice",
				AutomationId = "labelOffice",
				Text = Translate("add_contact_office"),
				Style = FindStyle("formLabelStyle")
			};
			locationLayout.Children.Add(labelOffice);

			entryOffice = new PbEntry { StyleId = "entryOffice", AutomationId = "entryOffice" };
			entryOffice.SetBinding(Entry.TextProperty, "Office");
			entryOffice.Style = FindStyle("formEntryStyle");
			entryOffice.SetValue(PbEntry.ReturnKeyProperty, PbEntryReturnKey.Next);
			entryOffice.SetBinding(VisualElement.IsEnabledProperty, "IsOfficeAvailableForFloor");
			entryOffice.Focused += OfficeFocused;
			locationLayout.Children.Add(entryOffice);

			layoutNameDetails.Children.Add(locationLayout);

			formLayout.Children.Add(layoutNameDetails);

			buttonContactSave = new PbButton { StyleId = "buttonContactSave", AutomationId = "buttonContactSave" };
			buttonContactSave.SetBinding(Button.CommandProperty, "SaveCommand");
			buttonContactSave.Text = Translate("add_contact_save_button");
			buttonContactSave.Style = FindStyle("formButtonStyle");
			formLayout.Children.Add(buttonContactSave);

			scrollView.Content = formLayout;
			Content = scrollView;
		}

		private static string Translate(string key)
		{
			return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
		}

		private Style FindStyle(string key)
		{
			object value;
			// Page resources take precedence; otherwise the application's dictionary is used.
			if (Resources != null && Resources.TryGetValue(key, out value))
				return (Style)value;
			return (Style)Application.Current.Resources[key];
		}

		private static Thickness PlatformLabelMargin()
		{
			return Device.RuntimePlatform == Device.iOS ? new Thickness(5, 0, 0, 0) : new Thickness(0);
		}
	}
}
