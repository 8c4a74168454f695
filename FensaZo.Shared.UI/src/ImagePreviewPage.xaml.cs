/*
 * Shows an image preview carousel page. Its binding context is a view model built with the page,
 * the chosen image and a first-page flag, and each carousel page change is forwarded to that
 * model.
 */
using System;
using FensaZo.Shared.BL;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace FensaZo.Shared.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImagePreviewPage : CarouselPage
    {
        private ImagePreviewModel vm;

        /// <summary>
        /// This constructor leaves vm null and subscribes no handler, so page changes reach no
        /// model.
        /// </summary>
        public ImagePreviewPage()
        {
            InitializeComponent();
        }

        public ImagePreviewPage(ImageItem image)
        {
            InitializeComponent();

            this.BindingContext = vm = new ImagePreviewModel(this);
            vm.SeletecItem = image;
            vm.IsFirstPage = true;
            // Subscribing after vm is assigned means the handler never sees a null vm.
            this.CurrentPageChanged += PageChangedProperty;
        }

        private void PageChangedProperty(object sender, EventArgs e)
        {
            vm.PageChanged();
        }
    }
}
