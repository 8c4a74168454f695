/*
 * Drives a help page for scanning that steps through a list of help images. NextImageCommand and
 * PreviousImageCommand move Position one step at a time, and the constructor fills ImageList,
 * loading the images from AssetManager when the shared list is empty.
 */
using System.Collections.Generic;
using System.Windows.Input;
using FensaZo.Shared.BL;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class ScanHelpViewModel : ViewModelBase
    {
        private List<ImageItem> _imageList;
        private int _position;
        private bool _isLastPage;
        private bool _isFirstPage;

        private Page _pageInstance;

        public List<ImageItem> ImageList
        {
            get { return _imageList; }
            set { SetProperty(ref _imageList, value); }
        }

        public int Position
        {
            get { return _position; }
            set { SetProperty(ref _position, value); }
        }

        public bool IsLastPage
        {
            get { 
                return !_isLastPage; }

            set
            {
                SetProperty(ref _isLastPage, value);
            }
        }

        public bool IsFirstPage
        {
            get
            {
                return !_isFirstPage;
            }

            set
            {
                SetProperty(ref _isFirstPage, value);
            }
        }

        public Page PageInstance
        {
            get { return _pageInstance; }
            set { SetProperty(ref _pageInstance, value); }
        }

        private ICommand _nextImageCommand;

        public ICommand NextImageCommand => _nextImageCommand ?? (_nextImageCommand = new Command(ExecuteNextImage));

        void ExecuteNextImage()
        {
            // Keeps Position inside the list. With three images, Position stops at 2, and the
            // previous command stops at 0.
            if (Position < ImageList.Count - 1)
            {
                Position++;
            }
        }

        private ICommand _previousImageCommand;

        public ICommand PreviousImageCommand => _previousImageCommand ?? (_previousImageCommand = new Command(ExecutePreviousImage));

        void ExecutePreviousImage()
        {
            if (Position > 0)
            {
                Position--;
            }
        }

        /// <summary>
        /// The base class receives null while the page is kept in PageInstance. The help images are
        /// loaded only when the shared list is empty, so later instances reuse the loaded list.
        /// </summary>
        public ScanHelpViewModel(Page page) : base(null)
        {
            _pageInstance = page;
            IsFirstPage = true;
            if (g.ScanHelpImages.Count == 0)
            {
                g.ScanHelpImages = AssetManager.GetImages(ImageItemType.ScanHelp);
            }
            ImageList = g.ScanHelpImages;
        }
    }
}
