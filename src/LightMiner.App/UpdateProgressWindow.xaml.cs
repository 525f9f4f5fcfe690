/*
 * Shows a progress window that refuses to close until Finish is called: a Closing handler cancels
 * every close until Finish sets the flag. Report clamps the value and shows the percentage and
 * message, and ShowForCurrentApplication first attaches the window to the active or main window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace LightMiner.App;

public partial class UpdateProgressWindow : GlassWindow
{
    private bool canClose;

    public UpdateProgressWindow(string title, string message)
    {
        InitializeComponent();
        Title = title;
        ProgressTitleBar.Title = title;
        MessageText.Text = message;
        Closing += PreventEarlyClose;
    }

    public void ShowForCurrentApplication()
    {
        var activeWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
                           ?? Application.Current?.MainWindow;
        // Skips self-ownership, which would happen if this window were already the active one.
        if (activeWindow is not null && !ReferenceEquals(activeWindow, this))
        {
            Owner = activeWindow;
        }
        Show();
    }

    public void Report(double value, string message)
    {
        // Values are clamped to 0–100; for example, 130 shows "100%" and -4 shows "0%".
        var percent = Math.Clamp(value, 0, 100);
        ProgressValue.Value = percent;
        PercentText.Text = $"{percent:0}%";
        MessageText.Text = message;
    }

    public void Finish()
    {
        canClose = true;
        Close();
    }

    private void PreventEarlyClose(object? sender, CancelEventArgs e)
    {
        if (!canClose) e.Cancel = true;
    }
}
