/*
 * Shows a themed modal message box with MessageBox-style parameters and returns the button that
 * closed it. Show moves itself onto the UI thread, picks an owner window, blocks on ShowDialog and
 * then reads the result field. A button click stores its result before closing; any other close
 * leaves result at None, and the Closing handler fills in a default based on the button set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LightMiner.App;

/// <summary>
/// A modal popup used instead of the system message box.
/// </summary>
public partial class GlassDialog : GlassWindow
{
    /// <summary>
    /// Stays None until a button click or the Closing handler sets it.
    /// </summary>
    private MessageBoxResult result;
    private readonly MessageBoxButton buttons;

    private GlassDialog(string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
    {
        InitializeComponent();
        this.buttons = buttons;
        Title = caption;
        DialogTitleBar.Title = caption;
        DialogMessage.Text = message;
        ConfigureIcon(image);
        ConfigureButtons(buttons);
        Closing += (_, _) =>
        {
            // Covers closing without a button, e.g. from the title bar: a YesNo dialog then
            // returns No.
            if (result == MessageBoxResult.None) result = DefaultCloseResult(buttons);
        };
    }

    public static MessageBoxResult Show(
        string message,
        string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None)
    {
        var application = Application.Current;
        // Called off the UI thread, Show re-invokes itself synchronously on the dispatcher and
        // returns that call's result; with no Application it runs on the calling thread.
        if (application is not null && !application.Dispatcher.CheckAccess())
            return application.Dispatcher.Invoke(() => Show(message, caption, buttons, icon));

        var dialog = new GlassDialog(message, caption, buttons, icon);
        // Prefers the active visible window and falls back to the main window; the checks below
        // skip an owner that is hidden or is the dialog itself and center on screen instead.
        var owner = application?.Windows.OfType<Window>()
            .FirstOrDefault(window => window.IsActive && window.IsVisible)
            ?? application?.MainWindow;
        if (owner is not null && owner.IsVisible && owner != dialog)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.ShowDialog();
        return dialog.result;
    }

    private void ConfigureIcon(MessageBoxImage image)
    {
        // Error and Warning share the "!" glyph and differ only in brush; unmatched values,
        // including None, fall back to "i".
        var (glyph, colorKey) = image switch
        {
            MessageBoxImage.Error => ("!", "DangerBrush"),
            MessageBoxImage.Warning => ("!", "WarningBrush"),
            MessageBoxImage.Question => ("?", "BrandBrush"),
            MessageBoxImage.Information => ("i", "BrandBrush"),
            _ => ("i", "BrandBrush")
        };
        DialogIcon.Text = glyph;
        // The themed brush is referenced by key, and if the key resolves to a SolidColorBrush that
        // brush is also assigned directly.
        DialogIcon.SetResourceReference(Control.ForegroundProperty, colorKey);
        if (TryFindResource(colorKey) is SolidColorBrush brush)
            DialogIcon.Foreground = brush;
    }

    private void ConfigureButtons(MessageBoxButton requestedButtons)
    {
        switch (requestedButtons)
        {
            // Buttons are added in this order with the primary one last.
            case MessageBoxButton.OKCancel:
                AddButton("取消", MessageBoxResult.Cancel);
                AddButton("确定", MessageBoxResult.OK, primary: true);
                break;
            case MessageBoxButton.YesNo:
                AddButton("否", MessageBoxResult.No);
                AddButton("是", MessageBoxResult.Yes, primary: true);
                break;
            case MessageBoxButton.YesNoCancel:
                AddButton("取消", MessageBoxResult.Cancel);
                AddButton("否", MessageBoxResult.No);
                AddButton("是", MessageBoxResult.Yes, primary: true);
                break;
            default:
                AddButton("确定", MessageBoxResult.OK, primary: true);
                break;
        }
    }

    private void AddButton(string text, MessageBoxResult buttonResult, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 86,
            Margin = DialogButtons.Children.Count == 0 ? new Thickness(0) : new Thickness(8, 0, 0, 0),
            IsDefault = primary,
            IsCancel = buttonResult == MessageBoxResult.Cancel
        };
        if (primary)
            button.SetResourceReference(FrameworkElement.StyleProperty, "BrandButtonStyle");

        button.Click += (_, _) =>
        {
            result = buttonResult;
            Close();
        };
        DialogButtons.Children.Add(button);
    }

    /// <summary>
    /// Result used when the dialog closes without a click: OK for OK-only, No for YesNo, Cancel for
    /// OKCancel and YesNoCancel.
    /// </summary>
    private static MessageBoxResult DefaultCloseResult(MessageBoxButton requestedButtons) => requestedButtons switch
    {
        MessageBoxButton.OK => MessageBoxResult.OK,
        MessageBoxButton.YesNo => MessageBoxResult.No,
        _ => MessageBoxResult.Cancel
    };
}
