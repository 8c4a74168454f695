/*
 * Empty view model for the scan page, constructed with no page.
 */
namespace FensaZo.Shared.UI
{
    public class ScanViewModel : ViewModelBase
    {
        public ScanViewModel() : base(null)
        {
        }
    }
}
