/*
 * Builds the pairing dialog entirely in code and sends every button through two wrappers. Run owns
 * the error line and the pairing notice. Change does the same and also rebuilds the device list
 * once the action succeeds. The list is filled when the window loads and rebuilt after each
 * change, and each row carries its own Disconnect button that goes back through Change. All dialog
 * state lives in the five controls held as fields; the store is reached only through RelayStore's
 * static calls.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Relay.Windows;

/// <summary>
/// The pairing dialog, built in code: the inbox's devices, invite, join, import, clear and reset.
/// Every failure shows in the error line, so the async void handlers never throw.
/// </summary>
public sealed class ConnectionWindow : Window
{
    /// <summary>
    /// Starts collapsed; only the finally block in Run changes its visibility, so it appears after
    /// the first action that finds RelayStore.NeedsPairing set.
    /// </summary>
    private readonly TextBlock pairingText = new() { Text = "This device must be paired again: join with a code from another device or import a connection file.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
    private readonly StackPanel devicePanel = new() { Margin = new Thickness(0, 4, 0, 10) };
    private readonly TextBlock inviteText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) };
    private readonly TextBox codeBox = new() { Margin = new Thickness(0, 4, 0, 6) };
    private readonly TextBlock errorText = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new Thickness(0, 10, 0, 0) };

    public ConnectionWindow()
    {
        Title = "Devices";
        Width = 460;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(pairingText);
        stack.Children.Add(new TextBlock { Text = "Devices" });
        stack.Children.Add(devicePanel);
        // Invite goes through Run rather than Change, so the device list is not reloaded. Each
        // press replaces the previously shown code with the new one.
        stack.Children.Add(ActionButton("Invite", () => Run(async () => inviteText.Text = $"Code {await RelayStore.Invite()} · valid for five minutes")));
        stack.Children.Add(inviteText);
        stack.Children.Add(new TextBlock { Text = "Code from another device" });
        stack.Children.Add(codeBox);
        // The box text is passed exactly as typed, with no trimming or format check here. A
        // refused code reaches the error line through Run's catch.
        stack.Children.Add(ActionButton("Join", () => Change(() => RelayStore.Join(codeBox.Text))));
        stack.Children.Add(ActionButton("Import connection file", () => Change(Import)));
        // If the user answers No, the action finishes without calling Clear, but Change still
        // reloads the device list and Run still clears the error line.
        stack.Children.Add(ActionButton("Clear history", () => Change(async () =>
        {
            if (Confirm("Clear the history on every connected device?", "Clear history")) await RelayStore.Clear();
        })));
        stack.Children.Add(ActionButton("Reset", () => Change(async () =>
        {
            if (Confirm("Reset this device? Its connection and history are removed and it starts anew.", "Reset")) await RelayStore.Reset();
        })));
        stack.Children.Add(errorText);
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Loading also goes through Run, so a failure on open shows in the error line, and the
        // pairing notice gets its first visibility check here.
        Loaded += async (_, _) => await Run(LoadDevices);
    }

    private static Button ActionButton(string text, Func<Task> action)
    {
        var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 0, 8) };
        // The task is awaited inside an async void handler, so an exception here would reach the
        // dispatcher. Every action passed to ActionButton is wrapped in Run or Change, which catch
        // it.
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// The box is owned by this window, so it stays modal to the dialog. Any answer other than Yes
    /// counts as a refusal.
    /// </summary>
    private bool Confirm(string text, string title) =>
        MessageBox.Show(this, text, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// Clears the error line, shows the message of any failure in it, and afterwards shows the
    /// pairing line while RelayStore.NeedsPairing is set.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        // Cleared before the action runs, so a message from an earlier failure does not stay up
        // after a later success.
        errorText.Text = "";
        try { await action(); }
        catch (Exception exception) { errorText.Text = exception.Message; }
        finally { pairingText.Visibility = RelayStore.NeedsPairing ? Visibility.Visible : Visibility.Collapsed; }
    }

    /// <summary>
    /// The device list is loaded again after every change.
    /// </summary>
    private Task Change(Func<Task> action) => Run(async () =>
    {
        await action();
        // This reload only runs when the action completed. If the action throws, the reload is
        // skipped and the list keeps showing its previous rows.
        await LoadDevices();
    });

    private async Task LoadDevices()
    {
        var devices = await RelayStore.Devices();
        // The rows are cleared only after the new list has arrived, so if Devices throws, the old
        // rows stay visible.
        devicePanel.Children.Clear();
        foreach (var device in devices)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var disconnect = new Button { Content = "Disconnect", Padding = new Thickness(8, 2, 8, 2) };
            // The lambda captures this iteration's device. The reload that Change performs
            // afterwards rebuilds every row, including the one holding this button.
            disconnect.Click += async (_, _) => await Change(() => RelayStore.Disconnect(device));
            // The button is docked right and added before the label, so the label, as the
            // DockPanel's last child, fills the remaining width.
            DockPanel.SetDock(disconnect, Dock.Right);
            row.Children.Add(disconnect);
            row.Children.Add(new TextBlock { Text = device.current ? $"{device.name} · this device" : device.name, VerticalAlignment = VerticalAlignment.Center });
            devicePanel.Children.Add(row);
        }
    }

    private Task Import()
    {
        // If the user cancels, ShowDialog returns false and the method completes without
        // importing, but Change still reloads the device list.
        var dialog = new OpenFileDialog { Filter = "Connection files|*.json" };
        // A file that RelayStore.ImportConfig rejects becomes an exception here. Even though
        // Import is not async, Change's async lambda captures the throw, and Run shows its
        // message.
        if (dialog.ShowDialog(this) == true && !RelayStore.ImportConfig(dialog.FileName))
            throw new InvalidDataException("This file is not a valid Relay connection.");
        return Task.CompletedTask;
    }
}
