/*
 * Holds a title plus either HTML text or a URL, turns them into a Xamarin.Forms web view source,
 * and derives the web view's visibility from the base busy and error state.
 */
using System;
using Xamarin.Forms;

namespace FensaZo.Shared.UI
{
    public class HtmlViewModel : ViewModelBase
    {

        private HtmlContentType _type;
        public HtmlContentType Type
        {
            get
            {
                return _type;
            }
            set
            {
                SetProperty(ref _type, value);
            }
        }
        private string _content;
        public string Content
        {
            get
            {
                return _content;
            }
            set
            {
                SetProperty(ref _content, value);
            }
        }

        public bool ShowWebView
        {
            get
            {
                // Computed from base state only, with no backing field.
                return IsNotBusy && !IsError;
            }
            set
            {
                // The assigned value is ignored; the setter only raises the change notification so
                // bindings re-read the getter.
                OnPropertyChanged("ShowWebView");
            }
        }

        public void RefreshWebViewVisibility()
        {
            // Assigning the property to itself goes through the setter, which notifies bindings
            // after IsNotBusy or IsError change.
            ShowWebView = ShowWebView;
        }

        public WebViewSource Source
        {
            get
            {
                // A new source object is built on each read from the current Type and Content.
                if (Type == HtmlContentType.HtmlString)
                {
                    return new HtmlWebViewSource { Html = Content };
                }
                else if (Type == HtmlContentType.Uri)
                {
                    return new UrlWebViewSource { Url = Content };
                }
                else
                {
                    // Any other content type yields a URL source with no Url set.
                    return new UrlWebViewSource { };
                }
            }
        }

        public HtmlViewModel(string title, HtmlContentType type, string content) : base(null)
        {
            this.Title = title;
            this.Type = type;
            this.Content = content;
        }
    }
}
