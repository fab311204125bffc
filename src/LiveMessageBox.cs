using System.Windows;

namespace Obronex.Meter;

/// <summary>
/// The system message box, with its text and caption shown in the chosen language like the rest
/// of the interface.
/// </summary>
internal static class LiveMessageBox
{
    internal static MessageBoxResult Show(string text, string caption, MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None, MessageBoxResult result = MessageBoxResult.None, MessageBoxOptions options = MessageBoxOptions.None) =>
        MessageBox.Show(LiveLanguage.Ui(text), LiveLanguage.Ui(caption), button, image, result, options);

    internal static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None, MessageBoxResult result = MessageBoxResult.None, MessageBoxOptions options = MessageBoxOptions.None) =>
        MessageBox.Show(owner, LiveLanguage.Ui(text), LiveLanguage.Ui(caption), button, image, result, options);
}
