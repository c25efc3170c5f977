using System.Windows;
using ZalveRex.Services;

namespace ZalveRex.Views;

/// <summary>The release notes of one or more versions, newest first.</summary>
public partial class WhatsNewWindow : Window
{
    /// <param name="justUpdated">True when shown right after an update went in.</param>
    public WhatsNewWindow(IReadOnlyList<WhatsNewVersion> notes, bool justUpdated)
    {
        InitializeComponent();
        HeadingText.Text = justUpdated ? "ZalveRex was updated" : "What's new";
        EmptyText.Text = notes.Count == 0 ? "The notes couldn't be fetched. Check the internet connection." : "";
        VersionsList.ItemsSource = notes;
    }
}
