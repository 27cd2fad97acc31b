using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace EVRARO;

/// <summary>도구 탭에서 고른 도구.</summary>
public sealed class ToolRequestEventArgs(string id) : EventArgs
{
    public string Id { get; } = id;
}

/// <summary>AX 도구 창 위의 도구 막대: 도구 탭, 도구 바꾸기, 더 보기 메뉴, 보내기 메뉴, 창 전환 단축키.</summary>
public partial class AxToolbar : UserControl
{
    /// <summary>이 막대가 얹힌 창의 도구.</summary>
    const string Own = "axp";

    ContextMenu? _menu;
    UIElement? _keySource;

    /// <summary>다른 도구를 고름 — 그 도구를 여는 중.</summary>
    public event EventHandler<ToolRequestEventArgs>? ToolRequested;

    /// <summary>고른 도구를 열지 못함(도구 id).</summary>
    public event EventHandler<string>? ToolLaunchFailed;

    /// <summary>더 보기 메뉴의 설정.</summary>
    public event EventHandler? SettingsRequested;

    /// <summary>더 보기 메뉴가 열리기 직전 — 창이 제 줄을 더한다.</summary>
    public event Action<ContextMenu>? MenuOpening;

    /// <summary>잠깐 보여 줄 글(보냈습니다 등).</summary>
    public event EventHandler<string>? Notice;

    /// <summary>단축키 id → 키 글. 없으면 표의 기본 키.</summary>
    public Func<string, string>? LookUpShortcut { get; set; }

    /// <summary>이 창의 키를 막대가 듣는다(창 전환).</summary>
    public UIElement? KeySource
    {
        get => _keySource;
        set
        {
            // Detach from the old source first, so that swapping sources never leaves two elements
            // feeding keys into the toolbar.
            if (_keySource != null) _keySource.PreviewKeyDown -= OnSourceKey;
            _keySource = value;
            if (value != null) value.PreviewKeyDown += OnSourceKey;
        }
    }

    /// <summary>
    /// This is true from OnMore until the menu's Closed event clears _menu.
    /// </summary>
    public bool IsMenuOpen => _menu != null;

    public AxToolbar()
    {
        InitializeComponent();
        foreach (var tool in ToolTable.All)
        {
            // A Tick goes only between tabs, never before the first one.
            if (ToolTabs.Children.Count > 0) ToolTabs.Children.Add(new Border { Style = (Style)FindResource("Tick") });
            var tab = new RadioButton
            {
                Content = tool.Name, Tag = tool.Id, IsChecked = tool.Id == Own, Style = (Style)FindResource("ToolTab"),
            };
            tab.Click += (_, _) =>
            {
                // 이 창은 그대로 제 도구이므로 제 탭이 눌린 채 남는다.
                foreach (var t in ToolTabs.Children.OfType<RadioButton>()) t.IsChecked = Own.Equals(t.Tag);
                Request(tool.Id);
            };
            ToolTabs.Children.Add(tab);
        }
    }

    /// <summary>창 전환 단축키면 다음 · 이전 도구를 엽니다.</summary>
    public void HandleKey(KeyEventArgs e)
    {
        // A key that another handler has already taken is left alone.
        if (e.Handled) return;
        foreach (var def in Shortcuts.All.Where(s => s.Group == "창 전환"))
        {
            // Only tools.next and tools.previous act. Other ids in the group, and keys that cannot
            // be parsed, are skipped.
            var step = def.Id switch { "tools.next" => 1, "tools.previous" => -1, _ => 0 };
            if (step == 0 || !ShortcutKey.TryParse(KeyFor(def.Id), out var key) || !key.Matches(e)) continue;
            e.Handled = true;
            Switch(step);
            return;
        }
    }

    /// <summary>메뉴 한 줄. iconKey 의 그림은 메뉴를 여는 막대가 창의 자원에서 찾고, checkable 은 지금 켜져 있음(눌림표).</summary>
    public static MenuItem MenuLine(string header, string iconKey, Action act, bool checkable)
    {
        var item = new MenuItem { Header = header, IsChecked = checkable };
        var icon = new Path { Tag = iconKey, Width = 14, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 1.5 };
        // The icon stroke follows the item's Foreground, so the icon dims and highlights together
        // with the item.
        icon.SetBinding(Shape.StrokeProperty, new Binding(nameof(MenuItem.Foreground)) { Source = item });
        item.Icon = icon;
        item.Click += (_, _) => act();
        return item;
    }

    /// <summary>paths 를 다른 도구로 보내는 "보내기" 메뉴. 보낼 것이나 받을 도구가 없으면 null.</summary>
    public MenuItem? SendMenu(IReadOnlyList<string> paths)
    {
        // An empty selection gives null. A table with no other tool also gives null, through the
        // Count check below.
        if (paths.Count == 0) return null;
        var send = new MenuItem { Header = "보내기" };
        foreach (var tool in ToolTable.All.Where(t => t.Id != Own))
        {
            var item = new MenuItem { Header = tool.Name };
            item.Click += (_, _) => Send(tool, paths);
            send.Items.Add(item);
        }
        return send.Items.Count > 0 ? send : null;
    }

    /// <summary>
    /// If LookUpShortcut returns null, the default key from the shortcut table is used.
    /// </summary>
    string KeyFor(string id) => LookUpShortcut?.Invoke(id) ?? Shortcuts.Find(id).Key;

    void OnSourceKey(object sender, KeyEventArgs e) => HandleKey(e);

    void Switch(int step)
    {
        var tools = ToolTable.All;
        var at = tools.ToList().FindIndex(t => t.Id == Own);
        // The double modulo keeps the index non-negative. For example, with 2 tools, Own at 0 and
        // step −1: ((0−1)%2+2)%2 = 1.
        Request(tools[((at + step) % tools.Count + tools.Count) % tools.Count].Id);
    }

    async void Request(string id)
    {
        // Asking for this window's own tool does nothing. ToolRequested fires before the launch;
        // ToolLaunchFailed fires only if OpenAsync returns false.
        if (id == Own) return;
        ToolRequested?.Invoke(this, new ToolRequestEventArgs(id));
        if (!await ToolLauncher.OpenAsync(id)) ToolLaunchFailed?.Invoke(this, id);
    }

    async void Send(Tool tool, IReadOnlyList<string> paths) =>
        Notice?.Invoke(this, await ToolLauncher.SendAsync(tool.Id, paths)
            ? tool.Name + "(으)로 보냈습니다"
            : tool.Name + " 에 보내지 못했습니다");

    void OnToolSwitch(object sender, RoutedEventArgs e) => Switch(1);

    void OnMore(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = MoreTab, Placement = PlacementMode.Bottom };
        menu.Items.Add(MenuLine("설정", "Icon.Settings", () => SettingsRequested?.Invoke(this, EventArgs.Empty), false));
        // Lines the window adds here get their icons resolved by the loop below too, because they
        // are added first.
        MenuOpening?.Invoke(menu);
        // 메뉴는 창의 트리 밖이라 그림은 여기(창 안)서 찾아 둔다.
        foreach (var item in menu.Items.OfType<MenuItem>())
            if (item.Icon is Path { Tag: string key } icon)
            {
                icon.Data = TryFindResource(key) as Geometry;
                // ??= keeps a style that a line already carries.
                icon.Style ??= TryFindResource("Icon") as Style;
            }
        // Clearing _menu on close is what turns IsMenuOpen back to false.
        menu.Closed += (_, _) => _menu = null;
        _menu = menu;
        menu.IsOpen = true;
    }
}
