/*
 * Shows announcement text in a window whose text can be replaced while it stays open; the close
 * handler simply closes it.
 */
using System.Windows;

namespace LightMiner.App;

public partial class AnnouncementWindow : GlassWindow
{
    public AnnouncementWindow(string content)
    {
        InitializeComponent();
        UpdateContent(content);
    }

    public void UpdateContent(string content) => ContentText.Text = content;

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
