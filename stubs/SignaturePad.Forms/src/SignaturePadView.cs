// Stand-in for SignaturePad.Forms.SignaturePadView (package Xamarin.Controls.SignaturePad.Forms): keeps the strokes drawn
// on it (AddStroke is the pen of the stand-in device) and renders them into a real PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    /// <summary>
    /// This stub has only Png; the library's enum also has Jpeg.
    /// </summary>
    public enum SignatureImageFormat
    {
        Png
    }

    public class SignaturePadView : Grid
    {
        public static readonly BindableProperty CaptionTextProperty =
            BindableProperty.Create(nameof(CaptionText), typeof(string), typeof(SignaturePadView), "");

        public static readonly BindableProperty CaptionTextColorProperty =
            BindableProperty.Create(nameof(CaptionTextColor), typeof(Color), typeof(SignaturePadView), Color.Gray);

        public static readonly BindableProperty PromptTextProperty =
            BindableProperty.Create(nameof(PromptText), typeof(string), typeof(SignaturePadView), "");

        public static readonly BindableProperty PromptTextColorProperty =
            BindableProperty.Create(nameof(PromptTextColor), typeof(Color), typeof(SignaturePadView), Color.Gray);

        public static readonly BindableProperty ClearTextProperty =
            BindableProperty.Create(nameof(ClearText), typeof(string), typeof(SignaturePadView), "");

        public static readonly BindableProperty ClearTextColorProperty =
            BindableProperty.Create(nameof(ClearTextColor), typeof(Color), typeof(SignaturePadView), Color.Gray);

        public static readonly BindableProperty SignatureLineColorProperty =
            BindableProperty.Create(nameof(SignatureLineColor), typeof(Color), typeof(SignaturePadView), Color.Gray);

        public static readonly BindableProperty StrokeWidthProperty =
            BindableProperty.Create(nameof(StrokeWidth), typeof(float), typeof(SignaturePadView), 2f);

        public static readonly BindableProperty StrokeColorProperty =
            BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(SignaturePadView), Color.Black);

        public static readonly BindableProperty StrokeCompletedCommandProperty =
            BindableProperty.Create(nameof(StrokeCompletedCommand), typeof(ICommand), typeof(SignaturePadView), null);

        readonly object sync = new object();
        readonly List<Point[]> strokes = new List<Point[]>();

        public string CaptionText
        {
            get { return (string)GetValue(CaptionTextProperty); }
            set { SetValue(CaptionTextProperty, value); }
        }

        public Color CaptionTextColor
        {
            get { return (Color)GetValue(CaptionTextColorProperty); }
            set { SetValue(CaptionTextColorProperty, value); }
        }

        public string PromptText
        {
            get { return (string)GetValue(PromptTextProperty); }
            set { SetValue(PromptTextProperty, value); }
        }

        public Color PromptTextColor
        {
            get { return (Color)GetValue(PromptTextColorProperty); }
            set { SetValue(PromptTextColorProperty, value); }
        }

        public string ClearText
        {
            get { return (string)GetValue(ClearTextProperty); }
            set { SetValue(ClearTextProperty, value); }
        }

        public Color ClearTextColor
        {
            get { return (Color)GetValue(ClearTextColorProperty); }
            set { SetValue(ClearTextColorProperty, value); }
        }

        public Color SignatureLineColor
        {
            get { return (Color)GetValue(SignatureLineColorProperty); }
            set { SetValue(SignatureLineColorProperty, value); }
        }

        public float StrokeWidth
        {
            get { return (float)GetValue(StrokeWidthProperty); }
            set { SetValue(StrokeWidthProperty, value); }
        }

        public Color StrokeColor
        {
            get { return (Color)GetValue(StrokeColorProperty); }
            set { SetValue(StrokeColorProperty, value); }
        }

        public ICommand StrokeCompletedCommand
        {
            get { return (ICommand)GetValue(StrokeCompletedCommandProperty); }
            set { SetValue(StrokeCompletedCommandProperty, value); }
        }

        /// <summary>The strokes drawn so far, each a list of points in view units.</summary>
        public IEnumerable<IEnumerable<Point>> Strokes
        {
            get
            {
                lock (sync)
                    return strokes.Select(s => (IEnumerable<Point>)s.ToArray()).ToList();
            }
        }

        public bool IsBlank
        {
            get
            {
                lock (sync)
                    return strokes.Count == 0;
            }
        }

        /// <summary>
        /// The pen: draws one stroke through the points (pen down at the first, up at the last),
        /// then runs StrokeCompletedCommand as lifting the pen does.
        /// </summary>
        public void AddStroke(IEnumerable<Point> points)
        {
            var stroke = points.ToArray();
            if (stroke.Length == 0)
                return;
            lock (sync)
                strokes.Add(stroke);
            // Only the command runs when a stroke is completed; the library also raises a
            // StrokeCompleted event, which this stub does not have.
            var command = StrokeCompletedCommand;
            if (command != null && command.CanExecute(null))
                command.Execute(null);
        }

        public void Clear()
        {
            lock (sync)
                strokes.Clear();
        }

        /// <summary>
        /// The strokes as an image cropped to the signature, in StrokeColor on the background
        /// colour (transparent when none is set); null when the pad is blank.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format)
        {
            List<Point[]> copy;
            lock (sync)
                copy = strokes.Select(s => s.ToArray()).ToList();
            if (copy.Count == 0)
                return Task.FromResult<Stream>(null);

            var width = Math.Max(1f, StrokeWidth);
            var stroke = StrokeColor == Color.Default ? Color.Black : StrokeColor;
            var background = BackgroundColor == Color.Default ? Color.Transparent : BackgroundColor;
            return Task.Run(() => (Stream)new MemoryStream(StrokeRenderer.RenderPng(copy, width, stroke, background)));
        }
    }
}
