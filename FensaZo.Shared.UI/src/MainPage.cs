/*
 * Holds two plain data types for home screen items: a menu entry with an icon and text, and a
 * layout tile that pairs a collection type and a workflow type with an icon and a caption.
 */
using FensaZo.Shared.BL;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class HomeMenuItem
    {
        public string Icon { get; set; }
        public string Text { get; set; }
    }

    public class HomeLayoutItem
    {
        public CollectionType CollectionType { get; set; }
        public WorkFlowType WorkFlowType { get; set; }
        public string Icon { get; set; }
        public string Caption { get; set; }
        public string ButtonAutomationID { get; set; }
        public string LabelAutomationID { get; set; }

        public HomeLayoutItem(CollectionType collectionType, WorkFlowType workFlowType, string icon, string caption)
        {
            this.CollectionType = collectionType;
            this.WorkFlowType = workFlowType;
            this.Icon = icon;
            this.Caption = caption;
            // Both IDs join a prefix with the two enum names, so a tile with CollectionType X and
            // WorkFlowType Y gets "buttonXY" and "labelXY".
            this.ButtonAutomationID = "button"+collectionType.ToString()+workFlowType.ToString();
            this.LabelAutomationID = "label"+collectionType.ToString()+workFlowType.ToString();
        }
    }
}
