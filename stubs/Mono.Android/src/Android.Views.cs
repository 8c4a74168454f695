// Stand-in for Mono.Android's Android.Views: View, ViewGroup, TextureView, LayoutInflater (builds
// views from a layout's XML), MotionEvent, GestureDetector (Android's tap / long-press timing on the
// main looper), the window manager's default display. Plain objects: nothing is drawn; Measure and
// Layout only record sizes and positions.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public enum MeasureSpecMode
    {
        Unspecified = 0,
        Exactly = 1073741824,
        AtMost = -2147483648
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3
    }

    [Flags]
    public enum MetaKeyStates
    {
        None = 0
    }

    public class View : Java.Lang.Object
    {
        public static class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode)
            {
                return (size & 0x3FFFFFFF) | (int)mode;
            }

            public static int GetSize(int measureSpec)
            {
                return measureSpec & 0x3FFFFFFF;
            }

            public static MeasureSpecMode GetMode(int measureSpec)
            {
                return (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
            }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        public class GenericMotionEventArgs : EventArgs
        {
            public GenericMotionEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public Resources Resources
        {
            get { return Context?.Resources; }
        }

        public int Id { get; set; }

        /// <summary>All views are in the activity's one window.</summary>
        public Android.OS.IBinder WindowToken
        {
            // Even a view that is in no group returns this token here; Android's getWindowToken
            // gives null for a view not attached to a window.
            get { return windowToken; }
        }

        private static readonly Android.OS.IBinder windowToken = new Android.OS.WindowToken();

        public ViewGroup Parent { get; internal set; }

        public ViewStates Visibility { get; set; }

        public bool Enabled { get; set; } = true;

        public Drawable Background { get; set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public bool HorizontalScrollBarEnabled { get; set; } = true;

        public bool VerticalScrollBarEnabled { get; set; } = true;

        public int ScrollBarSize { get; set; }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        public int MinimumWidth { get; private set; }

        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }

        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }

        public int Width
        {
            get { return Right - Left; }
        }

        public int Height
        {
            get { return Bottom - Top; }
        }

        public event EventHandler Click;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<GenericMotionEventArgs> GenericMotion;

        public void SetBackground(Drawable background)
        {
            Background = background;
        }

        public void SetBackgroundResource(int resid)
        {
            Background = resid == 0 ? null : Resources.GetDrawable(resid);
        }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public void SetMinimumWidth(int minWidth)
        {
            MinimumWidth = minWidth;
        }

        public void Measure(int widthMeasureSpec, int heightMeasureSpec)
        {
            OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // Every mode takes the spec's size here, Unspecified too; Android's default onMeasure
            // uses the suggested minimum size, from the minimum width or background, for
            // Unspecified.
            SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
        }

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            MeasuredWidth = measuredWidth;
            MeasuredHeight = measuredHeight;
        }

        public void Layout(int l, int t, int r, int b)
        {
            bool changed = l != Left || t != Top || r != Right || b != Bottom;
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        internal virtual void OnDetached()
        {
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewTraversal(id);
        }

        internal virtual View FindViewTraversal(int id)
        {
            return Id == id ? this : null;
        }

        /// <summary>Calls the click listener, as a tap on the view does.</summary>
        public bool PerformClick()
        {
            var handler = Click;
            if (handler == null)
            {
                return false;
            }
            handler(this, EventArgs.Empty);
            return true;
        }

        public bool DispatchTouchEvent(MotionEvent e)
        {
            var handler = Touch;
            // Only the Touch listener sees the event here, and a ViewGroup does not pass it to its
            // children; on Android an event the listener leaves unhandled goes to onTouchEvent,
            // which turns a tap on a clickable view into Click.
            if (handler != null && Enabled)
            {
                var args = new TouchEventArgs(true, e);
                handler(this, args);
                if (args.Handled)
                {
                    return true;
                }
            }
            return false;
        }

        public bool DispatchGenericMotionEvent(MotionEvent e)
        {
            var handler = GenericMotion;
            if (handler != null && Enabled)
            {
                var args = new GenericMotionEventArgs(true, e);
                handler(this, args);
                return args.Handled;
            }
            return false;
        }
    }

    public class ViewGroup : View
    {
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }
        }

        private readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount
        {
            get { return children.Count; }
        }

        public View GetChildAt(int index)
        {
            return index >= 0 && index < children.Count ? children[index] : null;
        }

        public void AddView(View child)
        {
            if (child.Parent != null)
            {
                throw new Java.Lang.IllegalStateException("The specified child already has a parent.");
            }
            child.Parent = this;
            children.Add(child);
        }

        public void RemoveView(View child)
        {
            if (children.Remove(child))
            {
                child.Parent = null;
                child.OnDetached();
            }
        }

        internal override void OnDetached()
        {
            foreach (var child in children)
            {
                child.OnDetached();
            }
        }

        internal override View FindViewTraversal(int id)
        {
            if (Id == id)
            {
                return this;
            }
            foreach (var child in children)
            {
                var found = child.FindViewTraversal(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>Children fill the group (what a FrameLayout does with match_parent children).</summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // Padding and Gone children are not skipped here, whereas FrameLayout lays children
            // out inside its padding and leaves Gone ones out.
            foreach (var child in children)
            {
                child.Measure(MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly));
                child.Layout(0, 0, r - l, b - t);
            }
        }
    }

    public class TextureView : View
    {
        public interface ISurfaceTextureListener
        {
            void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height);
            bool OnSurfaceTextureDestroyed(SurfaceTexture surface);
            void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height);
            void OnSurfaceTextureUpdated(SurfaceTexture surface);
        }

        private SurfaceTexture surface;

        public TextureView(Context context) : base(context)
        {
        }

        public ISurfaceTextureListener SurfaceTextureListener { get; set; }

        public SurfaceTexture SurfaceTexture
        {
            get { return surface; }
        }

        /// <summary>The surface becomes available at the first layout with a size, as when first drawn.</summary>
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            if (right - left <= 0 || bottom - top <= 0)
            {
                return;
            }
            if (surface == null)
            {
                surface = new SurfaceTexture(0);
                SurfaceTextureListener?.OnSurfaceTextureAvailable(surface, right - left, bottom - top);
            }
            else if (changed)
            {
                SurfaceTextureListener?.OnSurfaceTextureSizeChanged(surface, right - left, bottom - top);
            }
        }

        internal override void OnDetached()
        {
            if (surface != null)
            {
                var old = surface;
                surface = null;
                // The listener's return value is ignored here; on Android a true return also
                // releases the surface.
                SurfaceTextureListener?.OnSurfaceTextureDestroyed(old);
            }
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        private readonly Context context;

        public LayoutInflater(Context context)
        {
            this.context = context;
        }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var xml = XDocument.Parse(context.Resources.GetLayoutXml(resource));
            var view = Create(xml.Root);
            // With attachToRoot false the root is ignored here; Android's inflater still uses it
            // to give the new view layout parameters.
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        private View Create(XElement element)
        {
            string name = element.Name.LocalName;
            int dot = name.LastIndexOf('.');
            if (dot >= 0)
            {
                name = name.Substring(dot + 1);
            }

            // Only the last segment of a qualified name is looked up, and only among this
            // assembly's Android.Widget and Android.Views types, so an app's own view class is
            // never built; Android loads the class the tag names and throws an InflateException
            // when it cannot.
            Type type = typeof(View).Assembly.GetType("Android.Widget." + name) ?? typeof(View).Assembly.GetType("Android.Views." + name);
            if (type == null || !typeof(View).IsAssignableFrom(type))
            {
                // Layout classes the stand-in does not model (LinearLayout, RelativeLayout...) are plain groups.
                type = element.HasElements ? typeof(Android.Widget.FrameLayout) : typeof(View);
            }

            var view = (View)Activator.CreateInstance(type, context);

            // Of the tag's attributes only id, visibility, enabled and text are applied; the rest,
            // layout sizes included, are dropped.
            string id = (string)element.Attribute(AndroidNs + "id");
            if (id != null)
            {
                view.Id = context.Resources.GetIdentifier(id.Substring(id.IndexOf('/') + 1), "id", null);
            }

            string visibility = (string)element.Attribute(AndroidNs + "visibility");
            if (visibility == "invisible")
            {
                view.Visibility = ViewStates.Invisible;
            }
            else if (visibility == "gone")
            {
                view.Visibility = ViewStates.Gone;
            }

            string enabled = (string)element.Attribute(AndroidNs + "enabled");
            if (enabled == "false")
            {
                view.Enabled = false;
            }

            string text = (string)element.Attribute(AndroidNs + "text");
            var textView = view as Android.Widget.TextView;
            // Text that names a resource, starting with @, is left unset here; Android's inflater
            // resolves it to the resource's string.
            if (textView != null && text != null && !text.StartsWith("@"))
            {
                textView.Text = text;
            }

            var group = view as ViewGroup;
            if (group != null)
            {
                foreach (var child in element.Elements())
                {
                    group.AddView(Create(child));
                }
            }
            return view;
        }
    }

    public class MotionEvent : Java.Lang.Object
    {
        private MotionEvent()
        {
        }

        public long DownTime { get; private set; }
        public long EventTime { get; private set; }
        public MotionEventActions Action { get; private set; }
        public float RawX { get; private set; }
        public float RawY { get; private set; }

        /// <summary>
        /// GetX and GetY give the raw coordinates here; Android's are relative to the view that
        /// receives the event.
        /// </summary>
        public float GetX()
        {
            return RawX;
        }

        public float GetY()
        {
            return RawY;
        }

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, MetaKeyStates metaState)
        {
            return new MotionEvent { DownTime = downTime, EventTime = eventTime, Action = action, RawX = x, RawY = y };
        }
    }

    public class GestureDetector : Java.Lang.Object
    {
        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            void OnLongPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        public interface IOnDoubleTapListener
        {
            bool OnDoubleTap(MotionEvent e);
            bool OnSingleTapConfirmed(MotionEvent e);
        }

        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener, IOnDoubleTapListener
        {
            public virtual bool OnDown(MotionEvent e)
            {
                return false;
            }

            public virtual void OnLongPress(MotionEvent e)
            {
            }

            public virtual bool OnSingleTapUp(MotionEvent e)
            {
                return false;
            }

            public virtual bool OnDoubleTap(MotionEvent e)
            {
                return false;
            }

            public virtual bool OnSingleTapConfirmed(MotionEvent e)
            {
                return false;
            }
        }

        // Android's ViewConfiguration timeouts.
        private const int LongPressTimeout = 500;
        private const int DoubleTapTimeout = 300;

        private readonly IOnGestureListener listener;
        private readonly Handler handler = new Handler(Looper.MainLooper);
        private int downGeneration;
        private int tapGeneration;
        private bool inLongPress;
        private bool tapPending;

        public GestureDetector(IOnGestureListener listener)
        {
            this.listener = listener;
        }

        public bool OnTouchEvent(MotionEvent e)
        {
            var doubleTap = listener as IOnDoubleTapListener;
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    {
                        bool handled = false;
                        // Any second Down within the timeout counts as a double tap here, however
                        // far it is from the first; Android also requires it to be near the first
                        // tap.
                        if (tapPending && doubleTap != null)
                        {
                            tapPending = false;
                            tapGeneration++;
                            handled |= doubleTap.OnDoubleTap(e);
                        }
                        inLongPress = false;
                        int generation = ++downGeneration;
                        handler.PostDelayed(() =>
                        {
                            if (generation == downGeneration)
                            {
                                inLongPress = true;
                                listener.OnLongPress(e);
                            }
                        }, LongPressTimeout);
                        return listener.OnDown(e) | handled;
                    }
                case MotionEventActions.Up:
                    {
                        downGeneration++;
                        if (inLongPress)
                        {
                            inLongPress = false;
                            return false;
                        }
                        bool handled = listener.OnSingleTapUp(e);
                        if (doubleTap != null)
                        {
                            tapPending = true;
                            int generation = ++tapGeneration;
                            handler.PostDelayed(() =>
                            {
                                if (generation == tapGeneration && tapPending)
                                {
                                    tapPending = false;
                                    doubleTap.OnSingleTapConfirmed(e);
                                }
                            }, DoubleTapTimeout);
                        }
                        return handled;
                    }
                case MotionEventActions.Cancel:
                    downGeneration++;
                    tapGeneration++;
                    tapPending = false;
                    inLongPress = false;
                    return false;
            }
            // Move events are ignored here, so moving never cancels a pending long press or tap;
            // Android's detector cancels them once the finger passes the touch slop, and it
            // reports scrolls and flings.
            return false;
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    public sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public static readonly WindowManager Default = new WindowManager();

        public Display DefaultDisplay { get; } = new Display();
    }

    public sealed class Display : Java.Lang.Object
    {
        /// <summary>Pixels, portrait (a 720x1280 handheld).</summary>
        public int Width { get; set; } = 720;
        public int Height { get; set; } = 1280;
        public float Density { get; set; } = 2f;
    }
}
