/*
 * Declares the private view fields of the partial AddContactPage, one for each label, entry,
 * checkbox, layout and button, so that the page's other partial parts can create them and reach
 * them. Each field is null until the code that builds its view assigns it.
 */
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// The named views that InitializeComponent (AddContactPage.InitializeComponent.cs) builds
    /// in code; the page has no XAML, so they are declared here instead of by the XAML generator.
    /// </summary>
    public partial class AddContactPage
    {
        private ScrollView scrollView;
        private Label labelFormError;
        private Label labelType;
        private PbCheckBox checkboxRecipient;
        private Label labelRecipient;
        private PbCheckBox checkboxSender;
        private Label labelSender;
        /// <summary>
        /// layoutFullName holds the single full-name input, and layoutNameDetails holds the first,
        /// middle and last name inputs declared after it.
        /// </summary>
        private StackLayout layoutFullName;
        private Label labelFullName;
        private PbEntry entryFullName;
        private StackLayout layoutNameDetails;
        private Label labelFirstName;
        private PbEntry entryFirstName;
        private Label labelMiddleName;
        private PbEntry entryMiddleName;
        private Label labelLastName;
        private PbEntry entryLastName;
        private Label labelUniqueId;
        private PbEntry entryUniqueID;
        private Label labelMobileNumber;
        private PbEntry entryMobileNumber;
        private Label labelEmail;
        /// <summary>
        /// The e-mail entry is followed by its notification checkbox and two text labels.
        /// </summary>
        private PbEntry entryEmailNotification;
        private PbCheckBox checkboxNotification;
        private Label labelEmailNotificationText;
        private Label labelEmailNotificationTextHelper;
        private Label labelBuilding;
        private PbEntry entryBuilding;
        private Label labelFloor;
        private PbEntry entryFloor;
        private Label labelOffice;
        private PbEntry entryOffice;
        private PbButton buttonContactSave;
    }
}
