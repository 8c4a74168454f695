// Stand-in for the handheld's display: reads what is on screen from the app's Forms pages (the page
// on top, its title and toolbar items, each visible element with its AutomationId, type and text),
// the native views of pages that have them (the camera page), the open dialogs and popups. Each
// element is a Node that can be found by AutomationId or text, and tapped where a user could tap it.
// A web view shows its address, or the text of its HTML; an image given as bytes its PNG size.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace AndroidDevice
{
    /// <summary>
    /// Reads the shown screen as text plus a list of Nodes that can be found by AutomationId or
    /// text and tapped or long-pressed. Read resolves the top page (the last modal page, else the
    /// main page) down through navigation, flyout and tab pages, then prints a title line, the tab
    /// and toolbar lines, the native views of a page found in the renderer map, and the Forms
    /// content walked recursively. Dialogs, UserDialogs, the loading text and popups are read
    /// before the page, so their Nodes come first, but their text is appended after the page. While
    /// each popup is read, the sb field is swapped for a fresh builder and then restored. Read
    /// never clears sb or Nodes, so each reading needs a new ScreenReader.
    /// </summary>
    internal sealed class ScreenReader
    {
        private const int MaxRows = 40;

        public sealed class Node
        {
            public object Element;
            public string AutomationId;
            public List<string> Texts = new List<string>();
            public Action Tap;
            public Action LongPress;
        }

        private readonly IDictionary<Page, IVisualElementRenderer> renderers;
        private StringBuilder sb = new StringBuilder();

        public ScreenReader(IDictionary<Page, IVisualElementRenderer> renderers)
        {
            this.renderers = renderers;
        }

        /// <summary>The elements read, topmost layer (dialog, popup) first.</summary>
        public List<Node> Nodes { get; } = new List<Node>();

        /// <summary>The page shown: the top modal page, else the main page, down through navigation and tabs.</summary>
        public static Page TopPage()
        {
            var main = Application.Current?.MainPage;
            if (main == null)
            {
                return null;
            }
            var page = main.Navigation.ModalStack.LastOrDefault() ?? main;
            return Resolve(page, null);
        }

        private static Page Resolve(Page page, List<Page> chain)
        {
            chain?.Add(page);
            if (page is NavigationPage)
            {
                var current = ((NavigationPage)page).CurrentPage;
                return current == null ? page : Resolve(current, chain);
            }
            if (page is FlyoutPage)
            {
                var flyout = (FlyoutPage)page;
                return Resolve(flyout.IsPresented ? flyout.Flyout : flyout.Detail, chain);
            }
            if (page is MultiPage<Page>)
            {
                var current = ((MultiPage<Page>)page).CurrentPage;
                return current == null ? page : Resolve(current, chain);
            }
            if (page is CarouselPage)
            {
                var current = ((CarouselPage)page).CurrentPage;
                return current == null ? page : Resolve(current, chain);
            }
            return page;
        }

        /// <summary>The page is still somewhere in the app's navigation or modal stacks.</summary>
        public static bool IsInStacks(Page page)
        {
            var main = Application.Current?.MainPage;
            if (main == null)
            {
                return false;
            }
            var roots = new List<Page> { main };
            roots.AddRange(main.Navigation.ModalStack);
            return roots.Any(r => Contains(r, page));
        }

        private static bool Contains(Page root, Page page)
        {
            if (root == page)
            {
                return true;
            }
            if (root is NavigationPage)
            {
                return root.Navigation.NavigationStack.Any(p => Contains(p, page));
            }
            if (root is FlyoutPage)
            {
                return Contains(((FlyoutPage)root).Flyout, page) || Contains(((FlyoutPage)root).Detail, page);
            }
            if (root is MultiPage<Page>)
            {
                return ((MultiPage<Page>)root).Children.Any(p => Contains(p, page));
            }
            return false;
        }

        public string Read()
        {
            var main = Application.Current?.MainPage;
            if (main == null)
            {
                sb.AppendLine("== (no page) ==");
                return sb.ToString();
            }

            var chain = new List<Page>();
            var modal = main.Navigation.ModalStack.LastOrDefault();
            var top = Resolve(modal ?? main, chain);

            // dialogs and popups lie over the page: they come first among the nodes
            var layers = new StringBuilder();
            ReadDialogs(layers);
            ReadPopups(layers);

            sb.Append("== ").Append(top.GetType().Name);
            if (!string.IsNullOrEmpty(top.Title))
            {
                sb.Append(" \"").Append(top.Title).Append('"');
            }
            if (modal != null)
            {
                sb.Append(" (modal)");
            }
            if (top.IsBusy)
            {
                sb.Append(" (busy)");
            }
            sb.AppendLine(" ==");

            var tabs = chain.OfType<MultiPage<Page>>().FirstOrDefault();
            if (tabs != null)
            {
                sb.Append("tabs:");
                foreach (var child in tabs.Children)
                {
                    var node = AddNode(child, child.AutomationId, child.Title);
                    var multi = tabs;
                    var c = child;
                    node.Tap = () => multi.CurrentPage = c;
                    sb.Append(' ').Append(child == tabs.CurrentPage ? "[*" : "[").Append(child.Title).Append(']');
                }
                sb.AppendLine();
            }

            var items = chain.SelectMany(p => p.ToolbarItems).Distinct().ToList();
            if (items.Count > 0)
            {
                sb.Append("toolbar:");
                foreach (var item in items)
                {
                    string label = !string.IsNullOrEmpty(item.Text) ? item.Text : FileName(item.IconImageSource);
                    var node = AddNode(item, item.AutomationId, item.Text, FileName(item.IconImageSource));
                    var i = item;
                    if (item.IsEnabled)
                    {
                        node.Tap = () => ((IMenuItemController)i).Activate();
                    }
                    sb.Append(" [").Append(label);
                    if (!string.IsNullOrEmpty(item.AutomationId))
                    {
                        sb.Append(" #").Append(item.AutomationId);
                    }
                    if (!item.IsEnabled)
                    {
                        sb.Append(" (disabled)");
                    }
                    sb.Append(']');
                }
                sb.AppendLine();
            }

            // native views of a page with its own renderer
            IVisualElementRenderer renderer;
            if (renderers.TryGetValue(top, out renderer))
            {
                ReadNative(renderer.View, 1);
            }
            if (top is ContentPage)
            {
                Walk(((ContentPage)top).Content, 1, null);
            }

            sb.Append(layers);
            return sb.ToString();
        }

        private void ReadDialogs(StringBuilder layers)
        {
            foreach (var dialog in Dialogs.Current.Reverse())
            {
                layers.Append("dialog (").Append(dialog.Kind).Append("): ");
                AppendQuoted(layers, dialog.Title);
                if (!string.IsNullOrEmpty(dialog.Message))
                {
                    layers.Append(" — ");
                    AppendQuoted(layers, dialog.Message);
                }
                if (dialog.Kind == DialogKind.Prompt && !string.IsNullOrEmpty(dialog.Placeholder))
                {
                    layers.Append(" placeholder=\"").Append(dialog.Placeholder).Append('"');
                }
                layers.Append(" [").Append(string.Join(" | ", dialog.Buttons)).AppendLine("]");
            }
            foreach (var dialog in Acr.UserDialogs.UserDialogs.Open.Reverse())
            {
                layers.Append("dialog (UserDialogs ").Append(dialog.Kind).Append("): ");
                AppendQuoted(layers, dialog.Title);
                if (!string.IsNullOrEmpty(dialog.Message))
                {
                    layers.Append(" — ");
                    AppendQuoted(layers, dialog.Message);
                }
                layers.Append(" [").Append(string.Join(" | ", dialog.Buttons)).AppendLine("]");
            }
            string loading = Acr.UserDialogs.UserDialogs.Loading;
            if (loading != null)
            {
                layers.Append("loading: \"").Append(loading).AppendLine("\"");
            }
        }

        private void ReadPopups(StringBuilder layers)
        {
            var stack = Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack;
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                var popup = stack[i];
                layers.Append("popup: ").Append(popup.GetType().Name);
                if (!string.IsNullOrEmpty(popup.Title))
                {
                    layers.Append(" \"").Append(popup.Title).Append('"');
                }
                layers.AppendLine();
                var saved = sb;
                sb = new StringBuilder();
                Walk(popup.Content, 1, null);
                layers.Append(sb);
                sb = saved;
            }
        }

        private void ReadNative(AView view, int depth)
        {
            if (view.Visibility != Android.Views.ViewStates.Visible)
            {
                return;
            }
            if (view.Id != 0)
            {
                string id = view.Resources.GetResourceEntryName(view.Id);
                string text = (view as Android.Widget.TextView)?.Text;
                var node = AddNode(view, id, text);
                if (view.Enabled && !(view is Android.Views.TextureView))
                {
                    var v = view;
                    node.Tap = () => v.PerformClick();
                }
                Line(depth, "native " + view.GetType().Name, id, text, view is Android.Views.TextureView ? "camera preview" : (view.Enabled ? null : "disabled"));
            }
            var group = view as AViewGroup;
            if (group != null)
            {
                for (int i = 0; i < group.ChildCount; i++)
                {
                    ReadNative(group.GetChildAt(i), depth);
                }
            }
        }

        /// <summary>
        /// Reads a visible element and its children; <paramref name="inheritedTap"/> is what tapping
        /// inside it does (a tap recognizer or list row around it).
        /// </summary>
        private void Walk(Element element, int depth, Action inheritedTap)
        {
            if (element == null)
            {
                return;
            }
            var visual = element as VisualElement;
            if (visual != null && !visual.IsVisible)
            {
                return;
            }

            Action tap = inheritedTap;
            var view = element as View;
            if (view != null && visual.IsEnabled)
            {
                var recognizer = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (recognizer != null)
                {
                    var v = view;
                    tap = () =>
                    {
                        if (recognizer.Command == null || recognizer.Command.CanExecute(recognizer.CommandParameter))
                        {
                            recognizer.SendTapped(v);
                        }
                    };
                }
            }

            string notes = visual != null && !visual.IsEnabled ? "disabled" : null;
            switch (element)
            {
                case Label label:
                    {
                        string text = label.FormattedText != null ? label.FormattedText.ToString() : label.Text;
                        if (!string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(label.AutomationId))
                        {
                            Leaf(label, depth, "Label", text, tap, notes);
                        }
                        return;
                    }
                case Button button:
                    {
                        var node = Leaf(button, depth, button.GetType().Name, button.Text, null, notes, FileName(button.ImageSource));
                        if (button.IsEnabled)
                        {
                            node.Tap = () => ((IButtonController)button).SendClicked();
                        }
                        return;
                    }
                case ImageButton imageButton:
                    {
                        var node = Leaf(imageButton, depth, "ImageButton", null, null, notes, FileName(imageButton.Source));
                        if (imageButton.IsEnabled)
                        {
                            node.Tap = () => ((IButtonController)imageButton).SendClicked();
                        }
                        return;
                    }
                case Entry entry:
                    {
                        string text = entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? new string('•', entry.Text.Length) : entry.Text;
                        var extra = new List<string>();
                        if (entry.IsPassword)
                        {
                            extra.Add("password");
                        }
                        if (!string.IsNullOrEmpty(entry.Placeholder))
                        {
                            extra.Add("placeholder \"" + entry.Placeholder + "\"");
                        }
                        if (notes != null)
                        {
                            extra.Add(notes);
                        }
                        var node = Leaf(entry, depth, entry.GetType().Name, text ?? string.Empty, null, string.Join(", ", extra));
                        node.Texts.Add(entry.Placeholder);
                        EntryIcon(entry, depth + 1);
                        return;
                    }
                case Editor editor:
                    {
                        var node = Leaf(editor, depth, editor.GetType().Name, editor.Text ?? string.Empty, null,
                            Join(string.IsNullOrEmpty(editor.Placeholder) ? null : "placeholder \"" + editor.Placeholder + "\"", notes));
                        node.Texts.Add(editor.Placeholder);
                        return;
                    }
                case SearchBar search:
                    {
                        var node = Leaf(search, depth, "SearchBar", search.Text ?? string.Empty, null,
                            Join(string.IsNullOrEmpty(search.Placeholder) ? null : "placeholder \"" + search.Placeholder + "\"", notes));
                        node.Texts.Add(search.Placeholder);
                        return;
                    }
                case Switch toggle:
                    {
                        var node = Leaf(toggle, depth, "Switch", toggle.IsToggled ? "on" : "off", null, notes);
                        if (toggle.IsEnabled)
                        {
                            node.Tap = () => toggle.IsToggled = !toggle.IsToggled;
                        }
                        return;
                    }
                case CheckBox check:
                    {
                        var node = Leaf(check, depth, "CheckBox", check.IsChecked ? "checked" : "unchecked", null, notes);
                        if (check.IsEnabled)
                        {
                            node.Tap = () => check.IsChecked = !check.IsChecked;
                        }
                        return;
                    }
                case Picker picker:
                    {
                        string selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : string.Empty;
                        var node = Leaf(picker, depth, "Picker", selected, null, Join(string.IsNullOrEmpty(picker.Title) ? null : "title \"" + picker.Title + "\"", notes));
                        node.Texts.Add(picker.Title);
                        if (picker.IsEnabled)
                        {
                            // An empty tap only marks the picker as tappable: it opens nothing and
                            // selects nothing. On Android, tapping a Xamarin.Forms Picker opens a
                            // dialog listing its items.
                            node.Tap = () => { };
                        }
                        return;
                    }
                case DatePicker date:
                    // No tap is set, so a date picker cannot be opened or changed by tapping here.
                    // On Android, tapping a Xamarin.Forms DatePicker opens a date dialog.
                    Leaf(date, depth, "DatePicker", date.Date.ToString(date.Format ?? "d"), null, notes);
                    return;
                case Image image:
                    {
                        string source = FileName(image.Source);
                        Action longPress = null;
                        // an image with a renderer of the app's own (PbImage) takes the tap as a touch on that renderer's view
                        if (visual.IsEnabled && Registrar.Registered.GetHandlerTypeForObject(image) != Registrar.Registered.GetHandlerType(typeof(Image)))
                        {
                            var inner = tap;
                            tap = () =>
                            {
                                Touch(image);
                                inner?.Invoke();
                            };
                            longPress = () => Touch(image, LongPressHold);
                        }
                        // a picture given as bytes (a photo or signature the app shows) is listed too
                        if (tap != null || !string.IsNullOrEmpty(image.AutomationId) || image.Source is StreamImageSource)
                        {
                            Leaf(image, depth, image.GetType().Name, null, tap, notes, source).LongPress = longPress;
                        }
                        return;
                    }
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        Leaf(indicator, depth, "ActivityIndicator", null, null, "running");
                    }
                    return;
                case WebView web:
                    Leaf(web, depth, "WebView", WebText(web.Source), null, web.Source is UrlWebViewSource ? "url" : "html");
                    return;
                case ProgressBar progress:
                    Leaf(progress, depth, "ProgressBar", ((int)Math.Round(progress.Progress * 100)) + "%", null, null);
                    return;
                case ZXing.Net.Mobile.Forms.ZXingScannerView scanner:
                    Leaf(scanner, depth, "ZXingScannerView", null, null, scanner.IsScanning ? "camera on, scanning" : "camera off");
                    return;
                case SignaturePad.Forms.SignaturePadView pad:
                    {
                        var node = Leaf(pad, depth, "SignaturePadView", null, null, pad.IsBlank ? "blank" : pad.Strokes.Count() + " strokes");
                        node.Texts.Add("SignaturePadView");
                        break;
                    }
                case ListView list:
                    ReadList(list, depth, notes);
                    return;
                case CarouselView.FormsPlugin.Abstractions.CarouselViewControl carousel:
                    ReadCarousel(carousel, depth);
                    return;
                case ItemsView items:
                    ReadItems(items, depth);
                    return;
            }

            if (tap != null && tap != inheritedTap)
            {
                // a tappable layout: its own line, with the texts inside it
                var texts = new List<string>();
                CollectTexts(element, texts);
                var node = Leaf(element, depth, element.GetType().Name, string.Join(" | ", texts), tap, Join("tappable", notes));
                depth++;
            }
            else if (!string.IsNullOrEmpty(element.AutomationId) && element is Layout)
            {
                AddNode(element, element.AutomationId);
            }

            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Walk(child, depth, tap);
            }
        }

        /// <summary>A web view's address, or the text of its HTML without tags (the first 300 characters).</summary>
        private static string WebText(WebViewSource source)
        {
            if (source is UrlWebViewSource)
            {
                return ((UrlWebViewSource)source).Url;
            }
            string html = (source as HtmlWebViewSource)?.Html ?? string.Empty;
            html = System.Text.RegularExpressions.Regex.Replace(html, "<(head|script|style)[^>]*>.*?</\\1>", " ", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            string text = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(html, "<[^>]*>", " "));
            text = System.Text.RegularExpressions.Regex.Replace(text, "\\s+", " ").Trim();
            return text.Length > 300 ? text.Substring(0, 300) + "…" : text;
        }

        private void ReadList(ListView list, int depth, string notes)
        {
            Line(depth, list.GetType().Name, list.AutomationId, null, notes);
            AddNode(list, list.AutomationId);
            if (list.Header is View)
            {
                Walk((View)list.Header, depth + 1, null);
            }
            var templated = (ITemplatedItemsList<Cell>)list.TemplatedItems;
            int rows = 0;
            if (list.IsGroupingEnabled)
            {
                for (int g = 0; g < templated.Count && rows < MaxRows; g++)
                {
                    var group = templated.GetGroup(g);
                    var header = group.HeaderContent;
                    if (header != null)
                    {
                        ReadCell(header, depth + 1, null, "group");
                    }
                    for (int i = 0; i < group.Count && rows < MaxRows; i++, rows++)
                    {
                        var cell = group[i];
                        int gi = g, ii = i;
                        ReadCell(cell, depth + 1, () => list.NotifyRowTapped(gi, ii, cell), null);
                    }
                }
            }
            else
            {
                for (int i = 0; i < templated.Count && rows < MaxRows; i++, rows++)
                {
                    var cell = templated[i];
                    int ii = i;
                    ReadCell(cell, depth + 1, () => list.NotifyRowTapped(ii, cell), list.SelectedItem != null && list.SelectedItem == cell.BindingContext ? "selected" : null);
                }
            }
            int total = Count(list.ItemsSource);
            if (total > rows && !list.IsGroupingEnabled)
            {
                Line(depth + 1, "… " + (total - rows) + " more rows", null, null, null);
            }
            if (list.Footer is View)
            {
                Walk((View)list.Footer, depth + 1, null);
            }
        }

        private void ReadCell(Cell cell, int depth, Action tap, string notes)
        {
            if (cell is null)
            {
                return;
            }
            if (!cell.IsEnabled)
            {
                tap = null;
                notes = Join(notes, "disabled");
            }
            switch (cell)
            {
                case TextCell text:
                    {
                        var node = Leaf(cell, depth, "row " + cell.GetType().Name, text.Text, tap, Join(string.IsNullOrEmpty(text.Detail) ? null : "detail \"" + text.Detail + "\"", notes));
                        node.Texts.Add(text.Detail);
                        return;
                    }
                case SwitchCell sw:
                    {
                        var node = Leaf(cell, depth, "row SwitchCell", sw.Text, null, Join(sw.On ? "on" : "off", notes));
                        node.Tap = () => sw.On = !sw.On;
                        return;
                    }
                case EntryCell entry:
                    Leaf(cell, depth, "row EntryCell", entry.Label, null, Join("\"" + entry.Text + "\"", notes));
                    return;
                case ViewCell viewCell:
                    {
                        var texts = new List<string>();
                        CollectTexts(viewCell.View, texts);
                        Leaf(cell, depth, "row", string.Join(" | ", texts), tap, notes);
                        Walk(viewCell.View, depth + 1, tap);
                        return;
                    }
            }
        }

        private void ReadItems(ItemsView items, int depth)
        {
            Line(depth, items.GetType().Name, items.AutomationId, null, null);
            AddNode(items, items.AutomationId);
            int rows = 0;
            foreach (var item in items.ItemsSource ?? new object[0])
            {
                if (rows++ >= MaxRows)
                {
                    break;
                }
                var content = Create(items.ItemTemplate, item, items);
                Action tap = null;
                var selectable = items as SelectableItemsView;
                if (selectable != null && selectable.SelectionMode != SelectionMode.None)
                {
                    var it = item;
                    tap = () => selectable.SelectedItem = it;
                }
                if (content == null)
                {
                    Leaf(item, depth + 1, "item", item?.ToString(), tap, null);
                    continue;
                }
                var texts = new List<string>();
                CollectTexts(content, texts);
                Leaf(item, depth + 1, "item", string.Join(" | ", texts), tap, null);
                Walk(content, depth + 2, tap);
            }
        }

        private void ReadCarousel(CarouselView.FormsPlugin.Abstractions.CarouselViewControl carousel, int depth)
        {
            var list = (carousel.ItemsSource ?? new object[0]).Cast<object>().ToList();
            Line(depth, "CarouselViewControl", carousel.AutomationId, null, list.Count == 0 ? "empty" : "page " + (carousel.Position + 1) + " of " + list.Count);
            AddNode(carousel, carousel.AutomationId);
            if (carousel.Position >= 0 && carousel.Position < list.Count)
            {
                var content = Create(carousel.ItemTemplate, list[carousel.Position], carousel);
                Walk(content, depth + 1, null);
            }
        }

        private static View Create(DataTemplate template, object item, BindableObject container)
        {
            if (template == null)
            {
                return null;
            }
            var selector = template as DataTemplateSelector;
            if (selector != null)
            {
                template = selector.SelectTemplate(item, container);
            }
            var content = template.CreateContent();
            var view = content as View ?? (content as ViewCell)?.View;
            if (view != null)
            {
                view.BindingContext = item;
            }
            return view;
        }

        private static void CollectTexts(Element element, List<string> texts)
        {
            var visual = element as VisualElement;
            if (element == null || (visual != null && !visual.IsVisible))
            {
                return;
            }
            var label = element as Label;
            if (label != null)
            {
                string text = label.FormattedText != null ? label.FormattedText.ToString() : label.Text;
                if (!string.IsNullOrEmpty(text))
                {
                    texts.Add(text);
                }
                return;
            }
            var button = element as Button;
            if (button != null && !string.IsNullOrEmpty(button.Text))
            {
                texts.Add(button.Text);
                return;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                CollectTexts(child, texts);
            }
        }

        private static int Count(IEnumerable items)
        {
            if (items == null)
            {
                return 0;
            }
            var collection = items as ICollection;
            return collection != null ? collection.Count : items.Cast<object>().Count();
        }

        private Node AddNode(object element, string automationId, params string[] texts)
        {
            var node = new Node { Element = element, AutomationId = string.IsNullOrEmpty(automationId) ? null : automationId };
            node.Texts.AddRange(texts.Where(t => !string.IsNullOrEmpty(t)));
            Nodes.Add(node);
            return node;
        }

        private Node Leaf(object element, int depth, string type, string text, Action tap, string notes, string source = null)
        {
            string automationId = (element as Element)?.AutomationId;
            var node = AddNode(element, automationId, text, source);
            node.Tap = tap;
            Line(depth, type, automationId, text, Join(source == null ? null : "image " + source, notes));
            return node;
        }

        private void Line(int depth, string type, string automationId, string text, string notes)
        {
            sb.Append(new string(' ', depth * 2)).Append(type);
            if (!string.IsNullOrEmpty(automationId))
            {
                sb.Append(" #").Append(automationId);
            }
            if (text != null)
            {
                sb.Append(' ');
                AppendQuoted(sb, text);
            }
            if (!string.IsNullOrEmpty(notes))
            {
                sb.Append(" (").Append(notes).Append(')');
            }
            sb.AppendLine();
        }

        private static void AppendQuoted(StringBuilder builder, string text)
        {
            builder.Append('"').Append((text ?? string.Empty).Replace("\r", "").Replace("\n", "\\n")).Append('"');
        }

        private static string Join(params string[] parts)
        {
            var list = parts.Where(p => !string.IsNullOrEmpty(p)).ToList();
            return list.Count == 0 ? null : string.Join(", ", list);
        }

        private static readonly ConditionalWeakTable<Entry, EntryRenderer> entryRenderers = new ConditionalWeakTable<Entry, EntryRenderer>();

        /// <summary>
        /// The icon that an entry's renderer of the app's own (PbEntry) draws beside its text, listed
        /// under the entry by its drawable's name; a tap is a touch on it in that renderer's view.
        /// </summary>
        private void EntryIcon(Entry entry, int depth)
        {
            if (Registrar.Registered.GetHandlerTypeForObject(entry) == Registrar.Registered.GetHandlerType(typeof(Entry)))
            {
                return;
            }
            var control = entryRenderers.GetValue(entry, e => (EntryRenderer)Platform.CreateRendererWithContext(e, Forms.Context)).Control;
            var images = control.GetCompoundDrawables();
            bool left = images[0] != null;
            if (!left && images[2] == null)
            {
                return;
            }
            string name = (left ? images[0] : images[2]).ResourceName;
            float x = left ? control.TotalPaddingLeft / 2f : control.Width - control.TotalPaddingRight / 2f;
            var node = AddNode(entry, null, name);
            if (entry.IsEnabled)
            {
                node.Tap = () =>
                {
                    control.DispatchTouchEvent(Android.Views.MotionEvent.Obtain(0, 0, Android.Views.MotionEventActions.Down, x, 0, 0));
                    control.DispatchTouchEvent(Android.Views.MotionEvent.Obtain(0, 80, Android.Views.MotionEventActions.Up, x, 0, 0));
                };
            }
            Line(depth, "icon", null, null, "image " + name + (left ? ", left" : ", right"));
        }

        /// <summary>Longer than Android's long-press timeout (500 ms).</summary>
        private const int LongPressHold = 600;

        /// <summary>
        /// A finger down and up on the native view of the element's own renderer; held for
        /// <paramref name="hold"/> ms, while the main looper runs on.
        /// </summary>
        private static void Touch(VisualElement element, int hold = 80)
        {
            var renderer = Platform.CreateRendererWithContext(element, Forms.Context);
            long now = 0;
            renderer.View.DispatchTouchEvent(Android.Views.MotionEvent.Obtain(now, now, Android.Views.MotionEventActions.Down, 0, 0, 0));
            if (hold > 80)
            {
                Android.OS.Looper.MainLooper.RunFor(TimeSpan.FromMilliseconds(hold));
            }
            renderer.View.DispatchTouchEvent(Android.Views.MotionEvent.Obtain(now, now + hold, Android.Views.MotionEventActions.Up, 0, 0, 0));
        }

        private static string FileName(ImageSource source)
        {
            var file = source as FileImageSource;
            if (file == null && source is StreamImageSource)
            {
                return StreamImage((StreamImageSource)source);
            }
            return file?.File;
        }

        /// <summary>An image given as bytes: "png WIDTHxHEIGHT" (from the PNG header), else its size in bytes.</summary>
        private static string StreamImage(StreamImageSource source)
        {
            try
            {
                using (var stream = source.Stream(System.Threading.CancellationToken.None).GetAwaiter().GetResult())
                using (var copy = new System.IO.MemoryStream())
                {
                    stream.CopyTo(copy);
                    byte[] b = copy.ToArray();
                    if (b.Length >= 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
                    {
                        int width = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                        int height = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                        return "png " + width + "x" + height;
                    }
                    return b.Length + " bytes";
                }
            }
            catch (Exception)
            {
                return "unreadable";
            }
        }
    }
}
