/*
 * Modal dialog that shows a message with one button per choice and reports the result through a
 * TaskCompletionSource. The constructor builds the layout and wires each button to set its text as
 * the result and then close. Closing the dialog any other way sets the result to null. ShowAsync
 * waits for the modal display to end, then returns the task's result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Setup.UI;

/// <summary>
/// Minimal dialog that lets the user pick one of a fixed list of options.
/// Outcome is the text of the chosen option, or null if the dialog is closed without a choice.
/// </summary>
public sealed class ChoiceDialog : Window
{
    /// <summary>
    /// Set at most once, because only the first TrySetResult call has an effect.
    /// </summary>
    private readonly TaskCompletionSource<string?> _tcs;

    private ChoiceDialog(string title, string message, IReadOnlyList<string> choices)
    {
        _tcs = new TaskCompletionSource<string?>();

        Title = title;
        Width = 540;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        ShowInTaskbar = false;

        var msg = new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18),
        };

        var buttonPanel = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        foreach (var choice in choices)
        {
            var btn = new Button
            {
                Content = choice,
                Margin = new Thickness(8, 0, 0, 0),
                MinWidth = 120,
            };
            btn.Click += (_, _) =>
            {
                // Setting the result before Close means the null from the Closed handler is
                // ignored.
                _tcs.TrySetResult(choice);
                Close();
            };
            buttonPanel.Children.Add(btn);
        }

        var root = new StackPanel
        {
            Margin = new Thickness(22),
        };
        root.Children.Add(msg);
        root.Children.Add(buttonPanel);
        Content = root;

        // Runs on every close, but only takes effect when no button has already set a choice.
        Closed += (_, _) => _tcs.TrySetResult(null);
    }

    public static async Task<string?> ShowAsync(Window owner, string title, string message, params string[] choices)
    {
        var dlg = new ChoiceDialog(title, message, choices);
        await dlg.ShowDialog(owner);
        return await dlg._tcs.Task;
    }
}
