/*
 * Drives MainWindow and its choice dialog on Avalonia's headless platform. Buttons are clicked by
 * raising Click events, and queued dispatcher jobs are then run so the awaited dialog result
 * reaches the main window's text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Setup.UI;

[assembly: AvaloniaTestApplication(typeof(Program.Tests.TestAppBuilder))]

namespace Program.Tests;

/// <summary>
/// The assembly attribute above makes the headless test framework build the app from
/// BuildAvaloniaApp.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class SetupUITests
{
    [AvaloniaFact]
    public void ClickingAnOptionClosesTheDialogAndTheMainWindowShowsIt()
    {
        var (window, dialog, result) = OpenDialog();

        Click(dialog.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Custom")));

        Assert.False(dialog.IsVisible);
        Assert.Equal("Chosen: Custom", result.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void ClosingTheDialogWithoutAChoiceSaysNoneWasChosen()
    {
        var (window, dialog, result) = OpenDialog();

        dialog.Close();
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("No option was chosen.", result.Text);
        window.Close();
    }

    private static (MainWindow Window, Window Dialog, TextBlock Result) OpenDialog()
    {
        var window = new MainWindow();
        window.Show();
        var root = (StackPanel)window.Content!;
        Click(root.Children.OfType<Button>().Single());
        // The dialog is found as the main window's only owned window.
        return (window, Assert.Single(window.OwnedWindows), root.Children.OfType<TextBlock>().Single());
    }

    private static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // RunJobs processes the work the click queued, including the handler's code after the
        // awaited dialog returns.
        Dispatcher.UIThread.RunJobs();
    }
}
