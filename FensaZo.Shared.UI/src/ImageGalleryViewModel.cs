/*
 * Backs an image gallery screen: it mirrors g.Images into ImageItemsCollection for binding, runs a
 * selection mode in which images can be checked, selected all at once and deleted after a
 * confirmation, and opens the camera page when the image limit allows. Selection state lives on
 * each ImageItem (IsSelected, IsSelectable), so selected counts are read from g.Images while loops
 * run over the bound collection. After each change the methods recompute the ActionToolbar flags,
 * raise change notices for ShowDelete and TitleText, and send the toolbar update message. The
 * constructor clears any earlier selection and starts loading pictures that have no ImageSource
 * yet.
 */
using Newtonsoft.Json;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
	public class ImageGalleryViewModel : ViewModelBase
	{
		public ObservableCollection<ImageItem> ImageItemsCollection { get; set; }

		readonly Asset asset;

		/// <summary>
		/// True while at least one image in g.Images is selected; reading it goes through
		/// ShowDeleteButton, which can also set the toolbar delete flag.
		/// </summary>
		public bool ShowDelete
		{
			get { return ShowDeleteButton(); }
		}


		bool _isSelectEnabled;
		/// <summary>
		/// Hides the base member with new; setting it first pushes the value to every bound item's
		/// IsSelectable so the checkboxes show or hide, then stores it and raises the change
		/// notice.
		/// </summary>
		public new bool IsSelectEnabled { 
			get
			{
				return _isSelectEnabled;
			}
			set {
				foreach (ImageItem temp in ImageItemsCollection) {
					temp.IsSelectable = value;
				}
				SetProperty(ref _isSelectEnabled, value); 
			}
		}
		/// <summary>
		/// Empty when there are no images, so neither action shows; otherwise the cancel text while
		/// selecting and the select text when not.
		/// </summary>
		public string SelectCommandText
		{
		    get { return ImageItemsCollection.Count == 0 ? "" : IsSelectEnabled?TextResources.action_bar_cancel: TextResources.action_bar_select; }
		}


		string _selectAllButtonText;
		public string SelectAllButtonText
		{
			get { return _selectAllButtonText; }
			set { SetProperty(ref _selectAllButtonText, value); }
		}

		/// <summary>
		/// The plain gallery title with nothing selected; otherwise the selected count is formatted
		/// into image_n_selected, so three checked images put 3 into that text.
		/// </summary>
		public string TitleText
		{
			get { return g.Images.FindAll (o => o.IsSelected).Count == 0 ? TextResources.image_gallery_title : string.Format(TextResources.image_n_selected, g.Images.FindAll (o => o.IsSelected).Count); }
		}

		ICommand _takePictureCommand;
		public ICommand TakePictureCommand => _takePictureCommand ?? (_takePictureCommand = new Command(async () => await TakePictureAsync()));

		/// <summary>
		/// Selection mode is left and g.IsPackageImages set before the capacity check, so both stay
		/// changed even when the limit dialog stops the capture. With Settings.MaxImages of 10 and
		/// a count of 10 the dialog shows, its text chosen by g.IsGroupDeliverSelected, and no
		/// camera page opens.
		/// </summary>
		async Task TakePictureAsync()
		{
            this.IsSelectEnabled = false;
		    g.IsPackageImages = true;
          
            // g.MaxImagesInGroup is read as the current image count; it goes down by one per
            // deleted image in DeleteSelected and in the preview's delete.
            int currentImageCount=g.MaxImagesInGroup;

            if (currentImageCount>= g.Settings.MaxImages)
            {
                var message = g.IsGroupDeliverSelected ? TextResources.image_capture_capacity_exceeded_group : TextResources.image_capture_capacity_exceeded;
                var title = TextResources.image_gallery_title;
                var accept = TextResources.image_ok_button;
                await ShowDialog(title, message, accept);
                return;
            }
		   
		    if (IsIos)
		    {
		        //in case of IOS we need to run it as modelPage otherwise it shows a black screen while navigating
		        await Navigation.PushModalAsync (new PrimaryNavigationPage (new CameraPage ()));
		    }
		    else
		    {
                await Navigation.PushAsync(new CameraPage());    
		    }
           
        }
          	
		ICommand _selectCommand;
		public ICommand SelectCommand => _selectCommand ?? (_selectCommand = new Command (ToggleSelectEnabled));

		/// <summary>
		/// Does nothing with an empty gallery. Turning selection off also clears every checkmark
		/// through DeselectAll; the select-all label resets to select_all in both directions.
		/// </summary>
		public void ToggleSelectEnabled()
		{
			if (ImageItemsCollection.Count == 0)
				return;

            IsSelectEnabled = !IsSelectEnabled;

		    ActionToolbar.ShowTakePictureMenu = true;

            SelectAllButtonText = TextResources.select_all;
            ActionToolbar.ShowTakePictureMenu = true;

            if (!IsSelectEnabled)
            {
                DeselectAll();
            }
            ActionToolbar.ShowImageDeleteMenu = ShowDeleteButton();
            OnPropertyChanged(nameof(ShowDelete));
            OnPropertyChanged(nameof(TitleText));            
            SendUpdateImageGalleryToolbarItemsMessage();
		}

		/// <summary>
		/// Compares the bound collection's size with the number of selected entries in g.Images;
		/// with 4 bound items and 4 selected images it returns true.
		/// </summary>
		bool isAllSelected() {

			var allSelected = false;
			if (ImageItemsCollection.Count() == g.Images.FindAll (o => o.IsSelected).Count ())
				allSelected = true;
			Logger.LogPropertyChanged(allSelected, allSelected);
			return allSelected;
		}

		ICommand _selectAllCommand;
		public ICommand SelectAllCommand => _selectAllCommand ?? (_selectAllCommand = new Command (SelectAll));

		/// <summary>
		/// Works as a toggle: when everything is already selected it clears the selection,
		/// otherwise it checks each bound item, and the button label flips between deselect_all and
		/// select_all to match.
		/// </summary>
		public void SelectAll()
		{
			if (isAllSelected())
			{
				DeselectAll();
				SelectAllButtonText = TextResources.select_all;
			}
			else
			{
				foreach (ImageItem image in ImageItemsCollection)
				{
					image.IsSelected = true;
				}
				SelectAllButtonText = TextResources.deselect_all;
			}
            OnPropertyChanged(nameof(ShowDelete));
            OnPropertyChanged(nameof(TitleText));            
            ActionToolbar.ShowImageDeleteMenu = ShowDeleteButton();
            SendUpdateImageGalleryToolbarItemsMessage();
            
        }

		ICommand _deselectAllCommand;
		public ICommand DeselectAllCommand => _deselectAllCommand ?? (_deselectAllCommand = new Command (DeselectAll));

		/// <summary>
		/// Unchecks every bound item and leaves selection mode; it raises no ShowDelete or
		/// TitleText notice itself, so callers raise those afterwards.
		/// </summary>
		public void DeselectAll()
		{
			foreach (ImageItem image in ImageItemsCollection)
			{
				image.IsSelected = false;
			}

            this.IsSelectEnabled = false;
		    ActionToolbar.ShowTakePictureMenu = true;
        }

		ICommand _deleteCommand;
		public ICommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new Command (async ()=>await DeleteSelected ()));

		/// <summary>
		/// The confirmation uses the plural text when more than one image in g.Images is selected;
		/// a cancelled dialog returns before anything is removed.
		/// </summary>
		public async Task DeleteSelected()
		{
			var message = TextResources.image_gallery_delete_photo;
			var title = string.Empty;
			var accept = TextResources.image_ok_button;
			var cancel = TextResources.decode_dialog_cancel;

			if (g.Images.FindAll (o => o.IsSelected).Count () > 1)
			{
				message = TextResources.image_gallery_delete_photos;
			}

			var deletePhotos = await ShowDialogAccept(title,message,accept,cancel);
			if (!deletePhotos)
				return;
			// Walks backwards so a removal does not shift the indexes still to be visited; each
			// removed item also has its asset image deleted and lowers g.MaxImagesInGroup by one,
			// so 2 selected out of 5 brings a count of 5 down to 3.
			for (int i = ImageItemsCollection.Count - 1; i >= 0; i--)
			{
				ImageItem strImageItem = ImageItemsCollection[i];
				if (strImageItem.IsSelected)
				{
					ImageItemsCollection.Remove(strImageItem);
					AssetManager.DeleteAssetImage(strImageItem);
					g.MaxImagesInGroup--;
				}
			}

			// g.Images is cleaned separately from the bound collection; both go by the IsSelected
			// flag, which no step here clears.
			g.Images.RemoveAll (o => o.IsSelected);

            ActionToolbar.ShowImageDeleteMenu = ShowDeleteButton();
            OnPropertyChanged(nameof(ShowDelete));
            OnPropertyChanged(nameof(TitleText));         
            if (ImageItemsCollection.Count==0)
            {
                IsSelectEnabled=false;
                ActionToolbar.ShowTakePictureMenu = true;
            }
            // The bound collection is rebuilt from g.Images; in group delivery, images already on
            // the server fall into the empty branch and stay out of the gallery.
            ImageItemsCollection.Clear ();
			foreach(var temp in g.Images)
            {
                if(g.IsGroupDeliverSelected && temp.IsOnServer)
                {
         
                }else
                   ImageItemsCollection.Add(temp);
            }
            SendUpdateImageGalleryToolbarItemsMessage();

        }

		/// <summary>
		/// True once g.Images holds any selected item, and in that case the toolbar delete flag is
		/// set to true as well; it never sets that flag to false, so callers also assign its result
		/// to it.
		/// </summary>
		public bool ShowDeleteButton()
		{
			var result = false;
			var imageItem = g.Images.Find (o => o.IsSelected);
			if (imageItem != null) {
				result = true;
				ActionToolbar.ShowImageDeleteMenu = true;
			}
			return result;
		}

		/// <summary>
		/// A null asset is replaced by a new Asset. Each image in g.Images is made unselected and
		/// unselectable before loading, so the gallery opens outside selection mode;
		/// ImageItemsCollection is created empty here.
		/// </summary>
		public ImageGalleryViewModel (Asset asset) : base()
		{
			if (asset == null)
				asset = new Asset ();
			this.asset = asset;

			ImageItemsCollection = new ObservableCollection<ImageItem>();
			foreach (ImageItem image in g.Images)
			{
				image.IsSelected = false;
				image.IsSelectable = false;

			}
			LoadImagesFromServerIfRequired (g.Images);

			IsSelectEnabled = false;
		    ActionToolbar.ShowTakePictureMenu = true;
            ActionToolbar.ShowImageSelectMenu = true;
		    ActionToolbar.ShowImageDeleteMenu = false;
		}
		/// <summary>
		/// Only items without a Picture are touched. Stored bytes become a stream-backed source at
		/// once; otherwise an ImageURL starts a download that, on success, keeps the bytes, saves
		/// the item through DataManager and builds the source. Each call of a stream factory
		/// returns a fresh MemoryStream over the bytes.
		/// </summary>
		void LoadImagesFromServerIfRequired(List<ImageItem> images)
		{
			foreach (ImageItem imageItem in images) {
				if (imageItem.Picture==null) {
					if(imageItem.ImageBytes!=null) {
						imageItem.Picture = ImageSource.FromStream (() => {
							return new MemoryStream(imageItem.ImageBytes);
						});
						imageItem.IsLoading = false;
					} else if (imageItem.ImageURL != null) {

						// The task is started and not awaited, so the constructor returns before
						// the download ends and IsLoading and Picture are set from a pool thread;
						// IsLoading is true only while it runs.
						Task.Run(async () => {
							imageItem.IsLoading = true;
							var imgBytes = await ServiceClient.GetImageBytesFromUrl (imageItem.ImageURL);
							if (imgBytes != null) {
								imageItem.ImageBytes = imgBytes;
								DataManager.SaveItem (imageItem);
								// The local copy is what the factory captures, so reassigning
								// imageItem.ImageBytes later does not change what this source
								// reads.
								byte[] localImgBytes = imgBytes;
								imageItem.Picture = ImageSource.FromStream (() => {
									return new MemoryStream (localImgBytes);
								});
							}
							imageItem.IsLoading = false;
						});
					}
				}
			}
		}

		/// <summary>
		/// Flips one item's selection, then derives the rest from it: selection mode stays on while
		/// any image is selected and ends when the last one is cleared, and the take-picture menu
		/// shows only outside selection mode.
		/// </summary>
		public void UpdateImages (ImageItem imageItem)
		{
			imageItem.IsSelected = !imageItem.IsSelected;
			IsSelectEnabled = g.Images.FindAll (o => o.IsSelected).Count == 0? false: true;
			SelectAllButtonText = isAllSelected () ? TextResources.deselect_all : TextResources.select_all;
		    ActionToolbar.ShowImageDeleteMenu = ShowDeleteButton();
            ActionToolbar.ShowTakePictureMenu = !IsSelectEnabled;
            SendUpdateImageGalleryToolbarItemsMessage();
            OnPropertyChanged (nameof (TitleText));
			OnPropertyChanged(nameof(ShowDelete));
			OnPropertyChanged(nameof(IsSelectEnabled));
			
		}

		/// <summary>
		/// Runs the same recomputation as UpdateImages without flipping any item, working from the
		/// selection as it already stands.
		/// </summary>
		public void UpdateCheckBox(){
			SelectAllButtonText = isAllSelected () ? TextResources.deselect_all : TextResources.select_all;
			IsSelectEnabled = g.Images.FindAll (o => o.IsSelected).Count == 0? false: true;
		    ActionToolbar.ShowTakePictureMenu = !IsSelectEnabled;
            ActionToolbar.ShowImageDeleteMenu = ShowDeleteButton();
            SendUpdateImageGalleryToolbarItemsMessage();
            OnPropertyChanged (nameof(ShowDelete));
			OnPropertyChanged (nameof(TitleText));
		}

	   
	}
}
