/*
 * Wraps a ManifestView built from the workflow view model in a form item. Binding here means
 * asking the view model to load manifest assets, so the constructor and every later SetBinding
 * reload them. Enabling or disabling the item sets the whole container's enabled state, not just a
 * single control.
 */
using Xamarin.Forms;
using FensaZo.Shared.BL;
using FensaZo.Shared.UI.Pages;
namespace FensaZo.Shared.UI
{
    internal sealed class FormItemManifestView : FormItemBase
    {
        private readonly ContentView manifestContentView;

        public FormItemManifestView(MobileManifest layoutField, WorkflowViewModel vm) : base(layoutField, vm)
        {
            manifestContentView = new ManifestView(vm);
            view.Children.Add(manifestContentView);

            SetBinding();
        }

        public override void SetBinding()
        {
            // There is no control-level binding; the ManifestView is expected to show what
            // LoadManifestAssets loads into the view model.
            vm.LoadManifestAssets();
        }
        
        public override void SetFocus()
        {
        }

        public override void SetIsValid(bool isValid)
        {
            IsValid = isValid;
        }

        public override void SetIsEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
            view.IsEnabled = isEnabled;
        }
    }
}
