/*
 * Drives a carousel preview of images: ImageList is g.Images in package mode, or a one-item list
 * holding g.ProofOfDeliveryImage otherwise. The next and previous commands move the carousel by
 * the current page's index among its children and act only in package mode, while PageChanged
 * recomputes the first and last flags whose setters also refresh the arrow icon names. Delete asks
 * for confirmation, removes the image from its source, sets g.PageResult to PictureDelete and pops
 * the page. The CarouselPage given to the constructor is used by every navigation and delete step.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using FensaZo.Shared.BL;
using System.Threading.Tasks;
using FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.UI
{
    public class ImagePreviewModel : ViewModelBase
    {
        CarouselPage _pageInstance;
        ImageItem _seletecItem;
        System.Windows.Input.ICommand _deleteCommand;

        public int CurrentIndex { get; set; }

        /// <summary>
        /// Built fresh on each read outside package mode, so the count there is 1 even when
        /// g.ProofOfDeliveryImage is null.
        /// </summary>
        public List<ImageItem> ImageList
        {
            get
            {
                return g.IsPackageImages ? g.Images : ProofOfDeliveryImage();
            }
        }

        public CarouselPage PageInstance
        {
            get
            {
                return _pageInstance;
            }
            set
            {
                SetProperty(ref _pageInstance, value);
            }
        }

        public ImageItem SeletecItem
        {
            get
            {
                return _seletecItem;
            }

            set
            {
                SetProperty(ref _seletecItem, value);
            }
        }


        List<ImageItem> ProofOfDeliveryImage()
        {
            var imageList = new List<ImageItem>();
            imageList.Add(g.ProofOfDeliveryImage);
            return imageList;
        }

        public System.Windows.Input.ICommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new Command(async () =>
                                                                   await ExecuteDeleteAsync()));
        string _previousIconImageName;
        string _nextIconImageName;


        /// <summary>
        /// Disabled arrow on the first page, white arrow otherwise; IsFirstPage's setter raises
        /// this property's change notice.
        /// </summary>
        public string PreviousIconImageName
        {
            get
            {
                return IsFirstPage ? "icon_previous_disabled.png" : "icon_previous_white.png";
            }

            set { SetProperty(ref _previousIconImageName, value); }
        }

        /// <summary>
        /// Disabled arrow on the last page, white arrow otherwise; IsLastPage's setter raises this
        /// property's change notice.
        /// </summary>
        public string NextIconImageName
        {
            get
            {
                return IsLastPage ? "icon_next_disabled.png" : "icon_next_white.png";
            }
            set { SetProperty(ref _nextIconImageName, value); }
        }

        bool _isFirstPage;

        public bool IsFirstPage
        {
            get
            {
                return _isFirstPage;
            }
            set
            {
                SetProperty(ref _isFirstPage, value);
                OnPropertyChanged("PreviousIconImageName");
            }
        }

        bool _isLastPage;

        public bool IsLastPage
        {
            get
            {
                return _isLastPage;
            }
            set
            {
                SetProperty(ref _isLastPage, value);
                OnPropertyChanged("NextIconImageName");
            }
        }

        System.Windows.Input.ICommand _nextPageCommand;

        public System.Windows.Input.ICommand NextPageCommand => _nextPageCommand ?? (_nextPageCommand = new Command(async () =>
                                                                   await ExecuteNextPageAsync()));

        /// <summary>
        /// Reads the position from the carousel's children rather than the CurrentIndex property:
        /// at child 2 of 5 it moves to child 3, while at child 4 of 5 nothing moves and IsLastPage
        /// becomes true.
        /// </summary>
        async Task ExecuteNextPageAsync()
        {
            if (!g.IsPackageImages)
            {
                return;
            }
            int CurrentIndex = PageInstance.Children.IndexOf(PageInstance.CurrentPage);
            if (CurrentIndex + 1 < ImageList.Count)
            {
                CurrentIndex++;
                IsLastPage = false;
                PageInstance.CurrentPage = PageInstance.Children[CurrentIndex];
            }
            else
            {
                IsLastPage = true;
            }
        }

        System.Windows.Input.ICommand _previousPageCommand;

        public System.Windows.Input.ICommand PreviousPageCommand => _previousPageCommand ?? (_previousPageCommand = new Command(async () =>
                                                                   await ExecutePreviousPageAsync()));

        /// <summary>
        /// Mirrors the next command: from child 2 it moves to child 1, and at child 0 it only sets
        /// IsFirstPage.
        /// </summary>
        async Task ExecutePreviousPageAsync()
        {
            if (!g.IsPackageImages)
            {
                return;
            }
            int CurrentIndex = PageInstance.Children.IndexOf(PageInstance.CurrentPage);
            if (CurrentIndex > 0)
            {
                CurrentIndex--;
                IsFirstPage = false;
                PageInstance.CurrentPage = PageInstance.Children[CurrentIndex];

            }
            else
            {
                IsFirstPage = true;
            }
        }

        /// <summary>
        /// Stores the carousel's current child index in CurrentIndex, clears both flags, then sets
        /// the first flag at index 0 or else the last flag when the index equals ImageList.Count -
        /// 1; with 5 images, index 4 sets IsLastPage.
        /// </summary>
        public void PageChanged()
        {
            var currentIndex = PageInstance.Children.IndexOf(PageInstance.CurrentPage);
            CurrentIndex = currentIndex;
            IsFirstPage = false;
            IsLastPage = false;
            if (CurrentIndex == 0)
            {
                IsFirstPage = true;
            }
            else if (CurrentIndex + 1 == ImageList.Count)
            {
                IsLastPage = true;
            }
        }

        /// <summary>
        /// Outside package mode only g.ProofOfDeliveryImage is cleared. In package mode the
        /// carousel's SelectedItem is cast to the image, its asset image deleted, it is removed
        /// from g.Images and g.MaxImagesInGroup drops by one, as the gallery's own delete does per
        /// image.
        /// </summary>
        async Task ExecuteDeleteAsync()
        {
            var message = TextResources.image_gallery_delete_photo;
            var title = TextResources.image_gallery_title;
            var accept = TextResources.image_ok_button;
            var cancel = TextResources.decode_dialog_cancel;

            var deletePhoto = await ShowDialogAccept(title, message, accept, cancel);

            if (deletePhoto)
            {
                if (!g.IsPackageImages)
                {
                    g.ProofOfDeliveryImage = null;
                }
                else
                {
                    ImageItem imageItem = (ImageItem)_pageInstance.SelectedItem;
                    AssetManager.DeleteAssetImage(imageItem);
                    g.Images.Remove(imageItem);
                    g.MaxImagesInGroup--;
                }
                // Set in both modes, only after a confirmed delete and before the page is popped.
                g.PageResult = PageResults.PictureDelete;
                await PageInstance.Navigation.PopAsync();
            }
        }
        /// <summary>
        /// Only stores the page; CurrentIndex and the first and last flags keep their defaults
        /// until PageChanged or a navigation command runs.
        /// </summary>
        public ImagePreviewModel(CarouselPage page) : base()
        {
            this._pageInstance = page;
        }
    }
}
