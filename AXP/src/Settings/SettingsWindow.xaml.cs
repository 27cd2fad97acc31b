using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EVRARO;

/// <summary>AX 도구들이 함께 쓰는 설정 창: 일반(캡처 폴더, 단축키 가져오기), 단축키 · 정보(단축키 줄과 정보).</summary>
public partial class SettingsWindow : Window
{
    readonly CommonSettingsHost _host;
    readonly List<(ShortcutDef Row, TextBox Box)> _keys = [];
    static readonly Brush Heading = new SolidColorBrush(Color.FromRgb(0xE8, 0xC8, 0x72));

    public SettingsWindow(CommonSettingsHost host)
    {
        _host = host;
        InitializeComponent();
        Fill();
    }

    /// <summary>
    /// Every page other than Help shows General.
    /// </summary>
    public void ShowPage(SettingsPage page)
        => (page == SettingsPage.Help ? HelpTab : GeneralTab).IsChecked = true;

    /// <summary>
    /// Both tabs share this handler, and only the checked page stays visible.
    /// </summary>
    void OnPageChecked(object sender, RoutedEventArgs e)
    {
        GeneralPage.Visibility = GeneralTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        HelpPage.Visibility = HelpTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    // 공통 설정의 지금 값으로 두 페이지를 채운다.
    void Fill()
    {
        var common = _host.Common;
        CaptureBox.Text = common.ShotCaptureDirectory;
        ForceBox.IsChecked = common.ForceHotkeys;

        // Rows are rebuilt, so _keys is cleared together with the panel to keep each pair matched
        // to a box that is shown.
        _keys.Clear();
        ShortcutRowsPanel.Children.Clear();
        // GroupBy keeps groups in the order they first appear, and keeps row order inside each
        // group.
        foreach (var group in _host.ShortcutRows.GroupBy(r => r.Group))
        {
            ShortcutRowsPanel.Children.Add(GroupTitle(group.Key));
            foreach (var row in group)
            {
                var box = new TextBox { Text = common.ShortcutFor(row.Id), Width = 180 };
                _keys.Add((row, box));
                ShortcutRowsPanel.Children.Add(Line(row.Label, box));
            }
        }

        var about = _host.About;
        AboutName.Text = about.Name;
        // An empty version hides the version text.
        AboutVersion.Text = about.Version.Length > 0 ? "판 " + about.Version : "";
        AboutFolder.Text = "설정 폴더 · " + about.Folder;
    }

    static TextBlock GroupTitle(string text)
        => new() { Text = text, Foreground = Heading, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) };

    static DockPanel Line(string label, FrameworkElement key)
    {
        var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        // The key is docked right and added before the label, so the label, as the last child,
        // fills the remaining width.
        DockPanel.SetDock(key, Dock.Right);
        line.Children.Add(key);
        line.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return line;
    }

    // 공통 책에 적고, 이 도구의 단축키를 다시 잡고, 다른 AX 도구에 알린다.
    void OnSave(object sender, RoutedEventArgs e)
    {
        var keys = new Dictionary<string, string>();
        foreach (var (row, box) in _keys)
        {
            string text = box.Text.Trim();
            // The first unreadable key stops the save before anything is written. It switches to
            // the page that holds the rows and focuses that box. Empty text is accepted and saved
            // as "".
            if (text.Length > 0 && !ShortcutKey.TryParse(text, out _))
            {
                ShowPage(SettingsPage.Help);
                box.Focus();
                AxMessage.Tell(this, "단축키", $"{row.Label}: '{text}' 는 키로 읽을 수 없습니다", AxMessageIcon.Warning);
                return;
            }
            keys[row.Id] = text;
        }
        var common = _host.Common;
        try
        {
            // Shortcuts are written before the general values. If SetGeneral throws, the shortcuts
            // are already saved.
            common.SetShortcuts(keys);
            common.SetGeneral(CaptureBox.Text.Trim(), ForceBox.IsChecked == true);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            AxMessage.Tell(this, "설정", "설정을 저장하지 못했습니다 · " + x.Message, AxMessageIcon.Warning);
            return;
        }
        _host.Relay?.Reload();
        ToolSignal.Post(ToolSignalKind.SettingsChanged);
        // Fill runs again so the boxes show the values as they were stored.
        Fill();
        _host.Notify("설정을 저장했습니다");
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();
}
