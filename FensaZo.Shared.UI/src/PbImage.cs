/*
 * An Image that runs a bindable command when tapped, and exposes long-press and single-press
 * events. Nothing in this class raises those events; outside code must call the matching Fire
 * method, which passes this image as the sender.
 */
using System;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class PbImage : Image
    {
        public event EventHandler ImageLongPressEvent;
        public event EventHandler ImageSinglePressEvent;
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

        public void FireLongPress(EventArgs e)
        {
            // Raising is skipped when no handler is attached.
            if (ImageLongPressEvent != null)
            {
                ImageLongPressEvent(this, e);
            }
        }

        public void FireSinglePress(EventArgs e)
        {
            if (ImageSinglePressEvent != null)
            {
                ImageSinglePressEvent(this, e);
            }
        }

        public PbImage()
        {
            var tapGestureRecognizer = new TapGestureRecognizer();

            tapGestureRecognizer.Tapped += (sender, e) => {
                // A null TapCommand makes taps do nothing. The command gets the tapped view as its
                // parameter, and CanExecute is never checked.
                if (TapCommand != null)
                {
                    TapCommand.Execute(sender);
                }
            };
            GestureRecognizers.Add(tapGestureRecognizer);
        }
    }
}
