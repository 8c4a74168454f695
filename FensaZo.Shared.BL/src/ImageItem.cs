/*
 * Represents one image tied to an asset, stored as a database row through its base entity and
 * bound to the UI through change notices. An image can exist as bytes, as a remote URL, or as
 * both. Selection, loading and the displayed ImageSource are marked Ignore, so they live only in
 * memory.
 */
using MvvmHelpers;
using SQLite;
using System;
using Xamarin.Forms;

namespace FensaZo.Shared.BL
{
    public class ImageItem : BusinessEntityBase
    {
        private bool _isSelected;
        private bool _isLoading;
        private bool _isSelectable;

        /// <summary>
        /// Indexed column that links the image to its asset.
        /// </summary>
        [Indexed]
        public int AssetID { get; set; }
        public bool IsSyncPending { get; set; }
        public bool IsDeleted { get; set; }

        public string ImageURL { get; set; }
        public ImageItemType Type { get; set; }
        public byte[] ImageBytes { get; set; }
        public string Caption { get; set; }
        public string DestinationField { get; set; }

        /// <summary>
        /// An image counts as on the server once it has a URL, whether or not bytes are also held.
        /// </summary>
        public bool IsOnServer { get { return !string.IsNullOrEmpty(ImageURL); } }
        /// <summary>
        /// An item whose ID is 0 or less reads false; the value turns true once ID is positive.
        /// </summary>
        public bool IsInDb { get { return ID > 0; } }

        [Ignore]
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }

        [Ignore]
        public bool IsLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        [Ignore]
        public bool IsSelectable
        {
            get { return _isSelectable; }
            set { SetProperty(ref _isSelectable, value); }
        }

        public DateTime? ModifiedAt { get; set; }
        public int ModifiedBy { get; set; }

        private ImageSource _picture;
        [Ignore]
        public ImageSource Picture
        {
            get { return _picture; }
            set { SetProperty(ref _picture, value); }
        }

        public ImageItem() { }

        public ImageItem(string imageUrl)
        {
            ImageURL = imageUrl;
        }

        public ImageItem(int assetID, ImageItemType type, string imageUrl)
        {
            AssetID = assetID;
            Type = type;
            ImageURL = imageUrl;
        }

        public ImageItem(int assetID, ImageItemType type, byte[] imageBytes,
            ImageSource picture = null, string imageUrl = null, string caption = null, string destinationField = null,
            bool selected = false)
        {
            AssetID = assetID;
            Type = type;
            ImageBytes = imageBytes;
            Picture = picture;
            ImageURL = imageUrl;
            Caption = caption;
            DestinationField = destinationField;
            // Set through the property, so passing selected as true raises a change notice during
            // construction.
            IsSelected = selected;
        }
    }
}
