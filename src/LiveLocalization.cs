using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.CompilerServices;

namespace Obronex.Meter;

/// <summary>
/// Traduit à l’affichage les textes des éléments chargés selon la langue choisie.
/// </summary>
internal static class LiveLocalization
{
    private static readonly ConditionalWeakTable<DependencyObject, State> states = new();
    private static readonly List<WeakReference<DependencyObject>> elements = [];
    /// <summary>
    /// Inherited, so protecting a container also protects descendant TextBlocks.
    /// </summary>
    internal static readonly DependencyProperty ProtectedTextProperty = DependencyProperty.RegisterAttached(
        "ProtectedText", typeof(bool), typeof(LiveLocalization), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    private static bool installed;

    internal static void Install()
    {
        // Class handlers are global and registered once; repeated calls from Set do nothing.
        if (installed) return;
        installed = true;
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Attach((FrameworkElement)s)), true);
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.UnloadedEvent,
            new RoutedEventHandler((s, _) => Detach((FrameworkElement)s)), true);
    }

    internal static void ProtectText(FrameworkElement element) => element.SetValue(ProtectedTextProperty, true);
    internal static T Keep<T>(T element) where T : FrameworkElement { ProtectText(element); return element; }

    private static IEnumerable<DependencyProperty> Properties(FrameworkElement element)
    {
        // Protected TextBlocks are skipped, but their tooltip and automation text are still
        // translated.
        if (element is TextBlock && !(bool)element.GetValue(ProtectedTextProperty)) yield return TextBlock.TextProperty;
        if (element is Window) yield return Window.TitleProperty;
        if (element is ButtonBase or Label) yield return ContentControl.ContentProperty;
        if (element is HeaderedContentControl) yield return HeaderedContentControl.HeaderProperty;
        if (element is MenuItem) yield return HeaderedItemsControl.HeaderProperty;
        yield return FrameworkElement.ToolTipProperty;
        yield return AutomationProperties.NameProperty;
        yield return AutomationProperties.HelpTextProperty;
    }

    private static void Attach(FrameworkElement element)
    {
        var state = states.GetOrCreateValue(element);
        // Guards against adding a second value-changed handler when Loaded fires again for an
        // attached element.
        if (state.Attached) return;
        state.Attached = true;
        elements.Add(new WeakReference<DependencyObject>(element));
        foreach (var property in Properties(element))
        {
            if (!state.Entries.TryGetValue(property, out var entry))
            {
                entry = new Entry();
                state.Entries[property] = entry;
                // The handler captures a local copy so each property keeps its own Entry.
                var local = entry;
                entry.Handler = (_, _) => Update(element, property, local);
            }
            DependencyPropertyDescriptor.FromProperty(property, element.GetType())?.AddValueChanged(element, entry.Handler!);
            Update(element, property, entry);
        }
    }

    private static void Detach(FrameworkElement element)
    {
        if (!states.TryGetValue(element, out var state) || !state.Attached) return;
        state.Attached = false;
        foreach (var (property, entry) in state.Entries)
            DependencyPropertyDescriptor.FromProperty(property, element.GetType())?.RemoveValueChanged(element, entry.Handler!);
    }

    private static void Update(DependencyObject element, DependencyProperty property, Entry entry)
    {
        if (entry.Applying || element.GetValue(property) is not string current) return;
        // When the current value differs from what was last rendered, outside code set new text,
        // so its source is looked up again; otherwise the stored source is reused.
        if (current != entry.Rendered || entry.Source.Length == 0) entry.Source = LiveLanguage.Source(current);
        var next = LiveLanguage.Ui(entry.Source);
        entry.Rendered = next;
        if (current == next) return;
        // Applying suppresses the change notification raised by the element's own SetCurrentValue,
        // avoiding recursion.
        entry.Applying = true;
        // SetCurrentValue keeps bindings and local values intact instead of replacing them.
        try { element.SetCurrentValue(property, next); } finally { entry.Applying = false; }
    }

    internal static void Refresh()
    {
        // Windows are walked first so elements not yet attached are picked up before the tracked
        // list is updated.
        if (Application.Current is { } app) foreach (Window w in app.Windows) Apply(w);
        foreach (var wr in elements.ToArray())
        {
            if (wr.TryGetTarget(out var element) && states.TryGetValue(element, out var state) && state.Attached)
                foreach (var (property, entry) in state.Entries) Update(element, property, entry);
        }
        // Dead weak references are pruned only once the list passes 2048 entries.
        if (elements.Count > 2048) elements.RemoveAll(r => !r.TryGetTarget(out _));
    }

    internal static void Apply(FrameworkElement element)
    {
        Attach(element);
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<FrameworkElement>()) Apply(child);
    }

    private sealed class State
    {
        internal bool Attached;
        internal readonly Dictionary<DependencyProperty, Entry> Entries = [];
    }

    private sealed class Entry
    {
        internal bool Applying;
        internal EventHandler? Handler;
        internal string Source = "";
        internal string Rendered = "";
    }
}
