using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    /// <summary>
    /// ViewModel for the Select Option page.
    /// Manages the state and behavior for selecting an option from a list.
    /// </summary>
    public class SelectOptionViewModel : ViewModelBase
    {
	    #region Data Fields

	    #region 'Public' Fields

	    #endregion 'Public' Fields

	    #region Private fields

	    private ICommand _cancelCommand;
	    private ICommand _applyCommand;
	    private bool isProcessingOnItemSelected;
	    private int _selectedCount;
	    private string _selectDeselectTitle;

	    #endregion Private fields

	    #endregion Data Fields

	    #region .ctor

	    /// <summary>
	    ///     Initializes a new instance of the <see cref="SelectOptionViewModel" /> class.
	    /// </summary>
	    /// <param name="page">The page.</param>
	    /// <param name="formTitle">The form title.</param>
	    /// <param name="options">The options.</param>
	    /// <param name="notFoundMessage">The not found message.</param>
	    /// <param name="multiSelect"></param>
	    public SelectOptionViewModel(Page page, string formTitle, List<DropdownData> options, string notFoundMessage, bool multiSelect = false)
		    : base(page)
	    {
		    FormTitle = formTitle;
		    NotFoundMessage = notFoundMessage;
		    OriginalOptions = options;
		    // Selection is edited on a clone so Cancel leaves the caller's list untouched; only
		    // Apply copies the flags back.
		    Options = Util.CloneList(options);
		    MultiSelect = multiSelect;
		    // Seeds the single-select logic with the option that was already selected, so picking
		    // another one clears it. If several come in selected, only the first found is tracked.
		    LastItemSelected = GetSelectedItem(Options);
		    SetOnItemSelectedEvent(Options, OnItemSelected);
		    UpdateSelectedCount();
		    UpdateTitle();
	    }

	    /// <summary>
	    ///     Sets the on item selected event.
	    /// </summary>
	    /// <param name="items">The items.</param>
	    /// <param name="onItemSelectedEvent">The on item selected event.</param>
	    private void SetOnItemSelectedEvent(List<DropdownData> items, EventHandler onItemSelectedEvent)
	    {
		    foreach (var item in items)
		    {
			    // Removing first keeps each option subscribed at most once, even if the same
			    // objects were wired up before.
			    item.OnItemSelected -= onItemSelectedEvent;  // remove to avoid double call
			    item.OnItemSelected += onItemSelectedEvent;
		    }
	    }

	    /// <summary>
	    ///     Gets the selected item.
	    /// </summary>
	    /// <param name="items">The items.</param>
	    /// <returns></returns>
	    private DropdownData GetSelectedItem(List<DropdownData> items)
	    {
		    var selectedItem = items.Find(o => o.IsSelected);
		    return selectedItem;
	    }

	    #endregion .ctor

	    #region Properties

	    /// <summary>
	    /// Gets or sets the main Title of the form
	    /// </summary>
	    public string FormTitle { get; set; }

	    /// <summary>
	    ///     Gets or sets the Original Options.
	    /// </summary>
	    /// <value>
	    ///     The options.
	    /// </value>
	    public List<DropdownData> OriginalOptions { get; set; }

	    /// <summary>
	    ///     Gets or sets the options.
	    /// </summary>
	    /// <value>
	    ///     The options.
	    /// </value>
	    public List<DropdownData> Options { get; set; }

	    /// <summary>
	    ///     Gets the selected options.
	    /// </summary>
	    /// <value>
	    ///     The selected options.
	    /// </value>
	    public List<DropdownData> SelectedOptions => Options?.FindAll(o => o.IsSelected);

	    /// <summary>
	    ///     Gets or sets whether a single-select choice may be cleared by tapping it again.
	    /// </summary>
	    public bool IsOptional { get; set; }

	    /// <summary>
	    ///     Gets or sets a value indicating whether [multi select].
	    /// </summary>
	    /// <value>
	    ///     <c>true</c> if [multi select]; otherwise, <c>false</c>.
	    /// </value>
	    public bool MultiSelect { get; set; }

	    /// <summary>
	    ///     Gets or sets the not found message.
	    /// </summary>
	    /// <value>
	    ///     The not found message.
	    /// </value>
	    public string NotFoundMessage { get; set; }

	    /// <summary>
	    ///     Gets a value indicating whether this instance is not found message visible.
	    /// </summary>
	    /// <value>
	    ///     <c>true</c> if this instance is not found message visible; otherwise, <c>false</c>.
	    /// </value>
	    public bool IsNotFoundMessageVisible => Util.IsEmpty(Options);

	    /// <summary>
	    /// Gets or sets the last item (DataDropdown) that was selected.
	    /// </summary>
	    /// <value>
	    /// The last item selected.
	    /// </value>
	    public DropdownData LastItemSelected { get; set; }

	    #endregion Properties

	    #region Commands

	    /// <summary>
	    ///     Gets the cancel command.
	    /// </summary>
	    /// <value>
	    ///     The cancel command.
	    /// </value>
	    public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new Command(async () => await ExecuteCancel()));

	    /// <summary>
	    ///     Executes the cancel.
	    /// </summary>
	    private async Task ExecuteCancel()
	    {
		    await PopAsync();
	    }

	    /// <summary>
	    ///     Gets the apply command.
	    /// </summary>
	    /// <value>
	    ///     The apply command.
	    /// </value>
	    public ICommand ApplyCommand => _applyCommand ?? (_applyCommand = new Command(async () => await ExecuteApply()));

	    /// <summary>
	    ///     Executes the apply.
	    /// </summary>
	    private async Task ExecuteApply()
	    {
		    // Set the IsSelected property on the original options list to ensure
		    // the list view shows the proper selected state
		    foreach (var item in OriginalOptions)
		    {
			    // Options are matched by Value, not by reference, because Options holds clones. An
			    // original with no matching clone keeps its old state.
			    var newItem = Options.Find(o => o.Value == item.Value);
			    if (newItem != null)
			    {
				    item.IsSelected = newItem.IsSelected;
			    }
		    }

		    // The result is set before popping so the calling page can read it once this page is
		    // gone.
		    g.PageResult = PageResults.Selected;
			await PopAsync();
	    }

	    #endregion Commands

	    #region Item Selection

	    /// <summary>
	    /// Called when an item is [selected].
	    /// This method simply passes the current and last selected item
	    /// to the actual SelectItem method to keep it more testable
	    /// </summary>
	    /// <param name="o">The o.</param>
	    /// <param name="args">The <see cref="System.EventArgs"/> instance containing the event data.</param>
	    public void OnItemSelected(object o, EventArgs args = null)
        {
            var item = (DropdownData)o;
	        SelectItem(item, LastItemSelected);
	        LastItemSelected = item;
        }

	    /// <summary>
	    /// Selects the item and unselects the item that was previously selected if in single mode.
	    /// </summary>
	    /// <param name="item">The item.</param>
	    /// <param name="lastItemSelected">The last item selected.</param>
	    private void SelectItem(DropdownData item, DropdownData lastItemSelected)
        {
            // Setting IsSelected below can raise OnItemSelected again for the same or the previous
            // item; this flag stops that nested call from running the logic a second time.
            if (isProcessingOnItemSelected)
                return;

            isProcessingOnItemSelected = true;

            // In multi-select mode the item's own toggle stands as it is, and only the count is
            // refreshed.
            if (!MultiSelect)
            {
                // if there was a last selected item (coming in or from the item selected event in the list view), 
                // and that item happens to be a different item from the current item selected, set it to not Selected
                if (lastItemSelected != null && lastItemSelected.IsSelected && lastItemSelected != item)
                {
                    lastItemSelected.IsSelected = false;
                }

                // Single-select keeps one item selected: tapping the current item again does not
                // clear it.
                if (!item.IsSelected && !IsOptional)
                    item.IsSelected = true;
            }

            UpdateSelectedCount();

            // The flag is not reset if anything above throws, which would block every later
            // selection.
            isProcessingOnItemSelected = false;
        }

	    #endregion Item Selection

	    #region SelectDeselectTitle Bar

	    /// <summary>
	    /// Gets or sets the number of items that are selected in the list.
	    /// </summary>
	    public int SelectedCount
	    {
		    get { return _selectedCount; }
		    set
		    {
			    // The title is recomputed only when the count really changes, which saves a
			    // property notification per tap.
			    var changed = SetProperty(ref _selectedCount, value);
				if (changed)
					UpdateTitle();

		    }
	    }


	    public string SelectDeselectTitle
	    {
			get
			{
				return _selectDeselectTitle;
			}
			set
			{
				SetProperty(ref _selectDeselectTitle, value);

			}
	    }

	    private void UpdateTitle()
	    {
		    // With an empty list both counts are 0, so the Count > 0 check keeps the title at
		    // select-all instead of deselect-all.
		    if (SelectedCount == Options.Count && Options.Count > 0)
		    {
				SelectDeselectTitle = TextResources.deselect_all;
			}
		    else
		    {
				SelectDeselectTitle = TextResources.select_all;
			}
	    }


	    /// <summary>
	    /// Updates the selected count.
	    /// </summary>
	    private void UpdateSelectedCount()
	    {
		    SelectedCount = SelectedOptions.Count;
	    }
	    private ICommand _selectAllCommand;

		/// <summary>
		/// Gets the select all command.
		/// for multi mode only
		/// </summary>
		/// <value>
		/// The select all command.
		/// </value>
		public ICommand SelectAllCommand => _selectAllCommand ?? (_selectAllCommand = new Command(SelectAll));

	    /// <summary>
	    /// Selects all.
	    /// </summary>
	    public void SelectAll()
	    {
		    // Acts as a toggle: when every option is already selected, for example 5 of 5, it
		    // deselects all instead.
		    if (SelectedCount == Options.Count)
			{
				DeselectAll();
		    }
		    else
		    {
			    foreach (var dropdownData in Options)
			    {
				    dropdownData.IsSelected = true;
			    }

			    UpdateSelectedCount();
		    }
	    }

	    private ICommand _deselectAllCommand;

	    /// <summary>
	    /// Gets the deselect all command.
	    /// For multi mode only
	    /// </summary>
	    /// <value>
	    /// The deselect all command.
	    /// </value>
	    public ICommand DeselectAllCommand => _deselectAllCommand ?? (_deselectAllCommand = new Command(DeselectAll));

	    /// <summary>
	    /// Deselects all.
	    /// </summary>
	    public void DeselectAll()
	    {
		    foreach (var dropdownData in Options)
		    {
			    dropdownData.IsSelected = false;
		    }

		    UpdateSelectedCount();
	    }

	    #endregion
    }
}
