/*
 * Shows an asset's images as a gallery page and rebuilds its toolbar whenever an application-wide
 * message arrives. The asset constructor binds a new view model and subscribes to that message,
 * and each delivery refills the toolbar from the view model's ActionToolbar flags. On appearing,
 * the page may start taking a picture, reloads the shown images from g.Images and requests a
 * toolbar refresh. Tap and long-press handlers switch between selecting images and opening a
 * preview.
 */
using FensaZo.Shared.Localization;
using FensaZo.Shared.BL;
using System;
using Xamarin.Forms;



using Xamarin.Forms.Xaml;

namespace FensaZo.Shared.UI
{
	public partial class ImageGalleryPage : PbContentPage
	{
        ImageGalleryViewModel vm;

        public ImageGalleryPage() : base(true)
        {
            InitializeComponent();
        }

        public ImageGalleryPage(Asset asset) : base(true)
        {
            // The view model is bound before InitializeComponent so the XAML bindings resolve
            // against it as soon as they are created.
            BindingContext = vm = new ImageGalleryViewModel(asset);
            InitializeComponent();
            // Only messages sent with this exact name string and an Application sender reach this
            // page.
            MessagingCenter.Subscribe<Xamarin.Forms.Application>(this, MessageNames.OnUpdateImageGalleryToolbarItemsMessage.ToString(), (sender) =>
            {
                UpdateImageGalleryToolbarItems();
            });
        }

        ~ImageGalleryPage()
        {
            MessagingCenter.Unsubscribe<Xamarin.Forms.Application>(this, MessageNames.OnUpdateImageGalleryToolbarItemsMessage.ToString());
        }

        private void UpdateImageGalleryToolbarItems()
        {
            // Each refresh rebuilds the whole set, so repeated messages never stack duplicate
            // items.
            ToolbarItems.Clear();

            if (vm.ActionToolbar.ShowTakePictureMenu)
            {
                var toolbarItem = new ToolbarItem()
                {
                    AutomationId = "toolbarTakePicture",
                    Icon = "icon_takepicture.png",
                    Command = vm.TakePictureCommand,
                    Order = ToolbarItemOrder.Primary,
                };

                ToolbarItems.Add(toolbarItem);
            }

            if (vm.ActionToolbar.ShowImageDeleteMenu)              
            {
                var toolbarItem = new ToolbarItem()
                {
                    AutomationId = "toolbarImageDelete",
                    Icon = "icon_trash_white.png",
                    Command = vm.DeleteCommand,
                    Order = ToolbarItemOrder.Primary,
                };

                ToolbarItems.Add(toolbarItem);
            }

            // The select item is added only on iOS, and its text is read from SelectCommandText at
            // rebuild time.
            if (vm.ActionToolbar.ShowImageSelectMenu && IsIos)
            {
                var toolbarItem = new ToolbarItem()
                {
                    AutomationId = "toolbarImageSelect",
                    Text = vm.SelectCommandText,
                    Command = vm.SelectCommand,
                    Order = ToolbarItemOrder.Primary,
                };

                ToolbarItems.Add(toolbarItem);
            }
        }

        void Handle_Clicked(object sender, System.EventArgs e)
        {
            Navigation.PopAsync();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // OnDisappearing resets PageResult to Cancel, so a later appearance starts the camera
            // only if something sets TakePicturerOnOpen again in between.
            if (g.Images.Count == 0 && g.PageResult == PageResults.TakePicturerOnOpen)
            {
                vm.TakePictureCommand.Execute(null);
            }

            // ImageItemsCollection is used to update the gui.
            vm.ImageItemsCollection.Clear();
            foreach (var item in g.Images)
            {
                // With group delivery selected, images already on the server are hidden; for
                // example, three images with one on the server show two.
                if (g.IsGroupDeliverSelected && item.IsOnServer)
                    continue;

                vm.ImageItemsCollection.Add(item);
            }

            vm.SendUpdateImageGalleryToolbarItemsMessage();

            g.PageResult = PageResults.TakePicturerOnOpen;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();         
            g.PageResult = PageResults.Cancel;
        }

        void Handle_ImageLongPressEvent(object sender, System.EventArgs e)
        {
            var image = (Image)sender;
            var imageItem = image.BindingContext as ImageItem;

            // Gestures on images that are still loading are ignored.
            if (imageItem.IsLoading)
                return;

            vm.ActionToolbar.ShowImageDeleteMenu = false;
           
            // The selection mode is set before the toolbar refresh and the image update so both
            // see the new state.
            vm.IsSelectEnabled = vm.ShowDeleteButton();
            vm.SendUpdateImageGalleryToolbarItemsMessage();
            vm.UpdateImages(imageItem);
        }

        void Handle_Tapped(object sender, System.EventArgs e)
        {
            var image = (Image)sender;
            var imageItem = image.BindingContext as ImageItem;

            if (imageItem.IsLoading)
                return;

            vm.ActionToolbar.ShowImageDeleteMenu = false;

            // In selection mode a tap changes the selection; otherwise it opens a preview of that
            // image.
            if (vm.IsSelectEnabled)
            {
                vm.UpdateImages(imageItem);
            }
            else
            {
                Navigation.PushAsync(new ImagePreviewPage(imageItem));
            }

            // The refresh runs in both branches so the cleared delete flag is shown.
            vm.SendUpdateImageGalleryToolbarItemsMessage();
        }

        void Handle_CheckedChanged(object sender, bool e)
        {
            vm.UpdateCheckBox();
        }
    }
}
