using System.Windows;
using System.Windows.Controls;

namespace LightMiner.App;

/// <summary>
/// The caption line at the top of a glass window.
/// </summary>
public class WindowTitleBar : UserControl
{
    private readonly TextBlock titleText = new() { Margin = new Thickness(16, 10, 16, 6), FontWeight = FontWeights.SemiBold };

    public WindowTitleBar()
    {
        Content = titleText;
    }

    public string Title
    {
        get => titleText.Text;
        set => titleText.Text = value;
    }
}
