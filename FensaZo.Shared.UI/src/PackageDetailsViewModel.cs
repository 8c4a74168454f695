/*
 * Builds a carousel of detail pages, one for each checked asset in g.CurrentAssetGroup, and
 * handles previous and next navigation over it. LoadPages sorts the checked assets newest first.
 * For each one it sets the shared asset and CurrentIndex fields before GetContentView builds the
 * page, so the Create methods read whichever asset is current at that moment. GetContentView walks
 * g.CurrentLayout.MobileControls, turning image and signature fields of delivered assets into
 * image stacks and most other non-button fields into caption and value label pairs. The commands
 * and PageChanged read the carousel's visible child index and keep IsFirstPage and IsLastPage in
 * step, which in turn refreshes the arrow icon names.
 */
using System;
using System.Collections.Generic;
using CarouselView.FormsPlugin.Abstractions;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.IO;

namespace FensaZo.Shared.UI
{
    public class PackageDetailsViewModel : ViewModelBase
    {
        /// <summary>
        /// Checked assets in display order; entry i is the asset rendered on the i-th page that
        /// LoadPages adds.
        /// </summary>
        public List<Asset> Assets;
        /// <summary>
        /// The asset being rendered. LoadPages reassigns it on each pass and the Create methods
        /// read it, so it must be set before they are called.
        /// </summary>
        Asset asset { get; set; }
        /// <summary>
        /// Zero-based position used for the header count text while LoadPages runs, and updated by
        /// PageChanged afterwards.
        /// </summary>
        public int CurrentIndex { get; set; }
        public int TotalAssets { get; set; }

        string _previousIconImageName, _nextIconImageName;
        bool _isLastPage;
        CarouselPage _pageInstance;
        bool _isFirstPage;

        public PackageDetailsViewModel(CarouselPage page) : base(page)
        {
            _pageInstance = page;
        }

        public string PreviousIconImageName
        {
            // Derived from IsFirstPage rather than from the backing field; IsFirstPage's setter
            // raises the change notification for this property.
            get { return IsFirstPage ? "icon_previous_disabled.png" : "icon_previous_white.png"; }
            set { SetProperty(ref _previousIconImageName, value); }
        }

        public string PageTitle
        {
            get {
                // When no layout is loaded, this falls back to the asset details title.
                if (g.CurrentLayout != null && g.CurrentLayout.CollectionType == CollectionType.Asset)
                {
                    return TextResources.packagedetails_details;
                } else
                {
                    return TextResources.asset_details_title;
                }
            }
        }

        public string NextIconImageName
        {
            get { return IsLastPage ? "icon_next_disabled.png" : "icon_next_white.png"; }
            set { SetProperty(ref _nextIconImageName, value); }
        }

        public bool IsLastPage
        {
            get { return _isLastPage; }
            set
            {
                SetProperty(ref _isLastPage, value);
                // Raised explicitly because NextIconImageName is computed from this flag and would
                // not otherwise notify when the flag changes.
                OnPropertyChanged("NextIconImageName");
            }
        }

        public CarouselPage PageInstance
        {
            get { return _pageInstance; }
            set { SetProperty(ref _pageInstance, value); }
        }

        public bool IsFirstPage
        {
            get { return _isFirstPage; }
            set
            {
                SetProperty(ref _isFirstPage, value);
                OnPropertyChanged("PreviousIconImageName");
            }
        }

        ICommand _nextPageCommand;
        /// <summary>
        /// The command is created on first access and then cached, so every binding gets the same
        /// instance.
        /// </summary>
        public ICommand NextPageCommand => _nextPageCommand ?? (_nextPageCommand = new Command(async () => await ExecuteNextPageAsync()));
        async Task ExecuteNextPageAsync()
        {
            // The index is read from the carousel's visible page each time. This local shadows the
            // CurrentIndex property, which this method leaves unchanged.
            var CurrentIndex = PageInstance.Children.IndexOf(PageInstance.CurrentPage);

            // Example: with 3 assets and index 2, 2 + 1 >= 3, so the page stays where it is and
            // only the last-page flag is set.
            if (CurrentIndex + 1 >= TotalAssets)
            {
                IsLastPage = true;
                return;
            }
            CurrentIndex++;
            IsLastPage = false;

            PageInstance.CurrentPage = PageInstance.Children[CurrentIndex];
        }

        ICommand _previousPageCommand;
        public ICommand PreviousPageCommand => _previousPageCommand ?? (_previousPageCommand = new Command(async () => await ExecutePreviousPageAsync()));
        async Task ExecutePreviousPageAsync()
        {
            var CurrentIndex = PageInstance.Children.IndexOf(PageInstance.CurrentPage);

            // IndexOf returns -1 if the current page is not a child, and that case is handled the
            // same way as the first page.
            if (CurrentIndex <= 0)
            {
                IsFirstPage = true;
                return;
            }

            CurrentIndex--;
            IsFirstPage = false;
            PageInstance.CurrentPage = PageInstance.Children[CurrentIndex];
        }

        /// <summary>
        /// Recomputes CurrentIndex and both edge flags from the visible page. Both flags are
        /// cleared first so that at most one ends up true. With 3 assets, index 0 sets IsFirstPage,
        /// index 2 sets IsLastPage and index 1 leaves both false. With a single asset, index 0
        /// takes only the first branch, so IsLastPage stays false.
        /// </summary>
        public void PageChanged()
        {
            var CurrentIndex = PageInstance.Children.IndexOf(PageInstance.CurrentPage);

            this.CurrentIndex = CurrentIndex;
            this.IsFirstPage = false;
            this.IsLastPage = false;

            if (CurrentIndex == 0)
            {
                IsFirstPage = true;
            }
            else if (CurrentIndex + 1 == TotalAssets)
            {
                IsLastPage = true;
            }
        }

        public void LoadPages(IList<ContentPage> pages)
        {
            ContentPage newContentPage = null;

            // Only checked assets are shown, ordered newest Timestamp first.
            Assets = g.CurrentAssetGroup.FindAll(o => o.IsChecked == true);
            Assets = Assets.OrderByDescending(o => o.Timestamp).ToList();
            // This must be set before the loop because CreateHeaderTextView uses it for the count
            // text and for label visibility.
            TotalAssets = Assets.Count;

            for (int i = 0; i < Assets.Count; i++)
            {
                asset = Assets[i];
                // Set on each pass so every header shows its own position; after the loop it holds
                // the last index until PageChanged runs.
                this.CurrentIndex = i;

                var contentView = GetContentView();

                // Each page's content is wrapped in a padded ScrollView so a long field list can
                // scroll.
                var Scroll = new ScrollView();
                Scroll.Content = contentView;
                Scroll.Padding = new Thickness(16);

                newContentPage = new ContentPage();
                newContentPage.Content = Scroll;
                pages.Add(newContentPage);
            }
        }

        /// <summary>
        /// Builds one page's vertical stack: the header first, then one child per layout control in
        /// layout order. Controls that yield no child are left out.
        /// </summary>
        private Layout<View> GetContentView()
        {
            var mainStack = new StackLayout();
            Layout<View> child = null;

            child = CreateHeaderTextView();
            mainStack.Children.Add(child);

            var fields = g.CurrentLayout.MobileControls;
            foreach (var field in fields)
            {

                child = null;

                // Buttons are not rendered on the details page.
                if (field is MobileButton)
                {
                    //do nothing
                }
                else 
                {
                    // Each field is rendered inside its own try, so an exception from one field is
                    // logged and that field is skipped while the rest of the page is still built.
                    try
                    {       
                            // Delivery images and signatures are only looked up for delivered
                            // assets. For assets that are not delivered, these fields fall through
                            // to the text view.
                            if (field is MobileImage && asset.IsDelivered)
                            {
                                // Passing false selects the delivery image rather than the
                                // signature.
                                child = CreateImageView(field, false);
                            }
                            else if (field is MobileSignature && asset.IsDelivered)
                            {
                                child = CreateImageView(field);
                            }
                            else
                            {
                            bool attemptedText = false;
                            // In the scanned-packages layout the status_timestamp_text field is
                            // skipped, so no child is added for it.
                            if (g.CurrentLayout.CollectionType == CollectionType.PackagesScanned && field.FieldName == "status_timestamp_text")
                                attemptedText = true;
                              

                            if (!attemptedText)
                            {
                                child = CreateDisplayTextView(field);
                            }

                        }

                        if (child != null)
                        {
                            mainStack.Children.Add(child);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("PackageDetailsViewModel.GetContentView", LogSeverity.Fatal, ex);
                    }
                }
            }


            return mainStack;
        }   

        //Header Text View
        public Layout<View> CreateHeaderTextView()
        {
            var headerView = new StackLayout();
            string subtitleText = g.CurrentLayout.CollectionType == CollectionType.PackagesScanned ? TextResources.assetdetails_sub_title : TextResources.packagedetails_sub_title;
            string pageSelectCount = TextResources.packagedetails_select_count;
            // Example: with CurrentIndex 0 and 3 assets, the format string receives 1 and 3.
            string pageCount = string.Format(pageSelectCount, CurrentIndex + 1, TotalAssets);


            // Both header labels are hidden when there is one asset or none.
            var ttlLbl = new Label()
            {
                AutomationId = "pageCountLbl",
                Style = (Style)Xamarin.Forms.Application.Current.Resources["pageTitleLabelStyle"],
                Text = subtitleText,
                IsVisible = TotalAssets > 1
            };

            var countLbl = new Label()
            {
                AutomationId = "pageCount",
                Style = (Style)Xamarin.Forms.Application.Current.Resources["listItemPrimaryStyle"],
                Text = pageCount,
                IsVisible = TotalAssets > 1
            };

            headerView.Orientation = StackOrientation.Horizontal;
            headerView.Children.Add(ttlLbl);
            headerView.Children.Add(countLbl);
            return headerView;
        }

        //Create the Signature Bitmap
        public Layout<View> CreateImageView(LayoutControl layoutField, bool isSignature = true)
        {
            // Returns a stack holding a hidden caption. The caption is shown and the image added
            // only when image bytes are found; otherwise the page gets a stack with no visible
            // content.
            var displayStack = new StackLayout();
            displayStack.Orientation = StackOrientation.Vertical;
            displayStack.AutomationId = "details_" + layoutField.FieldName;

            var label = new Label()
            {
                AutomationId = "details_label_" + layoutField.FieldName,
                Text = layoutField.Caption,
                IsVisible = false,
                Margin = new Thickness(0,16,0,0)
            };

            displayStack.Children.Add(label);

            ImageItem signature = null;

            // The default, isSignature true, loads the signature; false loads the delivery image.
            // Both are looked up by the current asset's AssetID.
            if (isSignature)
                signature = AssetManager.GetAssetSignature(asset.AssetID);
            else
            {
                signature = AssetManager.GetAssetDeliveryImage(this.asset.AssetID);
            }

           
            if (signature != null && signature.ImageBytes != null)
            {
                var image = new Image();
                
                // FromStream takes a factory, so a new MemoryStream over the same bytes is created
                // each time the source is opened.
                ImageSource imageSource = ImageSource.FromStream(() => new MemoryStream(signature.ImageBytes));
                image.Source = imageSource;
                image.IsVisible = true;
                image.HeightRequest = 100;

                displayStack.Children.Add(image);

                label.Style = (Style)Xamarin.Forms.Application.Current.Resources["formDisplayTextStyle"];
                label.IsVisible = true;
                displayStack.Padding = new Thickness(0,16,0,0);
            }

            return displayStack;
        }
	  
        public Layout<View> CreateDisplayTextView(LayoutControl layoutField)
        {
            // Returns a caption label above a value label. How the value text is found depends on
            // the control type, and an empty result either shows "--" or hides custom fields.
            var displayStack = new StackLayout() { Spacing = 0 };
            displayStack.Orientation = StackOrientation.Vertical;

            //Set a Label
            var label = new Label();
            label.Text = layoutField.Caption;
            label.Style = (Style)Xamarin.Forms.Application.Current.Resources["formLabelStyle"];
            label.AutomationId = "details_label_" + layoutField.FieldName;
            displayStack.Children.Add(label);


            //Unparse the fields            
            var value = new Label();

            value.AutomationId = "details_" + layoutField.FieldName;

            value.Style = (Style)Xamarin.Forms.Application.Current.Resources["formDisplayTextStyle"];
            String valueText = null;

            if (layoutField is MobilePopupList)
            {
                MobilePopupList popupList = (MobilePopupList)layoutField;

                // lookupID starts at 0 and is read from the asset only when the popup has no data
                // source. The unboxing cast throws if the stored value is neither an int nor null.
                int? lookupID = 0;
                if (popupList.DataSourceID == null)
                {
                    lookupID = (int?)asset.GetProperty(layoutField.FieldName);
                }

                DropdownData data = null;

                if (popupList.DataSourceID != null)
                {
                    // With a data source, the property is read as a string and matched in that
                    // source's lookup data. The field-name branches below run only when there is
                    // no data source.
                    var lkData = LayoutManager.GetLookupData(null, (int)popupList.DataSourceID);

                    string value2 = (string)asset.GetProperty(layoutField.FieldName);
                    data = lkData.Find(value2);
                }
                else if (layoutField.FieldName.Equals("carrier_id"))
                {
                    // The carrier is found by matching lookupID against the Value of each entry in
                    // g.Carriers.
                    data = g.Carriers.Find(o => o.Value == lookupID);
                }
                else if (layoutField.FieldName.Equals("recipient_id") || layoutField.FieldName.Equals("sender_id") || layoutField.FieldName.Equals("assigned_id"))
                {
                    // Contact fields resolve lookupID through ContactManager.
                    data = ContactManager.LookupContactAsDropdownData(lookupID);
                }
                else if (layoutField.FieldName.Equals("LocationID"))
                {
                    // LocationID uses the asset's LocationID property directly rather than
                    // lookupID.
                    data = LayoutManager.GetDropdownDataFromDataSource(asset.LocationID,layoutField.FieldName);
                }
                

                if (data != null)
                {
                    valueText = data.DisplayText1;
                }

                // assigned_id is hidden unless the popup name matches the asset status:
                // deliveredTo with StatusID 102, or givenTo with StatusID 101. Because && binds
                // tighter than ||, these are two separate pairs.
                if (layoutField.FieldName == "assigned_id")
                {
                    label.IsVisible = value.IsVisible = false;

                    if (this.asset.StatusID == 102 && ((MobilePopupList)layoutField).PopupName== "deliveredTo"
                            || this.asset.StatusID == 101 && ((MobilePopupList)layoutField).PopupName == "givenTo")
                    {
                        label.IsVisible = value.IsVisible = true;
                    }
                }
               
            }
            else if (layoutField is MobileDropDown)
            {
                DropdownData data = null;

                // Only status_id and event_id are resolved; any other drop-down leaves valueText
                // null.
                if (layoutField.FieldName == "status_id")
                {
                    data = g.Statuses.Find(o => o.Value == asset.StatusID);
                }
                else if (layoutField.FieldName == "event_id")
                {
                    data = g.Events.Find(o => o.Value == asset.EventID);
                }

                // A status shows its text with the asset's TimestampText on a second line; an
                // event shows only its text.
                if (data != null && layoutField.FieldName != "event_id")
                {
                    valueText = String.Format("{0}{1}{2}", data.DisplayText1, "\n", asset.TimestampText);
                }
                else if (data != null)
                {
                    valueText = String.Format("{0}", data.DisplayText1);
                }
            }
            else if (layoutField is MobileCheckBox)
            {
                // A check box always shows the damaged flag, whatever field it is bound to.
                valueText = TextResources.packagedetails_not_damaged;

                if (asset.IsDamaged)
                {
                    valueText = TextResources.packagedetails_is_damaged;
                }
            }
            else
            {
                // Other controls read the property by field name and cast it to string, which
                // throws for a non-string value. When called from GetContentView, that field is
                // then logged and skipped.
                string tmpValue = (string)asset.GetProperty(layoutField.FieldName);

                if (tmpValue != null)
                {
                    valueText = tmpValue;
                }
            }

            // Null or empty text hides both labels for custom fields, while standard fields keep
            // their caption and show "--".
            if (string.IsNullOrEmpty(valueText))
            {
                if(layoutField.IsCustomField )
                {
                    label.IsVisible = value.IsVisible = false;
                }
                else
                {
                    value.Text = "--";
                }
                
            }
            else
            {
                value.Text = valueText;
            }

            displayStack.Children.Add(value);

            return displayStack;
        }
    }
}
