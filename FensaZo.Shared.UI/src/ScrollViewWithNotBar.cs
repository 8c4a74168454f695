/*
 * Empty ScrollView subclass that behaves as ScrollView but is a distinct type.
 */
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class ScrollViewWithNotBar : ScrollView
    {
    }
}
