/*
 * Shows the synced message list from RelayStore and runs periodic sync. It also owns the Quick
 * Send popup and a global hotkey that toggles it. RelayStore.Changed triggers RenderInbox, which
 * rebuilds every message card and resets the sync timer interval. Sync runs on the timer, from
 * buttons, and at startup when a config exists, and any failure is written to StatusText. The
 * hotkey is registered once the window handle exists; on Closed it is unregistered, the timer is
 * stopped and the popup is closed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Relay.Windows;

public partial class MainWindow : Window
{
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool UnregisterHotKey(nint hWnd, int id);
    /// <summary>
    /// Hook matches wParam against this id, and Closed unregisters with it, so all three uses must
    /// stay the same value.
    /// </summary>
    private const int HotkeyId = 0x524C;
    private const int WmHotkey = 0x0312;
    private HwndSource? source;
    /// <summary>
    /// This 30-second interval holds only until the first RenderInbox, which sets 30 or 60 seconds
    /// from RelayStore.SyncEnabled.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// The popup is created with the window and closed in the Closed handler, so it never outlives
    /// the main window.
    /// </summary>
    private readonly QuickSendWindow popup = new();

    public MainWindow()
    {
        InitializeComponent();
        // The list is sorted newest first, so scrolling to the top brings the latest message into
        // view.
        EmbeddedComposer.InboxRequested += () =>
        {
            HistoryScroll.ScrollToTop();
            HistoryScroll.Focus();
        };
        // The popup can raise this while the main window is hidden, so the window is shown and
        // activated before it scrolls to the history page.
        popup.InboxRequested += () =>
        {
            Pages.SelectedIndex = 1;
            Show();
            Activate();
            HistoryScroll.ScrollToTop();
        };
        // Store changes may arrive off the UI thread; RenderInbox re-dispatches itself when
        // needed.
        RelayStore.Changed += RenderInbox;
        // RegisterHotKey needs a window handle, which exists only from SourceInitialized onward,
        // not in the constructor.
        SourceInitialized += (_, _) => InstallHotkey();
        Closed += (_, _) => { timer.Stop(); popup.Close(); if (source != null) { UnregisterHotKey(source.Handle, HotkeyId); source.RemoveHook(Hook); } };
        timer.Tick += async (_, _) => await SyncNow();
        timer.Start();
        // This first render shows whatever the store already holds, before any sync completes.
        RenderInbox();
        // The marker file makes the welcome box appear once per user profile. Page 1 is selected
        // on every load either way.
        Loaded += (_, _) =>
        {
            var marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Relay Public", "welcome-v2");
            if (!File.Exists(marker))
            {
                MessageBox.Show(this, "Press Ctrl + Alt + Space to open Quick Send anywhere. Relay starts automatically. Use Devices & History to pair another device with a five-minute code.", "Welcome to Relay");
                Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
                File.WriteAllText(marker, "shown");
            }
            Pages.SelectedIndex = 1;
        };
        // Without a config no sync is attempted. Otherwise the task is discarded because SyncNow
        // catches its own exceptions.
        if (RelayStore.Config == null) StatusText.Text = "LOCAL OUTBOX · PAIRING NOT FOUND";
        else _ = SyncNow();
        // This handler is added after the welcome handler, so the modal welcome box closes before
        // the popup opens.
        if (Environment.GetCommandLineArgs().Contains("--quick"))
            Loaded += (_, _) => popup.Toggle();
    }

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        ComposerPanel.Visibility = Visibility.Collapsed;
        // Zeroing both column widths returns the space to the history area instead of leaving an
        // empty gap.
        ComposerColumn.Width = new GridLength(0);
        ComposerGap.Width = new GridLength(0);
        ExpandButton.Visibility = Visibility.Visible;
    }

    private void Expand_Click(object sender, RoutedEventArgs e)
    {
        ComposerPanel.Visibility = Visibility.Visible;
        ComposerColumn.Width = new GridLength(420);
        ComposerGap.Width = new GridLength(24);
        ExpandButton.Visibility = Visibility.Collapsed;
    }

    private void OpenHome_Click(object sender, RoutedEventArgs e) => Pages.SelectedIndex = 0;
    private void OpenQuick_Click(object sender, RoutedEventArgs e) => Pages.SelectedIndex = 1;
    private void OpenHistory_Click(object sender, RoutedEventArgs e) { Pages.SelectedIndex = 1; HistoryScroll.ScrollToTop(); }
    public void ToggleQuickSend() => popup.Toggle();
    private void InstallHotkey()
    {
        source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source.AddHook(Hook);
        // A failed registration leaves the window fully usable; only the status line reports it.
        if (!RegisterHotKey(source.Handle, HotkeyId, 0x0003, 0x20))
            StatusText.Text = "SHORTCUT IN USE · CTRL+ALT+SPACE";
    }
    /// <summary>
    /// Always returns 0. Messages other than this hotkey pass through with handled untouched.
    /// </summary>
    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            popup.Toggle();
            handled = true;
        }
        return 0;
    }
    /// <summary>
    /// Never throws. An error counts as offline if its message contains one of the listed
    /// substrings or its Data carries RelayOffline set to true; otherwise the uppercased message is
    /// shown.
    /// </summary>
    private async Task SyncNow()
    {
        try 
        { 
            await RelayStore.SyncAsync(); 
        } 
        catch (Exception exception) 
        { 
            var offline = exception.Message.Contains("FreeBSD") || exception.Message.Contains("SSL") || exception.Message.Contains("Security") || exception.Data["RelayOffline"] is true;
            StatusText.Text = offline ? "ARCHIVED NODE OFFLINE · LOCAL OUTBOX" : $"LOCAL OUTBOX · {exception.Message.ToUpperInvariant()}"; 
        }
    }
    private async void ServerToggle_Click(object sender, RoutedEventArgs e)
    {
        // Syncs right after toggling so the new setting reaches the server. While it is
        // unconfirmed, SyncControlPending changes the tooltip.
        RelayStore.ToggleSync();
        await SyncNow();
    }
    private async void Sync_Click(object sender, RoutedEventArgs e) => await SyncNow();
    private void Pair_Click(object sender, RoutedEventArgs e)
    {
        new ConnectionWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Rebuilds every card from scratch on each call, so Children is cleared first.
    /// </summary>
    private void RenderInbox()
    {
        if (!Dispatcher.CheckAccess())
        {
            // BeginInvoke queues the call and returns at once; the render happens later on the UI
            // thread.
            Dispatcher.BeginInvoke(RenderInbox);
            return;
        }
        ServerToggleButton.Content = RelayStore.SyncEnabled ? "SERVER ON" : "SERVER OFF";
        ServerToggleButton.Background = (Brush)FindResource(RelayStore.SyncEnabled ? "Panel" : "Signal");
        ServerToggleButton.ToolTip = RelayStore.SyncControlPending ? "Waiting for the server to confirm this setting" : RelayStore.SyncEnabled ? "Turn Relay sync off across paired devices" : "Turn Relay sync on across paired devices";
        timer.Interval = TimeSpan.FromSeconds(RelayStore.SyncEnabled ? 30 : 60);
        InboxPanel.Children.Clear();
        foreach (var item in RelayStore.Items.OrderByDescending(i => i.created))
        {
            // Items from the Windows device get a 24-unit left margin, and all others a 24-unit
            // right margin, which sets the two sides apart.
            var border = new Border { Background = (Brush)FindResource("Panel"), BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(1), Padding = new Thickness(14), Margin = item.device == "Windows" ? new Thickness(24, 0, 0, 10) : new Thickness(0, 0, 24, 10) };
            var menu = new ContextMenu();
            var delete = new MenuItem { Header = "Delete message from all devices" };
            // The handler captures this item, so each card deletes its own id. Failures are shown
            // in a message box rather than thrown.
            delete.Click += async (_, _) =>
            {
                if (MessageBox.Show(this, "Permanently delete this message from every connected device?", "Delete message", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                try { await RelayStore.Delete(item.id); } catch (Exception exception) { MessageBox.Show(this, exception.Message, "Could not delete message"); }
            };
            menu.Items.Add(delete);
            border.ContextMenu = menu;
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = $"{item.device.ToUpperInvariant()}   ·   {AppleDate(item.created):g}", Foreground = (Brush)FindResource("Muted"), FontFamily = new FontFamily("Consolas"), FontSize = 11, Margin = new Thickness(0, 0, 0, 8) });
            // The image is decoded at 480 pixels wide to keep cards light. OnLoad reads the stream
            // fully before Freeze, and bad base64 or image data is skipped so the card still shows
            // its text.
            if (item.image != null)
                try { var bytes = Convert.FromBase64String(item.image); var image = new BitmapImage(); image.BeginInit(); image.StreamSource = new MemoryStream(bytes); image.DecodePixelWidth = 480; image.CacheOption = BitmapCacheOption.OnLoad; image.EndInit(); image.Freeze(); stack.Children.Add(new Image { Source = image, MaxHeight = 240, MaxWidth = 460, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) }); } catch { }
            if (!string.IsNullOrEmpty(item.text))
                stack.Children.Add(MakeText(item.text));
            var copy = new Button { Content = "COPY", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 5, 10, 5) };
            copy.Click += (_, _) => CopyItem(item);
            stack.Children.Add(copy);
            border.Child = stack;
            InboxPanel.Children.Add(border);
        }
    }
    /// <summary>
    /// Takes seconds counted from a later epoch. For 0, it returns UnixEpoch plus 978307200
    /// seconds, converted to local time.
    /// </summary>
    private static DateTime AppleDate(double seconds) => DateTime.UnixEpoch.AddSeconds(seconds + 978307200).ToLocalTime();
    private TextBlock MakeText(string text)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, LineHeight = 22, Foreground = (Brush)FindResource("Paper") };
        // Matches http or https followed by a run of characters that are not whitespace, angle
        // brackets or control characters.
        var matches = Regex.Matches(text, @"https?://[^\s<>\x00-\x1F]+", RegexOptions.IgnoreCase);
        var index = 0;
        foreach (Match match in matches)
        {
            if (match.Index > index) block.Inlines.Add(new Run(text[index..match.Index]));
            // Trailing punctuation is left out of the link. For a match ending in ")." those two
            // characters are added after it as plain text.
            var raw = match.Value.TrimEnd('.', ',', ';', ')', ']', '!');
            // If the trimmed text is not an absolute URI, NavigateUri stays null and the link does
            // not navigate.
            var link = new Hyperlink(new Run(raw)) { NavigateUri = Uri.TryCreate(raw, UriKind.Absolute, out var uri) ? uri : null, Foreground = Brushes.LightSteelBlue };
            // UseShellExecute opens the URI with the system's default handler.
            link.RequestNavigate += (_, args) => { Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true}); args.Handled = true; };
            block.Inlines.Add(link);
            if (raw.Length < match.Length) block.Inlines.Add(new Run(match.Value[raw.Length..]));
            // Advances past the whole match, including the trimmed tail already added, so no text
            // is repeated.
            index = match.Index + match.Length;
        }
        if (index < text.Length)
            block.Inlines.Add(new Run(text[index..]));
        return block;
    }

    /// <summary>
    /// Puts text and a full-resolution image on one data object, and the true argument keeps it on
    /// the clipboard after the app exits. Any failure, such as invalid base64, is swallowed
    /// silently.
    /// </summary>
    private static void CopyItem(RelayItem item)
    {
        try
        {
            var data = new DataObject();
            if (!string.IsNullOrEmpty(item.text)) data.SetText(item.text);
            if (item.image != null)
            {
                var bytes = Convert.FromBase64String(item.image);
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(bytes);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                data.SetImage(image);
            }
            Clipboard.SetDataObject(data, true);
        }
        catch { }
    }
}
