/*
 * Shows a modal page that binds to a new ViewModelBase and puts a close button in its toolbar,
 * which runs that view model's pop-modal command. The constructor must assign vm before calling
 * AddCloseToolbar, because the button reads its command from vm.
 */
using FensaZo.Shared.UI;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class ModalRootPage : PbContentPage
    {

        private ViewModelBase vm;

        public ModalRootPage() : base(true)
        {

            BindingContext = vm = new ViewModelBase();

            // Pages pushed on top of this one show an empty back-button title.
            NavigationPage.SetBackButtonTitle(this, string.Empty);

            ModalNavigation = Navigation;

            // Close toolbar button
            AddCloseToolbar();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }


        private void AddCloseToolbar()
        {
            ToolbarItem toolbar = new ToolbarItem();
            toolbar.AutomationId = "toolbarClose";
            toolbar.Icon = "ic_close_white.png";
            // Reads vm, so this relies on the constructor having assigned it already; called
            // earlier, this would throw a null reference.
            toolbar.Command = vm.PopModalCommand;
            toolbar.Order = ToolbarItemOrder.Primary;
            toolbar.Priority = 0;

            ToolbarItems.Add(toolbar);
        }

    }
}
