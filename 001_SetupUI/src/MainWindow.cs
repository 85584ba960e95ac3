using Avalonia;
using Avalonia.Controls;

namespace Setup.UI;

/// <summary>
/// Main setup window: asks for one of a fixed list of options through <see cref="ChoiceDialog"/>
/// and shows the answer.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly TextBlock _result;

    public MainWindow()
    {
        Title = "Setup";
        Width = 480;
        SizeToContent = SizeToContent.Height;

        var choose = new Button
        {
            Content = "Choose setup type...",
            Margin = new Thickness(0, 0, 0, 12),
        };
        _result = new TextBlock { Text = "No option chosen yet." };

        choose.Click += async (_, _) =>
        {
            var choice = await ChoiceDialog.ShowAsync(
                this, "Setup type", "Which kind of setup do you want?", "Typical", "Custom", "Minimal");
            // A dialog closed without a button gives null.
            _result.Text = choice is null ? "No option was chosen." : $"Chosen: {choice}";
        };

        var root = new StackPanel
        {
            Margin = new Thickness(22),
        };
        root.Children.Add(choose);
        root.Children.Add(_result);
        Content = root;
    }
}
