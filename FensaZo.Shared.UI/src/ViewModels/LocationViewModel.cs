/*
 * Lets the user pick a location as a three-level cascade of building, floor and office, and hands
 * back the deepest level chosen when saving. Given an existing location id, the constructor fills
 * the levels from LocationManager's hierarchy. Availability flags ask LocationManager whether the
 * chosen level has children. The text properties return an empty string while their level is
 * unset.
 */
using FensaZo.Shared.BL;
using FensaZo.Shared.Localization.Resx;
using Xamarin.Forms;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Plugin.Connectivity;
using Acr.UserDialogs;
using System.Windows.Input;
using Rg.Plugins.Popup.Extensions;

namespace FensaZo.Shared.UI.ViewModels
{
	public class LocationViewModel : ViewModelBase
	{
		private string _formTitle;
		private string _selectedField;

		public string FormTitle
		{
			get { return _formTitle; }
			set { SetProperty(ref _formTitle, value); }
		}

		public LocationViewModel(Page page, int? LocationId) : base(page)
		{
			FormTitle = TextResources.location_page_form_title;
			if (LocationId.HasValue)
			{
				List<Location> hierarchy = LocationManager.GetLocationHierarchy(LocationId.Value);
				// Index 0 becomes the building, 1 the floor and 2 the office. Extra entries are
				// ignored, and a shorter list leaves the lower levels null. The order matters
				// because each setter clears the level beneath it, so filling the office before
				// the floor would be wiped out.
				for (int i = 0; i < hierarchy.Count; i++)
				{
					switch (i)
					{
						case 0:
							LocationBuilding = hierarchy[i].ToDropdownData(false);
							break;
						case 1:
							LocationFloor = hierarchy[i].ToDropdownData(false);
							break;
						case 2:
							LocationOffice = hierarchy[i].ToDropdownData(false);
							break;
					}
				}
			}
		}

		public string SelectedField
		{
			get { return _selectedField; }
			set { SetProperty(ref _selectedField, value); }
		}

		private DropdownData _locationBuilding;
		
		public DropdownData LocationBuilding
		{
			get { return _locationBuilding; }
			set {
				// The floor is cleared, and through its setter the office too, only when the
				// building actually changes. Re-selecting the same building keeps the lower
				// choices.
				if (SetProperty(ref _locationBuilding, value))
				{
					OnPropertyChanged("IsFloorAvailableForBuilding");
					OnPropertyChanged("Building");
					LocationFloor = null;
				}
			}
		}

		private DropdownData _locationFloor;
		public DropdownData LocationFloor
		{
			get { return _locationFloor; }
			set {
				// As with the building, a real change clears the office before the floor's
				// dependent properties are raised.
				if (SetProperty(ref _locationFloor, value))
				{
					LocationOffice = null;
					OnPropertyChanged("IsOfficeAvailableForFloor");
					OnPropertyChanged("Floor");
				}

			}
		}

		private DropdownData _locationOffice;
		public DropdownData LocationOffice
		{
			get { return _locationOffice; }
			set {
				// Office is raised even when the value did not change.
				SetProperty(ref _locationOffice, value);
				OnPropertyChanged("Office");
			}
		}

		public string Building
		{
			get { return LocationBuilding !=null ? LocationBuilding.DisplayText1 : ""; }
		}

		public bool IsBuildingAvailableForContact
		{
			get { return LocationManager.HasLocations; }
		}

		public bool IsFloorAvailableForBuilding
		{
			get { return LocationBuilding !=null && LocationManager.HasChildren(LocationBuilding.Value); }
		}

		public string Floor
		{
			get { return LocationFloor != null ? LocationFloor.DisplayText1 : ""; }
		}

		public bool IsOfficeAvailableForFloor
		{
			get { return LocationFloor!=null && LocationManager.HasChildren(LocationFloor.Value); }
		}

		public string Office
		{
			get { return LocationOffice!=null ? LocationOffice.DisplayText1 : ""; }
		}

		private ICommand _saveCommand;
		/// <summary>
		/// The command is created on first access and then reused.
		/// </summary>
		public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new Command(async () => await ExecuteSaveAsync()));

		private async Task ExecuteSaveAsync()
		{
			
			DropdownData dd = new DropdownData();
			// The most specific level set wins. With a building and floor but no office, the
			// floor's value is saved. With nothing set, Value keeps the default of a new
			// DropdownData, which is then passed to GetLocationFullName.
			if (LocationOffice != null)  {
				dd.Value = LocationOffice.Value;
			}
			else if (LocationFloor!=null) {
				dd.Value = LocationFloor.Value;
			}
			else if (LocationBuilding != null) {
				dd.Value = LocationBuilding.Value;
			}
			dd.DisplayText1 = LocationManager.GetLocationFullName(dd.Value);
			g.CurrentSelectedItem = dd;
			// The result is handed back through g.CurrentSelectedItem before all modals are
			// closed.
			await PopAllModals();
		}

	}
}
