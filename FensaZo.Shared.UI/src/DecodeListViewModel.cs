/*
 * Lists the decodes of a scanned barcode in a popup, all unchecked at start, and lets the user
 * pick one carrier. The view reports the row last checked through lastItemChecked. OK passes that
 * decode, its CarrierId and the IsSticky choice to the workflow view model, while Cancel only
 * closes the popup.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaZo.Shared.BL;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// Carrier choice popup for a barcode that decodes for several carriers. OK hands the checked
    /// Decode back to the workflow, optionally remembering its carrier (IsSticky).
    /// </summary>
    public class DecodeListViewModel : ViewModelBase
    {
        private const int RowHeight = 60;
        private const int MaxListHeight = 300;

        private readonly WorkflowViewModel workflowVm;

        public Decode lastItemChecked { get; set; }

        public DecodeListViewModel(WorkflowViewModel workflowVm, Assets assets) : base()
        {
            this.workflowVm = workflowVm;
            // A null assets gives an empty list, so the ForEach below and ListHeight still work;
            // otherwise this is the list assets holds, so its own Decode objects are the ones
            // unchecked.
            Decodes = assets?.Decodes ?? new List<Decode>();
            // Nothing starts checked; the OK button waits for a pick.
            Decodes.ForEach(o => o.IsSelected = false);
        }

        public List<Decode> Decodes { get; private set; }

        /// <summary>
        /// Grows 60 per row up to 300: 3 rows give 180, and 6 rows would give 360 but are capped at
        /// 300.
        /// </summary>
        public int ListHeight => Math.Min(Decodes.Count * RowHeight, MaxListHeight);

        private bool _isSticky;
        public bool IsSticky
        {
            get { return _isSticky; }
            set { SetProperty(ref _isSticky, value); }
        }

        private ICommand _toggleIsStickyCommand;
        public ICommand ToggleIsStickyCommand => _toggleIsStickyCommand ?? (_toggleIsStickyCommand = new Command(() => IsSticky = !IsSticky));

        private ICommand _cancelCommand;
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new Command(async () => await ExecuteCancel()));

        private ICommand _saveCommand;
        public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new Command(async () => await ExecuteSave()));

        private async Task ExecuteCancel()
        {
            await Navigation.PopPopupAsync();
        }

        private async Task ExecuteSave()
        {
            var decode = lastItemChecked;
            // OK does nothing unless the row last checked is still checked.
            if (decode == null || !decode.IsSelected)
                return;

            // The popup is closed before the workflow handles the decode.
            await Navigation.PopPopupAsync();
            await workflowVm.ProcessSelectedMultipleCarrierDecode(decode, decode.CarrierId, IsSticky);
        }
    }
}
