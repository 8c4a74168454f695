// Stand-in for Xamarin.Forms.Platform.Android's renderer bases (VisualElementRenderer, ViewRenderer,
// PageRenderer, ButtonRenderer, EntryRenderer, EditorRenderer, ImageRenderer, ScrollViewRenderer, ProgressBarRenderer),
// ElementChangedEventArgs, ExportRendererAttribute and Platform.CreateRendererWithContext. A renderer
// is an Android view holding its element and native control; SetElement raises OnElementChanged and
// forwards the element's property changes. Nothing is drawn.
using System;
using System.ComponentModel;
using Android.Content;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AButton = Android.Widget.Button;
using AImageView = Android.Widget.ImageView;
using AProgressBar = Android.Widget.ProgressBar;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Page), typeof(PageRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Button), typeof(ButtonRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Editor), typeof(EditorRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Image), typeof(ImageRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.ScrollView), typeof(ScrollViewRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.ProgressBar), typeof(ProgressBarRenderer))]

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement NewElement { get; }

        public TElement OldElement { get; }
    }

    public class VisualElementChangedEventArgs : ElementChangedEventArgs<VisualElement>
    {
        public VisualElementChangedEventArgs(VisualElement oldElement, VisualElement newElement) : base(oldElement, newElement)
        {
        }
    }

    public interface IVisualElementRenderer : IRegisterable, IDisposable
    {
        VisualElement Element { get; }

        AView View { get; }

        event EventHandler<VisualElementChangedEventArgs> ElementChanged;

        void SetElement(VisualElement element);
    }

    public static class Platform
    {
        /// <summary>Creates the registered renderer for the element and gives it the element.</summary>
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            var type = Registrar.Registered.GetHandlerTypeForObject(element) ?? typeof(DefaultRenderer);
            var renderer = (IVisualElementRenderer)Activator.CreateInstance(type, context);
            renderer.SetElement(element);
            return renderer;
        }
    }

    public abstract class VisualElementRenderer<TElement> : AViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element
        {
            get { return Element; }
        }

        AView IVisualElementRenderer.View
        {
            get { return this; }
        }

        public event EventHandler<VisualElementChangedEventArgs> ElementChanged;

        void IVisualElementRenderer.SetElement(VisualElement element)
        {
            SetElement((TElement)element);
        }

        /// <summary>
        /// Unlike Xamarin.Forms, this stub sets up no child renderers, tracker or gesture handling;
        /// only the PropertyChanged subscription moves from the old element to the new one before
        /// OnElementChanged runs.
        /// </summary>
        public void SetElement(TElement element)
        {
            var old = Element;
            if (old != null)
            {
                old.PropertyChanged -= OnElementPropertyChanged;
            }
            Element = element;
            if (element != null)
            {
                element.PropertyChanged += OnElementPropertyChanged;
            }
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
            ElementChanged?.Invoke(this, new VisualElementChangedEventArgs(e.OldElement, e.NewElement));
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public class DefaultRenderer : VisualElementRenderer<View>
    {
        public DefaultRenderer(Context context) : base(context)
        {
        }
    }

    public class PageRenderer : VisualElementRenderer<Page>
    {
        public PageRenderer(Context context) : base(context)
        {
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null)
            {
                RemoveView(Control);
            }
            Control = control;
            AddView(control);
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, AButton>
    {
        public ButtonRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// Only Text and IsEnabled reach the native button here, and a click raises Clicked alone;
        /// the Xamarin.Forms renderer also maps fonts, colours, padding and images and raises
        /// Pressed and Released from touches.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            if (e.NewElement != null)
            {
                if (Control == null)
                {
                    SetNativeControl(new AButton(Context));
                    Control.Click += (s, a) => ((IButtonController)Element)?.SendClicked();
                }
                Control.Text = e.NewElement.Text;
                Control.Enabled = e.NewElement.IsEnabled;
            }
            base.OnElementChanged(e);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Button.TextProperty.PropertyName)
            {
                Control.Text = Element.Text;
            }
            else if (e.PropertyName == VisualElement.IsEnabledProperty.PropertyName)
            {
                Control.Enabled = Element.IsEnabled;
            }
            base.OnElementPropertyChanged(sender, e);
        }
    }

    public class FormsEditText : global::Android.Widget.EditText
    {
        public FormsEditText(Context context) : base(context)
        {
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, FormsEditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// No Entry property is copied to the field and typing never reaches Entry.Text in this
        /// stub, unlike Xamarin.Forms, which keeps text and placeholder in step both ways.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(new FormsEditText(Context));
            }
            base.OnElementChanged(e);
        }
    }

    public class EditorRenderer : ViewRenderer<Editor, FormsEditText>
    {
        public EditorRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// Text flows only from the Editor to the field here; Xamarin.Forms also writes typed text
        /// back into Editor.Text.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            if (e.NewElement != null)
            {
                if (Control == null)
                {
                    SetNativeControl(new FormsEditText(Context));
                }
                Control.Text = e.NewElement.Text;
                Control.Hint = e.NewElement.Placeholder;
            }
            base.OnElementChanged(e);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Editor.TextProperty.PropertyName)
            {
                Control.Text = Element.Text;
            }
            else if (e.PropertyName == Editor.PlaceholderProperty.PropertyName)
            {
                Control.Hint = Element.Placeholder;
            }
            base.OnElementPropertyChanged(sender, e);
        }
    }

    public class ImageRenderer : ViewRenderer<Image, AImageView>
    {
        public ImageRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// The Source is never loaded into the view here, unlike Xamarin.Forms, which sets the
        /// decoded image on it.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(new AImageView(Context));
            }
            base.OnElementChanged(e);
        }
    }

    public class ProgressBarRenderer : ViewRenderer<ProgressBar, AProgressBar>
    {
        public ProgressBarRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ProgressBar> e)
        {
            if (e.NewElement != null)
            {
                if (Control == null)
                {
                    SetNativeControl(new AProgressBar(Context) { Max = 10000 });
                }
                Control.Progress = (int)(e.NewElement.Progress * 10000);
            }
            base.OnElementChanged(e);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ProgressBar.ProgressProperty.PropertyName)
            {
                Control.Progress = (int)(Element.Progress * 10000);
            }
            base.OnElementPropertyChanged(sender, e);
        }
    }

    /// <summary>As in Xamarin.Forms (a NestedScrollView), the renderer is itself the scrolling view.</summary>
    public class ScrollViewRenderer : global::Android.Widget.FrameLayout, IVisualElementRenderer
    {
        public ScrollViewRenderer(Context context) : base(context)
        {
        }

        public VisualElement Element { get; private set; }

        AView IVisualElementRenderer.View
        {
            get { return this; }
        }

        public event EventHandler<VisualElementChangedEventArgs> ElementChanged;

        /// <summary>
        /// Unlike the Xamarin.Forms renderer, this FrameLayout neither scrolls nor makes a renderer
        /// for Content, and it ignores property changes.
        /// </summary>
        public void SetElement(VisualElement element)
        {
            var old = Element;
            Element = element;
            OnElementChanged(new VisualElementChangedEventArgs(old, element));
        }

        protected virtual void OnElementChanged(VisualElementChangedEventArgs e)
        {
            ElementChanged?.Invoke(this, e);
        }
    }
}
