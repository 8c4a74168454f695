/*
 * Attached string property that copies its value into an element's AutomationId, so the id can be
 * set through bindings or styles. GetAutomationId and SetAutomationId are its accessors, and
 * OnAutomationIdChanged does the copy.
 */
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class AutomationIdBinding
    {
        public static readonly BindableProperty AutomationIdProperty =
            BindableProperty.CreateAttached("AutomationIdProperty", typeof(string), typeof(AutomationIdBinding), string.Empty,BindingMode.OneWay, null, OnAutomationIdChanged);

        public static string GetAutomationId(BindableObject target)
        {
            return (string)target.GetValue(AutomationIdProperty);
        }

        public static void SetAutomationId(BindableObject target, string value)
        {
            target.SetValue(AutomationIdProperty, value);
        }

        static void OnAutomationIdChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var element = bindable as Element;
            var text = newValue == null ? "": newValue.ToString();
            // Only the first non-empty value lands: once AutomationId is set, later changes stay
            // on the attached property only.
            if (element != null && element.AutomationId == null && !string.IsNullOrEmpty(text))
            {
                element.AutomationId = text;
            }
        }
    }
}
