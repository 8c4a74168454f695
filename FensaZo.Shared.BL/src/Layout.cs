/*
 * Describes a form layout whose controls form a class tree under LayoutControl, and round-trips it
 * through JSON with type names embedded. Serialize writes a $type entry wherever a control's
 * runtime class differs from the declared type, so lists of LayoutControl keep their concrete
 * classes. Deserialize first scans the parsed JSON and rejects any $type that is not a
 * LayoutControl class in this assembly; only then does it let Json.NET build the objects. Controls
 * also carry slots for UI objects and commands that no code here sets.
 */
namespace FensaZo.Shared.BL
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public abstract class LayoutControl
    {
        /// <summary>
        /// Controls start enabled; every other flag starts false.
        /// </summary>
        protected LayoutControl()
        {
            IsEnabled = true;
        }

        public string TypeName
        {
            get
            {
                // Gives the runtime class name, for example MobileTextBox for a text box control,
                // not LayoutControl.
                return this.GetType().Name;
            }
        }
        public string Caption { get; set; }
        public string HelperText { get; set; }
        public string HelperTextWhenEmpty { get; set; }
        /// <summary>
        /// True when either helper text has a value according to Util.HasValue.
        /// </summary>
        public bool HasHelperText => Util.HasValue(HelperText) || Util.HasValue(HelperTextWhenEmpty);
        public System.Windows.Input.ICommand HelperCommand { get; set; }
        public System.Windows.Input.ICommand LockerHelperCommand { get; set; }
        public bool IsHidden { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsRequired { get; set; }
        public bool IsSticky { get; set; }
        public bool IsBarcode { get; set; }
        public bool IsAutoGenerate { get; set; }
        public bool IsLockerField { get; set; }
        public bool IgnoreDataFromDecode { get; set; }
        /// <summary>
        /// Untyped slots for objects built from this control; no code here sets them.
        /// </summary>
        public object UiObject { get; set; }
        public object CaptionUiObject { get; set; }

        public object FormItem { get; set; }

        public string FieldName { get; set; }
        public bool IsGroup { get; set; }
        /// <summary>
        /// FieldName must not be null here, because StartsWith on null throws, so check IsDefined
        /// first. The prefix match is case-sensitive, so Custom_x is not a custom field.
        /// </summary>
        public bool IsCustomField { get { return this.FieldName.StartsWith("custom_", StringComparison.Ordinal);  } }
        public bool IsDefined { get { return !string.IsNullOrEmpty(this.FieldName);  } }
    }

    public class MobileLabelField : LayoutControl
    {
        public int FieldSize { get; set; }
        public string PrePrintString { get; set; }
        public string PostPrintString { get; set; }
        public bool IsTrimBlanks { get; set; }

        public MobileLabelField()
        { }
    }

    public class MobileLabelPrintString : LayoutControl
    {
        /// <summary>
        /// A public field rather than a property; Json.NET still includes public fields, so it
        /// round-trips with the rest.
        /// </summary>
        public string PrintString;

        public MobileLabelPrintString()
        { }
    }

    public class MobileDisplayText : LayoutControl
    {
        public MobileDisplayText()
        { }
    }

    public class MobileTabs : LayoutControl
    {
        public MobileTabs()
        { }
    }

    public class MobileTextBox : LayoutControl
    {
        public string DefaultValue { get; set; }
        public string HintText { get; set; }
        public string HintTextNext { get; set; }
        public bool IsMultiLine { get; set; }
        public bool IsGenerateId { get; set; }
        public string AutomationId { get; set; }

        public MobileTextBox()
        { }
    }

    public class MobileEditorBox : LayoutControl
    {
        public string DefaultValue { get; set; }
        public string HintText { get; set; }
        public string HintTextNext { get; set; }
        public bool IsExpandable { get; set; }
        public bool HasRoundedCorner { get; set; }
        public string AutomationId { get; set; }

        public MobileEditorBox()
        { }
    }

    public class MobileImage : LayoutControl
    {
        public MobileImage()
        { }
    }

    public class MobileSignature : LayoutControl
    {
        public MobileSignature()
        { }
    }

    public class MobileCheckBox : LayoutControl
    {
        public string CheckedValue { get; set; }
        public string UnCheckedValue { get; set; }
        public bool IsChecked { get; set; }

        public MobileCheckBox()
        { }
    }

    public class MobileDropDown : LayoutControl
    {
        public DataSourceType DataSource { get; set; }
        public int? DataSourceID { get; set; }
        public string TextField { get; set; }
        public string ValueField { get; set; }
        public string DefaultValue { get; set; }

        public MobileDropDown()
        { }
    }

    public class MobilePopupList : LayoutControl
    {
        public DataSourceType DataSource { get; set; }
        public int? DataSourceID { get; set; }
        public string PopupName { get; set; }
        public string DisplayField1 { get; set; }
        public string DisplayField2 { get; set; }
        public string DisplayField3 { get; set; }
        public string DisplayField4 { get; set; }
        public bool ShowDisplayText2 { get; set; }
        public bool ShowDisplayText3 { get; set; }
        public string ValueField { get; set; }
        public string DefaultValueFromField { get; set; }
        public string AutomationId { get; set; }
        public bool AllowAddNew { get; set; }

        public MobilePopupList()
        { }
    }

    public class MobileButton : LayoutControl
    {
        public bool IsMultipleButtons { get; set; }
        public MobileButton()
        { }
    }

    public class MobileManifest : LayoutControl
    {
        public MobileManifest()
        { }
    }

    /// <summary>
    /// Captions a layout shows outside its controls.
    /// </summary>
    public class LayoutSettings
    {
        public MobileDisplayText RearLoading { get; set; }

        public LayoutSettings()
        {
            // The caption is read from localized resources when the settings object is built, so
            // it follows the culture that is active at that moment.
            RearLoading = new MobileDisplayText { Caption = FensaZo.Shared.Localization.Resx.TextResources.home_rear_lockers };
        }
    }

    public class Layout
    {
        public int LayoutId { get; set; }
        public string Name { get; set; }

        public string FormTitle { get; set; }
        public string TabTitle { get; set; }

        public LayoutType LayoutType { get; set; }
        public string Description { get; set; }
        public WorkFlowType WorkFlowType { get; set; }

        public CollectionType CollectionType { get; set; }
        public int LabelFormatId { get; set; }

        public string FilterCondition { get; set; }
        public int NumPrintCopies { get; set; }

        public int PouchGroupId { get; set; }
        public bool IsAutoSave { get; set; }
        public bool IsManifest { get; set; }
        public bool UseSearch { get; set; }

        public PrintLabel PrintLabel { get; set; }

        public List<LayoutControl> MobileControls { get; set; }
        public List<LayoutControl> MobileGroupControls { get; set; }

        /// <summary>
        /// Relies on MobileGroupControls being non-null, which the constructor ensures unless the
        /// list is later replaced with null.
        /// </summary>
        public bool HasGroupControls { get { return this.MobileGroupControls.Count > 0; } }

        public int MailCount { get; set; }

        public LayoutSettings Settings { get; set; }

        public Layout()
        {
            MobileControls = new List<LayoutControl>();
            MobileGroupControls = new List<LayoutControl>();
            // Lists and settings start non-null, so a layout read from JSON that lacks those keys
            // still has empty lists and default settings.
            Settings = new LayoutSettings();
        }

        public string Serialize()
        {
            // TypeNameHandling.Auto adds $type only where the runtime type differs from the
            // declared one, such as a MobileTextBox inside the LayoutControl list. Json.NET's
            // default format writes it as the full type name, a comma and the simple assembly
            // name.
            string ret = JsonConvert.SerializeObject(this, Formatting.None,
                new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Auto
                });
            return ret;
        }

        public static Layout Deserialize(string json)
        {
            // The scan must run before deserialization, so that a disallowed $type is rejected
            // before Json.NET tries to resolve or create it; malformed JSON already throws in
            // JToken.Parse.
            EnsureLayoutControlTypes(JToken.Parse(json));
            Layout l = JsonConvert.DeserializeObject<Layout>(json,
               new JsonSerializerSettings
               {
                   TypeNameHandling = TypeNameHandling.Auto
               });
            return l;
        }

        private static void EnsureLayoutControlTypes(JToken root)
        {
            var container = root as JContainer;
            // A bare value such as a string or a number has no properties to check.
            if (container == null)
                return;

            var assembly = typeof(LayoutControl).Assembly;
            string assemblyName = assembly.GetName().Name;
            // Walks every nested property, so a $type at any depth, not only in the control lists,
            // must name a LayoutControl class.
            foreach (var property in container.Descendants().OfType<JProperty>())
            {
                if (property.Name != "$type")
                    continue;

                string typeName = property.Value.Type == JTokenType.String ? (string)property.Value : null;
                Type type = null;
                int comma = typeName == null ? -1 : typeName.IndexOf(',');
                // Only the form 'Namespace.Type, AssemblyName' passes, and the assembly name must
                // match exactly. A name without a comma gives -1 and a leading comma gives 0, so
                // both fail. A name that also carries version or culture details fails too,
                // because everything after the first comma is compared.
                if (comma > 0 && typeName.Substring(comma + 1).Trim() == assemblyName)
                    type = assembly.GetType(typeName.Substring(0, comma).Trim());

                // A failed resolution and a resolved type that is not a control both end in the
                // same exception, which names the offending text.
                if (type == null || !typeof(LayoutControl).IsAssignableFrom(type))
                    throw new JsonSerializationException($"Type '{typeName}' is not a layout control.");
            }
        }
    }
}
