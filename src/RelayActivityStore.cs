/*
 * Keeps a process-wide list of activities loaded from a JSON file under local application data,
 * runs them, and edits them in a modal WPF dialog. Run either shell-opens the Start target or runs
 * PowerShell commands, recording toggled-on items in Active. Edit builds replacement records and
 * passes them to Save, which persists the list before swapping Items. Run and Save both raise
 * Changed so listeners can refresh.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Relay.Windows;

public sealed class RelayActivityStore
{
    public static RelayActivityStore Shared { get; } = new();
    public List<RelayActivity> Items { get; private set; } = [];
    public HashSet<Guid> Active { get; } = [];
    public event Action? Changed;
    readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Relay Public", "activities.json");
    readonly HashSet<Guid> busy = [];
    /// <summary>
    /// A missing file or bad JSON leaves an empty list, and a JSON null also becomes empty.
    /// </summary>
    RelayActivityStore() { try { Items = JsonSerializer.Deserialize<List<RelayActivity>>(File.ReadAllText(path)) ?? []; } catch { Items = []; } }
    public async Task Run(RelayActivity item)
    {
        // A second Run for the same Id while the first is still awaiting returns at once, before
        // the try, so it does not raise Changed.
        if (!busy.Add(item.Id)) return;
        try
        {
            // Non-command items open Start through its shell association and never touch Active;
            // the finally block still raises Changed.
            if (!item.Command) { Process.Start(new ProcessStartInfo(item.Start) { UseShellExecute = true }); return; }
            // When a status command is set, its exit code refreshes Active first: 0 marks the item
            // running, and any other code clears it.
            if (!string.IsNullOrWhiteSpace(item.Status)) { if (await Shell(item.Status) == 0) Active.Add(item.Id); else Active.Remove(item.Id); }
            // Toggles: a running item that has a Stop command runs Stop, and every other case runs
            // Start.
            var stopping = Active.Contains(item.Id) && !string.IsNullOrWhiteSpace(item.Stop);
            // On a nonzero exit, Active keeps whatever the status check set, and the exception
            // propagates after busy is cleared.
            if (await Shell(stopping ? item.Stop : item.Start) != 0) throw new IOException("Command exited with an error.");
            // After Start, only items with a Stop command are tracked as active; without one,
            // every Run executes Start again.
            if (stopping) Active.Remove(item.Id);
            else if (!string.IsNullOrWhiteSpace(item.Stop)) Active.Add(item.Id);
        }
        finally { busy.Remove(item.Id); Changed?.Invoke(); }
    }
    static async Task<int> Shell(string command)
    {
        var info = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        // Each argument is added separately, so the command text needs no manual quoting.
        foreach (var arg in new[] { "-NoProfile", "-Command", command }) info.ArgumentList.Add(arg);
        using var process = Process.Start(info) ?? throw new IOException("Could not start PowerShell.");
        await process.WaitForExitAsync(); return process.ExitCode;
    }
    public void Edit(Window owner, RelayActivity item)
    {
        var dialog = new Window { Title = "Activity", Width = 460, Height = 430, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var stack = new StackPanel { Margin = new Thickness(20) };
        TextBox Box(string label, string value) { stack.Children.Add(new TextBlock { Text = label }); var box = new TextBox { Text = value, Margin = new Thickness(0, 4, 0, 10) }; stack.Children.Add(box); return box; }
        var name = Box("Name", item.Name); var start = Box("Destination or start command", item.Start); var stop = Box("Stop command (optional)", item.Stop); var status = Box("Status command (exit 0 means running)", item.Status);
        var command = new CheckBox { Content = "Run as PowerShell command", IsChecked = item.Command }; stack.Children.Add(command);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var save = new Button { Content = "Save" }; save.Click += (_, _) =>
        {
            // Clicks are ignored while the name or start field is blank, and the dialog stays
            // open.
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(start.Text)) return;
            var index = Items.FindIndex(a => a.Id == item.Id);
            // A new record is built instead of mutating item, so Items is unchanged unless Save
            // succeeds; Symbol and Utility carry over.
            var next = new RelayActivity { Id = item.Id, Name = name.Text, Symbol = item.Symbol, Start = start.Text, Stop = stop.Text, Status = status.Text, Command = command.IsChecked == true, Utility = item.Utility };
            // Existing ids are replaced in place. New entries are appended only if they have a
            // Utility or if fewer than 7 entries lack one; with 7 already present, an eighth is
            // refused silently.
            var list = Items.ToList(); if (index >= 0) list[index] = next; else if (!string.IsNullOrEmpty(item.Utility) || list.Count(a => string.IsNullOrEmpty(a.Utility)) < 7) list.Add(next); else return;
            try { Save(list); dialog.Close(); } catch (Exception ex) { MessageBox.Show(dialog, ex.Message); }
        };
        var remove = new Button { Content = "Remove" }; remove.Click += (_, _) => { try { Save(Items.Where(a => a.Id != item.Id).ToList()); dialog.Close(); } catch (Exception ex) { MessageBox.Show(dialog, ex.Message); } };
        buttons.Children.Add(save); buttons.Children.Add(remove); stack.Children.Add(buttons); dialog.Content = stack; dialog.ShowDialog();
    }
    void Save(List<RelayActivity> next)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(next));
        // Writing to a temporary file and then moving it over the target keeps a partial write out
        // of activities.json; Items and Changed update only after the move.
        File.Move(tmp, path, true);
        Items = next;
        Changed?.Invoke();
    }
}
