using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SignaturePad.Forms;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    ///     ViewModel for the Signature page.
    /// </summary>
    public class SignatureViewModel : ViewModelBase
    {
        #region Fields

        #region 'Public' Fields

        #endregion 'Public' Fields

        #region Private fields

        private bool _isSignatureDirty;
        private bool _isSaving;
        private bool _isLandscape;
        private ICommand _saveCommand;
        /// <summary>
        /// The stroke command keeps the dirty flag in step with whether the pad holds ink.
        /// </summary>
        private ICommand _strokeCompletedCommand;
        private ICommand _skipCommand;
        private ICommand _clearCommand;
        private ICommand _cancelCommand;

        private SignaturePadView Pad { get; set; }

        #endregion Private fields

        #endregion Fields

        #region .ctor

        /// <summary>
        ///     Initializes a new instance of the <see cref="SignatureViewModel" /> class.
        /// </summary>
        /// <param name="page">The page.</param>
        /// <param name="signaturePad">The signature pad.</param>
        /// <param name="type">The type.</param>
        /// <param name="status">The status.</param>
        /// <param name="packageCount">The package count.</param>
        public SignatureViewModel(Page page, SignaturePadView signaturePad, CollectionType type, string status,
            int packageCount) : base(page)
        {
            Pad = signaturePad;
            Type = type;
            PackageCount = packageCount;
            Status = status;
            IsSaving = false;
            // Starts dirty to lock orientation while the page appears, then clears after 100 ms on
            // the UI thread.
            IsSignatureDirty = true;
            Task.Delay(100).ContinueWith(t => Device.BeginInvokeOnMainThread(() => IsSignatureDirty = false));
            ((PbContentPage)this.CurrentPage).Orientation = PageOrientation.Unspecified;
        }

		#endregion .ctor

		#region Properties

		/// <summary>
		///     Gets a value indicating whether this instance is signature dirty.
		/// </summary>
		/// <value>
		///     <c>true</c> if this instance is signature dirty; otherwise, <c>false</c>.
		/// </value>
		public bool IsSignatureDirty
        {
            get { return _isSignatureDirty; }
            set
            {
                var changed = SetProperty(ref _isSignatureDirty, value);
                // Busy is the inverse of dirty: an empty pad reports busy and a pad with ink does
                // not.
                base.IsBusy = !value;
                // Only a real change touches the lock, so repeated strokes do not reset the page
                // orientation.
                if (changed) LockOrientation( value);
            }
        }

        void LockOrientation(bool isDirty)
        {
            var page = this.CurrentPage as PbContentPage;
            // Throws if the current page is not a PbContentPage, because the as-cast would yield
            // null.
            page.IsLocked = isDirty;
            if (!page.IsLocked)
            {
                // Unlocking frees rotation again; a dirty pad keeps whatever orientation it has
                // now, so the strokes are not rescaled by a rotation.
                page.Orientation = PageOrientation.Unspecified;
            }
        }

        /// <summary>
        ///     Gets a value indicating whether this instance is saving.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is saving; otherwise, <c>false</c>.
        /// </value>
        public bool IsSaving
        {
            get { return _isSaving; }
            set { SetProperty(ref _isSaving, value); }
        }

        /// <summary>
        ///     Gets or sets the type.
        /// </summary>
        /// <value>
        ///     The type.
        /// </value>
        public CollectionType Type { get; set; }

        /// <summary>
        ///     Gets or sets the number of packages.
        /// </summary>
        /// <value>
        ///     The number of packages.
        /// </value>
        public int PackageCount { get; set; }

        /// <summary>
        ///     Gets a value indicating whether [package count visible].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [package count visible]; otherwise, <c>false</c>.
        /// </value>
        public bool PackageCountVisible => PackageCount > 0;

        /// <summary>
        ///     Gets a value indicating whether [current signer visible].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [current signer visible]; otherwise, <c>false</c>.
        /// </value>
        public bool IsCurrentSignerVisible => Util.HasValue(CurrentSigner);

        /// <summary>
        ///     Gets a value indicating whether [status text visible].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [status text visible]; otherwise, <c>false</c>.
        /// </value>
        public bool IsStatusTextVisible => Util.HasValue(Status);

		/// <summary>
		///     Gets a value indicating whether [status text visible].
		/// </summary>
		/// <value>
		///     <c>true</c> if [status text visible]; otherwise, <c>false</c>.
		/// </value>
		public bool IsStatusTextVisiblePortrait => IsStatusTextVisible && !IsLandscape;

		/// <summary>
		///     Gets a value indicating whether [status text visible].
		/// </summary>
		/// <value>
		///     <c>true</c> if [status text visible]; otherwise, <c>false</c>.
		/// </value>
		public bool IsStatusTextVisibleLandscape => IsStatusTextVisible && IsLandscape;

		/// <summary>
		///     Gets a value indicating whether the Skip button shows (SignaturePage binds it): with
		///     multiple proof delivery, a signature that is not required may be skipped.
		/// </summary>
		/// <value>
		///     <c>true</c> if the signature may be skipped; otherwise, <c>false</c>.
		/// </value>
		public bool IsSignatureRequired => g.Settings.IsMultipleProofDelivery && !g.Settings.IsSignatureRequired;

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is landscape.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is landscape; otherwise, <c>false</c>.
        /// </value>
        public bool IsLandscape
        {
            get { return _isLandscape; }
            set {
                var changed = SetProperty(ref _isLandscape, value);
                if (changed)
                {
					// the status text on screen is moved around depending on the orientation of the physical screen
	                OnPropertyChanged(nameof(IsStatusTextVisiblePortrait));
	                // Both flags change together, because the status text sits in a different spot
	                // in each orientation.
	                OnPropertyChanged(nameof(IsStatusTextVisibleLandscape));
				}
            }
        }

        /// <summary>
        /// Gets the name of the current signer.
        /// </summary>
        /// <value>
        /// The name of the current signer.
        /// </value>
        public string CurrentSigner => g.CurrentSigner?.DisplayText1;

	    /// <summary>
        ///     Gets or sets the status.
        /// </summary>
        /// <value>
        ///     The status.
        /// </value>
        public string Status { get; set; }

        /// <summary>
        ///     Gets the status text.
        /// </summary>
        /// <value>
        ///     The status text.
        /// </value>
        public string StatusText => string.Format(TextResources.sig_status, Status);

        /// <summary>
        ///     Gets the package count text.
        /// </summary>
        /// <value>
        ///     The package count text.
        /// </value>
        public string PackageCountText
        {
            get
            {
                var formatString = Type == CollectionType.Package
                    ? TextResources.sig_pkg_count
                    : TextResources.sig_asset_count;

                // PackageCount is the count the page was opened with; it also decides whether the
                // text is visible.
                return string.Format(formatString, PackageCount);
            }
        }

		#endregion Properties

		#region Commands

		/// <summary>
        ///     Gets the save command.
        /// </summary>
        /// <value>
        ///     The save command.
        /// </value>
        public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new Command(async () => await ExecuteSaveCommandAsync()));

        /// <summary>
        ///     Executes the save command asynchronous.
        /// </summary>
        private async Task ExecuteSaveCommandAsync()
        {
            Logger.Log(LogSeverity.Verbose, "Start");

            try
            {
                IsSaving = true;
                // Clearing the dirty flag unlocks orientation before the image is taken. If saving
                // fails, the flag stays false even though the pad still holds ink.
                IsSignatureDirty = false;

                // ConfigureAwait(true) returns to the UI context, since the page is popped
                // afterwards.
                var stream = await Pad.GetImageStreamAsync(SignatureImageFormat.Png).ConfigureAwait(true);
                var imageBytes = stream.StreamToBytes();
                await SetSignatureToAsset(imageBytes).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logger.Log("SignatureActivity.Save", LogSeverity.Error, ex);
                var title = string.Empty;
                var message = TextResources.sig_error;
                var close = TextResources.button_close;
                await ShowDialog(title, message, close);
            }
        }

        private async Task SetSignatureToAsset(byte[] imageBytes = null)
        {
            var asset = g.CurrentAsset;
	        // In bulk mode the one signature image is saved against every asset in the group. With
	        // an empty group nothing is saved, and CurrentAsset is left as it was.
	        if (g.CurrentFormState == FormState.Bulk)
	        {
		        for (var i = 0; i < g.CurrentAssetGroup.Count; i++)
		        {
			        asset = g.CurrentAssetGroup[i];
			        asset.OldStatusID = null;
			        // A null image means the signature was skipped: the ID is reset to 0 and
			        // nothing is saved.
			        if (imageBytes == null)
				        asset.SignatureImageID = 0;
			        else
				        await AssetManager.SaveAssetSignatureAsync(asset, imageBytes).ConfigureAwait(true);
		        }
	        }
	        else
	        {
		        asset.OldStatusID = null;
		        if (imageBytes == null)
			        asset.SignatureImageID = 0;
		        else
			        await AssetManager.SaveAssetSignatureAsync(asset, imageBytes).ConfigureAwait(true);

	        }

			// After a bulk loop this becomes the last asset in the group.
			g.CurrentAsset = asset;
            g.PageResult = PageResults.Updated;
            await ClosePage();
        }

        /// <summary>
        ///     Gets the stroke completed command.
        /// </summary>
        /// <value>
        ///     The stroke completed command.
        /// </value>
        public ICommand StrokeCompletedCommand => _strokeCompletedCommand ?? (_strokeCompletedCommand = new Command(ExecuteStrokeCompletedCommand));

        /// <summary>
        /// Executes the stroke completed command.
        /// </summary>
        private void ExecuteStrokeCompletedCommand()
        {
            // Lifting the pen on a blank pad, for example after an erase, counts as clean again.
            IsSignatureDirty = !Pad.IsBlank;
        }

        /// <summary>
        ///     Gets the skip command.
        /// </summary>
        /// <value>
        ///     The skip command.
        /// </value>
        public ICommand SkipCommand => _skipCommand ?? (_skipCommand = new Command(ExecuteSkipCommand));

        /// <summary>
        /// Executes the skip command.
        /// </summary>
        private void ExecuteSkipCommand()
        {
            // The task is not awaited, so any error after the first await is not observed here.
            SetSignatureToAsset();
        }

        /// <summary>
        ///     Gets the clear command.
        /// </summary>
        /// <value>
        ///     The clear command.
        /// </value>
        public ICommand ClearCommand => _clearCommand ?? (_clearCommand = new Command(ExecuteClearCommand));

        /// <summary>
        /// Executes the clear command.
        /// </summary>
        private void ExecuteClearCommand()
        {
            Pad.Clear();
            IsSignatureDirty = false;
        }

        /// <summary>
        ///     Gets the cancel command.
        /// </summary>
        /// <value>
        ///     The cancel command.
        /// </value>
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new Command(async () => await ExecuteCancelAsync()));

        /// <summary>
        /// Executes the cancel command.
        /// </summary>
        private async Task ExecuteCancelAsync()
        {
            // Cancel checks the pad itself rather than the dirty flag, so any ink on the pad asks
            // for confirmation.
            if (Pad.IsBlank)
            {
                await ClosePage();
            }
            else
            {
                var title = TextResources.package_details_unsaved_dialog_title;
                var message = TextResources.sig_unsaved_dialog_message;
                var acceptButton = TextResources.package_details_unsaved_dialog_discard;
                var cancelButton = TextResources.package_details_unsaved_dialog_stayonpage;

                var accept = await ShowDialogAccept(title, message, acceptButton, cancelButton);

                // Declining keeps the user on the page with the signature intact.
                if (accept)
                {
                    await ClosePage();
                }
            }
        }

        /// <summary>
        /// Closes the page.
        /// </summary>
        private async Task ClosePage()
        {
	        try
	        {
		        ((PbContentPage)this.CurrentPage).Orientation = PageOrientation.Portrait;
		        // The page is modal, so it is closed with a modal pop. Errors are logged and not
		        // rethrown, which lets skip and save finish quietly.
		        await PopModalAsync();
	        }
	        catch (Exception ex)
	        {
				Logger.Log(LogSeverity.Error, "Error closing Signature page", ex);
	        }
        }

        /// <summary>
        /// Called by the platform-specific Activity/ViewController when the os back button is pressed
        /// </summary>
        public override bool OnBackButtonPressed()
        {
            // Not awaited because this override must return at once; returning true stops the
            // default back navigation, and the cancel flow closes the page itself.
            ExecuteCancelAsync();
            return true;
        }	

		#endregion Commands
	}
}
