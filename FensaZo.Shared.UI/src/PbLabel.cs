/*
 * A Label that runs a bindable TapCommand when tapped, through a tap recognizer added in the
 * constructor.
 */
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class PbLabel : Label
    {
        public static readonly BindableProperty TapCommandProperty =
            BindableProperty.Create(propertyName: "TapCommand",
                returnType: typeof(System.Windows.Input.ICommand),
                declaringType: typeof(System.Windows.Input.ICommand),
                defaultValue: null);

        public System.Windows.Input.ICommand TapCommand
        {
            get { return (System.Windows.Input.ICommand)GetValue(TapCommandProperty); }
            set { SetValue(TapCommandProperty, value); }
        }

        public PbLabel()
        {
            var tapGestureRecognizer = new TapGestureRecognizer();

            tapGestureRecognizer.Tapped += (sender, e) => {
                // With no command bound, the tap is ignored. Execute gets the label as its
                // parameter and runs without checking CanExecute.
                if (TapCommand != null)
                {
                    TapCommand.Execute(sender);
                }
		    };
            GestureRecognizers.Add(tapGestureRecognizer);
        }

    }
}
