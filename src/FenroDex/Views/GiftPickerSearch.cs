using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenroDex.Models;

namespace FenroDex.Views;

/// <summary>
/// Adds a filter box to gift picker ComboBoxes through an attached behaviour, hooked on every
/// ComboBox's Loaded event.
///
/// While text is typed, the template's item list is hidden and a ListBox of the currently
/// matching gifts is shown in its place; with the box empty the plain, unfiltered list is back.
/// Keyboard navigation (Up/Down/Enter/Tab/Esc) runs on that ListBox while focus stays in the box.
/// </summary>
internal static class GiftPickerSearch
{
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached(
            "GiftSearchHooked", typeof(bool), typeof(GiftPickerSearch));

    private static readonly DependencyProperty PartsProperty =
        DependencyProperty.RegisterAttached(
            "GiftSearchParts", typeof(Parts), typeof(GiftPickerSearch));

    /// <summary>Each ComboBox's search row, box and result list — looked up once per combo, on first open.</summary>
    private sealed class Parts
    {
        public required FrameworkElement Row;
        public required FrameworkElement Hint;
        public required FrameworkElement Scroll;
        public required TextBox Box;
        public required TextBlock Empty;
        public required ListBox Results;
    }

    /// <summary>
    /// Call this once at startup. Combos that have already loaded by then are not hooked.
    /// </summary>
    public static void Register() =>
        EventManager.RegisterClassHandler(typeof(ComboBox),
            FrameworkElement.LoadedEvent, new RoutedEventHandler(OnComboLoaded));

    private static void OnComboLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again each time the combo re-enters the visual tree; the flag keeps the
        // open and close handlers from stacking.
        if (sender is not ComboBox cb || (cb.GetValue(HookedProperty) is true)) return;
        cb.SetValue(HookedProperty, true);
        cb.DropDownOpened += OnOpened;
        cb.DropDownClosed += OnClosed;
    }

    /// <summary>The combo's <see cref="GiftCatalogItem"/> list, through the collection view it sits behind.</summary>
    private static IEnumerable<GiftCatalogItem>? GiftsOf(ComboBox cb) =>
        ((cb.ItemsSource as ICollectionView)?.SourceCollection ?? cb.ItemsSource) as IEnumerable<GiftCatalogItem>;

    /// <summary>
    /// The search parts, found by name in the combo's template on first open and then kept on the
    /// combo. A template without them gets no search. The result items take the application's
    /// ListBoxItem style, with the "PadInput" padding when that resource exists.
    /// </summary>
    private static Parts? PartsOf(ComboBox cb)
    {
        if (cb.GetValue(PartsProperty) is Parts existing) return existing;
        // The template is applied first so FindName can see its named parts on the very first
        // open.
        cb.ApplyTemplate();
        var template = cb.Template;
        // Nothing is cached when a part is missing, so the lookup is retried on every open.
        if (template?.FindName("PART_GiftSearchRow", cb) is not FrameworkElement row) return null;
        if (template.FindName("PART_GiftSearchBox", cb) is not TextBox box) return null;
        if (template.FindName("PART_GiftSearchHint", cb) is not FrameworkElement hint) return null;
        if (template.FindName("PART_GiftSearchEmpty", cb) is not TextBlock empty) return null;
        if (template.FindName("PART_GiftSearchResults", cb) is not ListBox results) return null;
        if (template.FindName("PART_ItemsScroll", cb) is not FrameworkElement scroll) return null;

        var parts = new Parts { Row = row, Box = box, Hint = hint, Empty = empty, Results = results, Scroll = scroll };

        // The style is based on the application's implicit ListBoxItem style, if one exists.
        var itemStyle = new Style(typeof(ListBoxItem),
            Application.Current.TryFindResource(typeof(ListBoxItem)) as Style);
        if (Application.Current.TryFindResource("PadInput") is Thickness pad)
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, pad));
        results.ItemContainerStyle = itemStyle;

        // These handlers are attached once per combo, because cached Parts return early above.
        box.TextChanged += (_, _) => Search(cb, parts);
        box.PreviewKeyDown += (_, e) => OnBoxKey(cb, parts, e);

        // Left click only, so the box's own text-selection drag is untouched.
        results.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // This maps the clicked element to its row; clicks on the scroll bar or empty space
            // find none and pass through.
            if (ItemsControl.ContainerFromElement(results, e.OriginalSource as DependencyObject)
                    is ListBoxItem { DataContext: GiftCatalogItem g })
            {
                e.Handled = true;
                Commit(cb, g);
            }
        };

        cb.SetValue(PartsProperty, parts);
        return parts;
    }

    // The popup opens straight onto the box. Focusing waits until the dispatcher is idle and
    // re-checks IsDropDownOpen, because the popup may have closed again in the meantime.
    private static void OnOpened(object? sender, EventArgs e)
    {
        if (sender is not ComboBox cb) return;
        var gifts = GiftsOf(cb);
        // Parts are looked up before the gift check so a non-gift combo sharing the template can
        // have the row hidden.
        var parts = PartsOf(cb);
        if (parts is null) return;
        if (gifts is null) { parts.Row.Visibility = Visibility.Collapsed; return; } // not a gift picker

        parts.Row.Visibility = Visibility.Visible;

        // Results look like the combo's items; without a template they show DisplayLabel.
        parts.Results.ItemTemplate = cb.ItemTemplate;
        // WPF throws if both DisplayMemberPath and ItemTemplate are set, so the path is cleared
        // whenever a template is copied over.
        parts.Results.DisplayMemberPath = cb.ItemTemplate is null ? "DisplayLabel" : null;

        parts.Box.Clear();
        // Clear raises TextChanged only when the box held text, so this call resets the view when
        // the box was already empty.
        Search(cb, parts);
        cb.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
            () =>
            {
                if (!cb.IsDropDownOpen) return;
                parts.Box.Focus();
                Keyboard.Focus(parts.Box);
            });
    }

    private static void OnClosed(object? sender, EventArgs e)
    {
        if (sender is not ComboBox cb || cb.GetValue(PartsProperty) is not Parts parts) return;

        // The next open starts blank.
        parts.Box.Clear();
        // A null ItemsSource also makes the key handler treat the list as empty.
        parts.Results.ItemsSource = null;
    }

    private static void Search(ComboBox cb, Parts parts)
    {
        // Whitespace-only text counts as empty and shows the plain list.
        var text = parts.Box.Text.Trim();
        parts.Hint.Visibility = text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (text.Length == 0 || GiftsOf(cb) is null)
        {
            parts.Results.ItemsSource = null;
            parts.Results.Visibility = Visibility.Collapsed;
            parts.Empty.Visibility = Visibility.Collapsed;
            parts.Scroll.Visibility = Visibility.Visible; // the plain, unfiltered list
            return;
        }

        // This searches cb.Items, the combo's own view, so gifts hidden by its filter stay out of
        // the results.
        var matches = Rank(cb.Items.OfType<GiftCatalogItem>(), text);

        parts.Scroll.Visibility = Visibility.Collapsed;
        parts.Results.ItemsSource = matches;
        parts.Results.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Top match highlighted as you type — pressing Enter while still in the box then
        // picks it without a trip into the results first.
        parts.Results.SelectedIndex = matches.Count > 0 ? 0 : -1;
        if (matches.Count > 0) parts.Results.ScrollIntoView(matches[0]);
        parts.Empty.Text = "No gift matches “" + text + "”.";
        parts.Empty.Visibility = matches.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Words are ANDed, so "gift 10" finds "Gift Box 10". Digits also match the diamond cost.
    /// Names starting with the whole text come first, then names with a word starting with the
    /// first search word, then the other name matches, then cost matches; within a tier by name,
    /// then cheapest first.
    /// </summary>
    internal static List<GiftCatalogItem> Rank(IEnumerable<GiftCatalogItem> gifts, string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only text that is a whole number starts a cost search: "10" looks for cost 10, while
        // "gift 10" gives -1. "-5" parses but is excluded by the check below.
        var asId = int.TryParse(text, out var id) ? id : -1;
        var scored = new List<(GiftCatalogItem Gift, int Tier)>();
        foreach (var g in gifts)
        {
            var name = g.Name ?? "";
            int tier;
            // Each gift lands in the first tier it meets and never in two. Search passes trimmed,
            // non-empty text, so words[0] exists. For "box 10", "Gift Box 10" holds both words and
            // its word "Box" starts with "box", so it gets tier 1; "ift 10" would give tier 2.
            if (name.StartsWith(text, StringComparison.OrdinalIgnoreCase)) tier = 0;           // name prefix
            else if (words.All(w => name.Contains(w, StringComparison.OrdinalIgnoreCase)))     // AND match
                tier = name.Split(new[] { ' ', '-', '\'' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(part => part.StartsWith(words[0], StringComparison.OrdinalIgnoreCase)) ? 1 : 2;
            else if (asId >= 0 && g.DiamondCost == asId) tier = 3;                             // cost match
            else continue;
            scored.Add((g, tier));
        }
        return scored.OrderBy(x => x.Tier)
                     // Ordinal and case-insensitive, so the order doesn't depend on the culture.
                     .ThenBy(x => x.Gift.Name, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(x => x.Gift.DiamondCost)
                     .Select(x => x.Gift).ToList();
    }

    // Keys typed in the box drive the result list: Up/Down move the highlight, Enter (and Tab
    // while there are matches) picks, Escape closes. Down with no matches moves focus into the
    // combo's own list, onto the selected item or else the first one.
    private static void OnBoxKey(ComboBox cb, Parts parts, KeyEventArgs e)
    {
        var hasResults = parts.Results.ItemsSource is IList { Count: > 0 };
        switch (e.Key)
        {
            case Key.Down when hasResults:
            case Key.Up when hasResults:
                var n = ((IList)parts.Results.ItemsSource!).Count;
                // With no selection (-1), Down goes to 0, and the index stops at both ends: with 3
                // matches, Down from index 2 stays at 2.
                var next = Math.Clamp(parts.Results.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, n - 1);
                parts.Results.SelectedIndex = next;
                parts.Results.ScrollIntoView(parts.Results.SelectedItem);
                e.Handled = true;
                return;
            // Tab is only taken while there are matches; otherwise it is left unhandled and moves
            // focus as usual.
            case Key.Tab when hasResults:
            case Key.Enter:
                // With no highlighted row, Enter or Tab picks the first match; Enter with no
                // matches just closes.
                if (hasResults &&
                    (parts.Results.SelectedItem ?? ((IList)parts.Results.ItemsSource!)[0]) is GiftCatalogItem g)
                    Commit(cb, g);
                else
                    cb.IsDropDownOpen = false;
                e.Handled = true;
                return;
            case Key.Escape:
                cb.IsDropDownOpen = false;
                e.Handled = true;
                return;
            // Containers exist only once the combo's list has generated them. If neither is found,
            // focus stays in the box and the key is still swallowed.
            case Key.Down:
                if (cb.ItemContainerGenerator.ContainerFromItem(cb.SelectedItem)
                        is ComboBoxItem selected) selected.Focus();
                else if (cb.ItemContainerGenerator.ContainerFromIndex(0) is ComboBoxItem first)
                    first.Focus();
                e.Handled = true;
                return;
        }
    }

    private static void Commit(ComboBox cb, GiftCatalogItem g)
    {
        // The gift was taken from cb.Items when the results were built.
        cb.SelectedItem = g;
        cb.IsDropDownOpen = false;                   // like a native pick
    }
}
