// Stands in for the macOS window's contents: the console commands that show and work the page on top (PLAN "Stand-ins"
// item 1): show, click, type, toggle, pick, select, browse, file, back, wait.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using Foundation;
using Genetic.Family.CLM3D;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.MacOS
{
    class ConsolePage
    {
        const int MaxRows = 200;
        List<Page> shown = new List<Page>();
        Dictionary<object, string> names = new Dictionary<object, string>();

        static System.IO.TextWriter Out
        {
            get { return ConsoleHost.Out; }
        }

        public void Execute(string command)
        {
            // The verb is the first word; rest is all after it, split again into name and arg, so
            // "type Email a b" gives name Email and text "a b", while click keeps the whole rest.
            var parts = command.Split(new[] { ' ' }, 2);
            var verb = parts[0];
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            var args = rest.Split(new[] { ' ' }, 2);
            var name = args[0];
            var arg = args.Length > 1 ? args[1] : "";
            switch (verb)
            {
                case "show":
                    Show();
                    break;
                case "click":
                    Click(rest);
                    break;
                case "type":
                    Type(name, arg);
                    break;
                case "toggle":
                    Toggle(name);
                    break;
                case "pick":
                    Pick(name, arg);
                    break;
                case "select":
                    Select(name, arg);
                    break;
                case "browse":
                    Browse(rest);
                    break;
                case "file":
                    Plugin.FilePicker.CrossFilePicker.Answers.Enqueue(rest);
                    break;
                case "back":
                    Back();
                    break;
                case "wait":
                    ConsoleHost.Pump(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)), false);
                    break;
                default:
                    Out.WriteLine("unknown command: " + verb);
                    break;
            }
        }

        /// <summary>
        /// Every page gets IsPlatformEnabled (else DisplayAlert never completes); the pages that leave or come on top get
        /// Disappearing and Appearing, as the window would send them.
        /// </summary>
        public void Refresh()
        {
            var main = Application.Current?.MainPage;
            if (main == null)
                return;
            Enable(main);
            foreach (var modal in main.Navigation.ModalStack)
                Enable(modal);
            var chain = Chain();
            var old = shown;
            shown = chain;
            // Pages leaving get Disappearing from the innermost out, then new pages get Appearing
            // from the outermost in.
            for (int i = old.Count - 1; i >= 0; i--)
                if (!chain.Contains(old[i]))
                    old[i].SendDisappearing();
            foreach (var p in chain)
                if (!old.Contains(p))
                    p.SendAppearing();
        }

        static void Enable(Page page)
        {
            if (!page.IsPlatformEnabled)
                page.IsPlatformEnabled = true;
            foreach (var child in ((IElementController)page).LogicalChildren.OfType<Page>())
                Enable(child);
        }

        static List<Page> Chain()
        {
            var chain = new List<Page>();
            var main = Application.Current?.MainPage;
            if (main == null)
                return chain;
            // Starts at the top modal page, or the main page, and follows each container's
            // CurrentPage downward.
            Page p = main.Navigation.ModalStack.LastOrDefault() ?? main;
            while (p != null)
            {
                chain.Add(p);
                p = (p as IPageContainer<Page>)?.CurrentPage;
            }
            return chain;
        }

        static Page Top()
        {
            return Chain().LastOrDefault();
        }

        // The visible elements of a page in tree order; lists, grids and pickers are not entered, but a grid's selected row
        // shows its template cells.
        IEnumerable<Element> Walk(Element e)
        {
            if (e is VisualElement ve && !ve.IsVisible)
                yield break;
            yield return e;
            if (e is SfDataGrid grid)
                foreach (var d in grid.SelectedCells.SelectMany(Walk).ToList())
                    yield return d;
            if (e is ItemsView<Cell> || e is ItemsView || e is SfDataGrid || e is Picker)
                yield break;
            foreach (var child in ((IElementController)e).LogicalChildren.ToList())
            {
                if (child is Page)
                    continue;
                foreach (var d in Walk(child))
                    yield return d;
            }
        }

        // x:Name of the elements, from the name scopes and from the fields of pages and custom views.
        void CollectNames(IEnumerable<Element> elements)
        {
            names = new Dictionary<object, string>();
            var values = typeof(NameScope).GetField("_values", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var e in elements)
            {
                if (NameScope.GetNameScope(e) is NameScope scope && values.GetValue(scope) is Dictionary<object, string> map)
                    foreach (var kv in map)
                        if (!names.ContainsKey(kv.Key))
                            names[kv.Key] = kv.Value;
                // Walks only types outside the Xamarin.Forms assembly; a name-scope name is kept
                // over a field name, since the first name found for an object stays.
                for (var t = e.GetType(); t != null && t.Assembly != typeof(Element).Assembly; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(BindableObject).IsAssignableFrom(f.FieldType) && !f.Name.Contains("<")
                            && f.GetValue(e) is object v && !names.ContainsKey(v))
                            names[v] = f.Name;
            }
        }

        List<Element> Elements(out Page top)
        {
            top = Top();
            var list = new List<Element>();
            if (top == null)
                return list;
            list.AddRange(Walk(top).Skip(1));
            CollectNames(new Element[] { top }.Concat(list));
            return list;
        }

        string NameOf(object e)
        {
            return names.TryGetValue(e, out var n) ? n : null;
        }

        static string Quote(string s)
        {
            return "\"" + (s ?? "").Replace("\r", "").Replace("\n", "\\n") + "\"";
        }

        static bool Tappable(Element e)
        {
            return e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
        }

        static IEnumerable<ToolbarItem> ToolbarItems()
        {
            return Chain().SelectMany(p => p.ToolbarItems);
        }

        void Show()
        {
            var elements = Elements(out var top);
            if (top == null)
            {
                Out.WriteLine("no page");
                return;
            }
            Out.WriteLine(top.GetType().Name + " " + Quote(top.Title));
            foreach (var e in elements)
            {
                var value = Describe(e);
                var tappable = Tappable(e);
                if (value == null && !tappable)
                    continue;
                var line = "  " + e.GetType().Name;
                var n = NameOf(e);
                if (n != null)
                    line += " [" + n + "]";
                if (!string.IsNullOrEmpty(value))
                    line += " " + value;
                if (e is VisualElement ve && !ve.IsEnabled)
                    line += " (disabled)";
                if (tappable)
                    line += " (tappable)";
                Out.WriteLine(line);
                foreach (var row in Rows(e))
                    Out.WriteLine("    " + row);
            }
            foreach (var item in ToolbarItems())
            {
                var n = NameOf(item);
                Out.WriteLine("  ToolbarItem" + (n != null ? " [" + n + "]" : "") + " " + Quote(item.Text) + (item.IsEnabled ? "" : " (disabled)"));
            }
        }

        // The text or value shown for an element; null for a container, which gets no line of its own.
        string Describe(Element e)
        {
            switch (e)
            {
                case Label l:
                    return Quote(l.FormattedText != null ? l.FormattedText.ToString() : l.Text);
                case Button b:
                    return Quote(b.Text);
                case ImageButton ib:
                    return ib.Source?.ToString() ?? "";
                case Entry en:
                    return Quote(en.IsPassword ? new string('*', (en.Text ?? "").Length) : en.Text)
                        + (string.IsNullOrEmpty(en.Text) && !string.IsNullOrEmpty(en.Placeholder) ? " placeholder " + Quote(en.Placeholder) : "");
                case InputView iv:
                    return Quote(iv.Text);
                case Switch s:
                    return s.IsToggled ? "on" : "off";
                case CheckBox c:
                    return c.IsChecked ? "checked" : "unchecked";
                case RadioButton r:
                    return Quote(r.Content?.ToString()) + (r.IsChecked ? " checked" : " unchecked");
                case Picker p:
                    return Quote(p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "")
                        + (string.IsNullOrEmpty(p.Title) ? "" : " title " + Quote(p.Title));
                case DatePicker d:
                    return d.Date.ToString("yyyy-MM-dd");
                case TimePicker t:
                    return t.Time.ToString();
                case Slider sl:
                    return sl.Value.ToString(CultureInfo.InvariantCulture);
                case Stepper st:
                    return st.Value.ToString(CultureInfo.InvariantCulture);
                case ProgressBar pb:
                    return Math.Round(pb.Progress * 100) + "%";
                case ActivityIndicator ai:
                    return ai.IsRunning ? "running" : null;
                case WebView w:
                    return w.Source is UrlWebViewSource u ? u.Url : w.Source is HtmlWebViewSource ? "html" : "";
                case Image i:
                    return NameOf(i) != null ? i.Source?.ToString() ?? "" : null;
                case SfDataGrid g:
                    return Count(g.VisibleRows) + " rows: " + string.Join(" | ", Columns(g));
                case ListView lv:
                    return Count(lv.ItemsSource) + " rows";
                case ItemsView iv:
                    return Count(iv.ItemsSource) + " rows";
                case Layout _:
                case BoxView _:
                    return null;
                case View _:
                    return NameOf(e) != null ? "" : null;
            }
            return null;
        }

        static int Count(IEnumerable items)
        {
            return items == null ? 0 : items.Cast<object>().Count();
        }

        // Numbered rows of pickers, lists and grids, at most MaxRows of them.
        IEnumerable<string> Rows(Element e)
        {
            var rows = new List<string>();
            int total = 0;
            switch (e)
            {
                case Picker p:
                    total = p.Items.Count;
                    for (int i = 0; i < total && i < MaxRows; i++)
                        rows.Add(i + ": " + p.Items[i] + (i == p.SelectedIndex ? " *" : ""));
                    break;
                case SfDataGrid g:
                    var columns = Columns(g);
                    total = g.VisibleRows.Count;
                    foreach (var row in g.VisibleRows.Take(MaxRows))
                        rows.Add(rows.Count + ": " + string.Join(" | ", columns.Select(c => Format(Value(row, c))))
                            + (row == g.SelectedItem ? " *" : ""));
                    break;
                case ListView lv:
                    var cells = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
                    total = cells.Count;
                    for (int i = 0; i < total && i < MaxRows; i++)
                        rows.Add(i + ": " + CellText(cells[i]) + (lv.SelectedItem != null && cells[i].BindingContext == lv.SelectedItem ? " *" : ""));
                    break;
                case ItemsView iv when iv.ItemsSource != null:
                    total = Count(iv.ItemsSource);
                    foreach (var item in iv.ItemsSource.Cast<object>().Take(MaxRows))
                        rows.Add(rows.Count + ": " + ItemText(iv, item) + (item == (iv as SelectableItemsView)?.SelectedItem ? " *" : ""));
                    break;
            }
            if (total > rows.Count)
                rows.Add("... " + (total - rows.Count) + " more");
            return rows;
        }

        // The grid's shown columns; with none declared, the rows' properties.
        static List<string> Columns(SfDataGrid grid)
        {
            var columns = grid.Columns.Where(c => !c.IsHidden).Select(c => c.MappingName).ToList();
            var first = grid.VisibleRows.FirstOrDefault();
            if (columns.Count == 0 && first != null)
                columns = first.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name).ToList();
            return columns;
        }

        static object Value(object row, string path)
        {
            // A dotted mapping such as "A.B" reads row.A.B; a missing property or a null along the
            // way gives null.
            foreach (var part in (path ?? "").Split('.'))
            {
                if (row == null)
                    return null;
                row = row.GetType().GetProperty(part)?.GetValue(row);
            }
            return row;
        }

        static string Format(object v)
        {
            return v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";
        }

        string CellText(Cell cell)
        {
            switch (cell)
            {
                case TextCell t:
                    return string.IsNullOrEmpty(t.Detail) ? t.Text : t.Text + " | " + t.Detail;
                case ViewCell v when v.View != null:
                    return ViewText(v.View);
            }
            return cell.BindingContext?.ToString();
        }

        string ItemText(ItemsView view, object item)
        {
            var template = view.ItemTemplate;
            if (template is DataTemplateSelector selector)
                template = selector.SelectTemplate(item, view);
            if (template?.CreateContent() is View content)
            {
                content.BindingContext = item;
                return ViewText(content);
            }
            return item?.ToString();
        }

        string ViewText(View view)
        {
            return string.Join(" | ", Walk(view).Where(x => x is Label || x is Button || x is InputView)
                .Select(x => Describe(x).Trim('"')).Where(s => s.Length > 0));
        }

        T Find<T>(string name, Func<T, string> text = null) where T : class
        {
            var elements = Elements(out _);
            var all = elements.OfType<T>().Concat(ToolbarItems().OfType<T>()).ToList();
            // Lookup order: x:Name, then exact text, then text ignoring case; the first match in
            // tree order wins, toolbar items last.
            var found = all.FirstOrDefault(e => NameOf(e) == name);
            if (found == null && text != null)
                found = all.FirstOrDefault(e => text(e) == name) ?? all.FirstOrDefault(e => string.Equals(text(e), name, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                Out.WriteLine("not found: " + name);
            return found;
        }

        static bool Enabled(object e, string name)
        {
            var enabled = e is VisualElement ve ? ve.IsEnabled : !(e is MenuItem mi) || mi.IsEnabled;
            if (!enabled)
                Out.WriteLine("disabled: " + name);
            return enabled;
        }

        // A button, an image button, a tappable element or a toolbar item, by x:Name or by text.
        void Click(string name)
        {
            var target = Find<Element>(name, ClickText);
            if (target == null || !Enabled(target, name))
                return;
            switch (target)
            {
                case ToolbarItem t:
                    ((IMenuItemController)t).Activate();
                    break;
                case Button _:
                case ImageButton _:
                    var b = (IButtonController)target;
                    // Raised directly on the control, with no rendering or hit test, in the order
                    // a real press gives: pressed, released, clicked.
                    b.SendPressed();
                    b.SendReleased();
                    b.SendClicked();
                    break;
                case View v when Tappable(v):
                    foreach (var tap in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        tap.SendTapped(v);
                    break;
                default:
                    Out.WriteLine("not clickable: " + name);
                    break;
            }
        }

        string ClickText(Element e)
        {
            switch (e)
            {
                case ToolbarItem t:
                    return t.Text;
                case Button b:
                    return b.Text;
                case View v when Tappable(v):
                    return Walk(v).OfType<Label>().Select(l => l.FormattedText?.ToString() ?? l.Text).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            }
            return null;
        }

        void Type(string name, string text)
        {
            var input = Find<InputView>(name, i => (i as Entry)?.Placeholder ?? (i as Editor)?.Placeholder ?? (i as SearchBar)?.Placeholder);
            if (input != null && Enabled(input, name))
                input.Text = text;
        }

        void Toggle(string name)
        {
            switch (Find<View>(name))
            {
                case Switch s when Enabled(s, name):
                    s.IsToggled = !s.IsToggled;
                    break;
                case CheckBox c when Enabled(c, name):
                    c.IsChecked = !c.IsChecked;
                    break;
                case RadioButton r when Enabled(r, name):
                    r.IsChecked = true;
                    break;
            }
        }

        void Pick(string name, string arg)
        {
            var picker = Find<Picker>(name);
            if (picker == null || !Enabled(picker, name))
                return;
            // Text first, then index: with items "A" and "B", "pick X 1" finds no item "1" and
            // selects index 1, "B".
            var index = picker.Items.IndexOf(arg);
            if (index < 0 && int.TryParse(arg, out var i) && i >= 0 && i < picker.Items.Count)
                index = i;
            if (index < 0)
                Out.WriteLine("no item: " + arg);
            else
                picker.SelectedIndex = index;
        }

        // A row of a list or grid, selected as a click would.
        void Select(string name, string arg)
        {
            var view = Find<View>(name);
            if (view == null || !Enabled(view, name))
                return;
            // A non-number throws, as does an out-of-range index for lists and collection views;
            // Loop prints the error.
            var index = int.Parse(arg, CultureInfo.InvariantCulture);
            switch (view)
            {
                case SfDataGrid g:
                    g.SelectRow(index);
                    break;
                case ListView lv:
                    var cells = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
                    lv.NotifyRowTapped(index, cells[index]);
                    break;
                case SelectableItemsView cv:
                    cv.SelectedItem = cv.ItemsSource.Cast<object>().ElementAt(index);
                    break;
                default:
                    Out.WriteLine("not a list: " + name);
                    break;
            }
        }

        void Back()
        {
            var main = Application.Current?.MainPage;
            if (main == null)
                return;
            if (main.Navigation.ModalStack.Count > 0)
                Observe(main.Navigation.PopModalAsync());
            else if (main.Navigation.NavigationStack.Count > 1)
                Observe(main.Navigation.PopAsync());
            else
                Out.WriteLine("nothing to go back to");
        }

        static void Observe(System.Threading.Tasks.Task task)
        {
            task.ContinueWith(t => ConsoleHost.PrintError(t.Exception), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Loads url in the page's WebView as a user would: fetched through the ALNOTRO_SITES mapping, redirects followed,
        /// cookies kept in NSHttpCookieStorage under the site's own host; the WebView then carries the site's own address.
        /// </summary>
        void Browse(string url)
        {
            var webView = Elements(out _).OfType<WebView>().FirstOrDefault();
            if (webView == null)
            {
                Out.WriteLine("no web view");
                return;
            }
            var own = url;
            HttpResponseMessage response = null;
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }))
            {
                // Redirects are followed by hand, at most 20 hops: each request goes to
                // Sites.Url(own) while cookies use own's host, and a Location is resolved against
                // the fetched address before Sites.Own gives the next own.
                for (int hop = 0; hop < 20; hop++)
                {
                    var target = new Uri(Sites.Url(own));
                    var ownUri = new Uri(own);
                    var request = new HttpRequestMessage(HttpMethod.Get, target);
                    var cookie = CookieHeader(ownUri.Host);
                    if (cookie.Length > 0)
                        request.Headers.Add("Cookie", cookie);
                    response = http.SendAsync(request).GetAwaiter().GetResult();
                    if (response.Headers.TryGetValues("Set-Cookie", out var setCookies))
                        foreach (var header in setCookies)
                            StoreCookie(ownUri.Host, header);
                    var code = (int)response.StatusCode;
                    // Stops at any non-3xx status or a 3xx without Location; after 20 redirects
                    // the last response is used as it is.
                    if (code < 300 || code >= 400 || response.Headers.Location == null)
                        break;
                    own = Sites.Own(new Uri(target, response.Headers.Location).ToString());
                }
            }
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            Out.WriteLine((int)response.StatusCode + " " + own);
            var title = Regex.Match(body, "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (title.Success)
                Out.WriteLine("title: " + WebUtility.HtmlDecode(title.Groups[1].Value.Trim()));
            // Script, style and title blocks are dropped whole, then every other tag becomes a
            // space; whitespace collapses and only 200 characters are printed.
            var text = Regex.Replace(Regex.Replace(body, "<(script|style|title)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", " ");
            text = Regex.Replace(WebUtility.HtmlDecode(text), "\\s+", " ").Trim();
            if (text.Length > 0)
                Out.WriteLine("text: " + (text.Length > 200 ? text.Substring(0, 200) + "..." : text));

            // Unlike a real WebView, nothing is rendered and no script runs; the view only gets
            // the new Source and its Navigating and Navigated events, Failure for a non-success
            // status.
            webView.Source = new UrlWebViewSource { Url = own };
            webView.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, webView.Source, own));
            webView.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, webView.Source, own,
                response.IsSuccessStatusCode ? WebNavigationResult.Success : WebNavigationResult.Failure));
        }

        static string CookieHeader(string host)
        {
            // A cookie matches when its domain, leading dot removed, equals the host or is a
            // parent of it: domain ".a.b" matches hosts "a.b" and "x.a.b"; path, expiry and secure
            // flag are not checked.
            return string.Join("; ", NSHttpCookieStorage.SharedStorage.Cookies
                .Where(c => c.Domain.TrimStart('.').Equals(host, StringComparison.OrdinalIgnoreCase)
                    || host.EndsWith("." + c.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase))
                .Select(c => c.Name + "=" + c.Value));
        }

        static void StoreCookie(string host, string header)
        {
            // Only name=value, Max-Age and Expires are read; the cookie is kept under the host it
            // came from, and Max-Age of 0 or less or a past Expires deletes it instead.
            var parts = header.Split(';');
            var eq = parts[0].IndexOf('=');
            if (eq <= 0)
                return;
            var cookie = new NSHttpCookie(host, parts[0].Substring(0, eq).Trim(), parts[0].Substring(eq + 1).Trim());
            var expired = false;
            foreach (var attr in parts.Skip(1).Select(p => p.Trim()))
            {
                if (attr.StartsWith("max-age=", StringComparison.OrdinalIgnoreCase) && int.TryParse(attr.Substring(8), out var age) && age <= 0)
                    expired = true;
                if (attr.StartsWith("expires=", StringComparison.OrdinalIgnoreCase)
                    && DateTime.TryParse(attr.Substring(8), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when)
                    && when < DateTime.UtcNow)
                    expired = true;
            }
            if (expired)
                NSHttpCookieStorage.SharedStorage.DeleteCookie(cookie);
            else
                NSHttpCookieStorage.SharedStorage.SetCookie(cookie);
        }
    }
}
