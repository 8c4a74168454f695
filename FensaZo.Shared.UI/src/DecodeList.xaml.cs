/*
 * Popup that lists Decode items and lets one be checked at a time: a row tap sets that item's
 * IsSelected and clears the item recorded in the view model's lastItemChecked. Another tap handler
 * flips the view model's IsSticky flag. Both handlers use vm, which only the two-argument
 * constructor sets.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using Rg.Plugins.Popup.Pages;
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization;

namespace FensaZo.Shared.UI
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DecodeList : PopupPage
	{
	    DecodeListViewModel vm = null;

        public DecodeList()
        {
            InitializeComponent();
        }

        public DecodeList(WorkflowViewModel workflowVm, Assets assets)
	    {
	        this.vm = null;

		    InitializeComponent ();

            // set the binding context
		    this.BindingContext = this.vm = new DecodeListViewModel(workflowVm, assets);
        }

	    void Row_OnTapped(Object sender, ItemTappedEventArgs e)
	    {
            if (e.Item != null && e.Item is Decode)
            {
                var item = (Decode)e.Item;

                if (vm.lastItemChecked != null && vm.lastItemChecked.IsSelected && vm.lastItemChecked != e.Item)
                    vm.lastItemChecked.IsSelected = false;

                item.IsSelected = true;

                vm.lastItemChecked = item;

                //IMPORTANT - Deselect row in listview
                var listView = (ListView)sender;
                // This clears the ListView's own highlight, so the check shows only through
                // IsSelected.
                listView.SelectedItem = null;
            }
	        
	    }

	    void IsSticky_Tapped(Object sender, ItemTappedEventArgs e)
	    {
            vm.IsSticky = !vm.IsSticky;
	    }
	}
}
