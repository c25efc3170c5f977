/*
 * For each group, the window builds a caption and a wrapping row of toggle buttons, keeping each
 * button paired with its option so Picked and Ok_Click can read the checked state later. Pick-one
 * groups get radio buttons and other groups get check boxes. Ok_Click keeps the window open until
 * every required group has something checked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ZalveRex.Services;

namespace ZalveRex.Views;

/// <summary>
/// Asks which of a dish's options were picked. Each pick-one group takes a
/// single option, and every other group takes any number.
/// </summary>
public partial class ChoicesWindow : Window
{
    /// <summary>
    /// Filled once by the constructor in the order the groups arrive; Picked and Ok_Click only read
    /// it.
    /// </summary>
    private readonly List<(ChoiceGroupDto Group, List<(ToggleButton Box, ChoiceOptionDto Option)> Options)> _groups = new();

    public ChoicesWindow(string dish, IReadOnlyList<ChoiceGroupDto> groups)
    {
        InitializeComponent();
        Title = "Choices";
        DishText.Text = dish;

        foreach (var group in groups)
        {
            // For example, a required pick-one group named Size reads "Size: choose one", while a
            // group that is not pick-one ends in ": any" whatever Required says.
            var caption = group.Name + (group.PickOne
                ? group.Required ? ": choose one" : ": choose one (optional)"
                : ": any");
            GroupsPanel.Children.Add(new TextBlock
            {
                Text = caption,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 6),
                Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55)),
            });

            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            var boxes = new List<(ToggleButton, ChoiceOptionDto)>();
            foreach (var option in group.Options)
            {
                // Using the group id as GroupName stops radio buttons in different groups from
                // unchecking one another.
                ToggleButton box = group.PickOne
                    ? new RadioButton { GroupName = group.Id.ToString() }
                    : new CheckBox();
                box.Content = new TextBlock
                {
                    Text = option.Text,
                    FontSize = 16,
                    Margin = new Thickness(4, 0, 0, 0),
                };
                box.Padding = new Thickness(8, 10, 14, 10);
                box.Margin = new Thickness(0, 0, 10, 8);
                box.VerticalContentAlignment = VerticalAlignment.Center;
                box.MinWidth = 140;
                row.Children.Add(box);
                boxes.Add((box, option));
            }

            // A required pick with nothing else to choose is just chosen.
            if (group.PickOne && group.Required && boxes.Count == 1)
                boxes[0].Item1.IsChecked = true;

            GroupsPanel.Children.Add(row);
            _groups.Add((group, boxes));
        }
    }

    /// <summary>The option ids in the order the groups list them.</summary>
    public IReadOnlyList<Guid> Picked => _groups
        .SelectMany(g => g.Options.Where(o => o.Box.IsChecked == true).Select(o => o.Option.Id))
        .ToList();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var missed = _groups.FirstOrDefault(g =>
            g.Group.Required && g.Options.All(o => o.Box.IsChecked != true));
        // When nothing is missed, FirstOrDefault yields a default tuple whose Group is null, which
        // is how the two cases are told apart.
        if (missed.Group is not null)
        {
            ErrorText.Text = "Choose the " + missed.Group.Name.ToLowerInvariant() + " first.";
            return;
        }

        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
