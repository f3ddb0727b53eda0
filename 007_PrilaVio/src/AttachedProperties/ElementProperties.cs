/*
 * Registers two attached string properties, Placeholder and ValidEntries, that any UIElement can
 * carry, each with a static get/set pair so XAML can set it as ElementProperties.Placeholder or
 * ElementProperties.ValidEntries. Both default to null. ValidEntries is read by
 * ListContainsStringToVisibilityConverter as a space-separated list of names.
 */
using System.Windows;

namespace PrilaVio.AttachedProperties {
    public static class ElementProperties {
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.RegisterAttached(
                name: "Placeholder",
                propertyType: typeof(string),
                ownerType: typeof(ElementProperties),
                defaultMetadata: new FrameworkPropertyMetadata(defaultValue: null));

        public static string GetPlaceholder(UIElement element) {
            return (string) element.GetValue(PlaceholderProperty);
        }

        public static void SetPlaceholder(UIElement element, string value) {
            element.SetValue(PlaceholderProperty, value);
        }

        /// <summary>
        /// Holds entries separated by spaces; the visibility converter compares each one exactly,
        /// case included, with a name or text.
        /// </summary>
        public static readonly DependencyProperty ValidEntriesProperty =
            DependencyProperty.RegisterAttached(
                name: "ValidEntries",
                propertyType: typeof(string),
                ownerType: typeof(ElementProperties),
                defaultMetadata: new FrameworkPropertyMetadata(defaultValue: null));

        public static string GetValidEntries(UIElement element) {
            return (string)element.GetValue(ValidEntriesProperty);
        }

        public static void SetValidEntries(UIElement element, string value) {
            element.SetValue(ValidEntriesProperty, value);
        }
    }
}
