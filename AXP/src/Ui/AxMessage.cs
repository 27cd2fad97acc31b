using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVRARO;

/// <summary>AX 메시지 상자의 그림: 기본(알림), 경고, 오류.</summary>
public enum AxMessageIcon { Info, Warning, Error }

/// <summary>AX 모양(어두운 창)의 메시지 상자: 알리기(확인 하나)와 묻기(두 단추).</summary>
public static class AxMessage
{
    /// <summary>알리고 확인을 기다립니다. detail 은 작은 글씨로 아래에 (골라 복사할 수 있게) 붙습니다.</summary>
    public static void Tell(Window? owner, string title, string message, AxMessageIcon icon = default, string? detail = null) =>
        Show(owner, title, message, "확인", null, icon, false, detail);

    /// <summary>묻고 ok 를 눌렀으면 true. danger 면 ok 가 되돌릴 수 없는 일(덮어쓰기 등)이라 붉게 그리고
    /// Enter 는 cancel 에 둡니다; 아니면 ok 가 기본 단추입니다. Esc·닫기는 늘 cancel.</summary>
    public static bool Confirm(Window? owner, string title, string message, string ok, string cancel,
        AxMessageIcon icon, bool danger, string? detail) =>
        Show(owner, title, message, ok, cancel, icon, danger, detail);

    /// <summary>
    /// These brushes are shared by every dialog. They are frozen so they cannot change and can be
    /// used from any thread.
    /// </summary>
    private static readonly Brush Back = Frozen(0x1B, 0x1B, 0x1B), Line = Frozen(0x44, 0x44, 0x44),
        Text = Frozen(0xDD, 0xDD, 0xDD), Dim = Frozen(0x88, 0x88, 0x88), Title = Frozen(0xEE, 0xEE, 0xEE),
        Field = Frozen(0x26, 0x26, 0x26), Accent = Frozen(0x4F, 0xC3, 0xF7), Danger = Frozen(0xE5, 0x57, 0x4F),
        Amber = Frozen(0xE8, 0xC8, 0x72);

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static bool Show(Window? owner, string title, string message, string ok, string? cancel,
        AxMessageIcon icon, bool danger, string? detail)
    {
        // The dialog shows in the taskbar only when it has no owner; otherwise a borderless dialog
        // would have no taskbar entry to return to.
        var window = new Window
        {
            Title = title,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = owner == null,
            Background = Back,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            MinWidth = 320,
            MaxWidth = 560,
            WindowStartupLocation = owner is { IsLoaded: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        // WPF throws if Owner is set to a window that has not been shown, so an unloaded owner is
        // skipped. Startup then falls back to CenterScreen above.
        if (owner is { IsLoaded: true }) window.Owner = owner;

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Info gets no glyph; the head then holds only the title.
        if (icon != AxMessageIcon.Info)
        {
            var glyph = new TextBlock
            {
                Text = icon == AxMessageIcon.Error ? "⛔" : "⚠",
                Foreground = icon == AxMessageIcon.Error ? Danger : Amber,
                FontSize = 18,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The glyph docks left and the title, added last, fills what remains.
            DockPanel.SetDock(glyph, Dock.Left);
            head.Children.Add(glyph);
        }
        head.Children.Add(new TextBlock
        {
            Text = title, Foreground = Title, FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        });
        body.Children.Add(head);
        body.Children.Add(new TextBlock { Text = message, Foreground = Text, TextWrapping = TextWrapping.Wrap });
        // The detail goes in a read-only TextBox so it can be selected and copied. MaxHeight 200
        // makes long text scroll instead of growing the window.
        if (!string.IsNullOrEmpty(detail))
            body.Children.Add(new TextBox
            {
                Text = detail, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 200,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(6, 4, 6, 4), FontSize = 11, Foreground = Dim, Background = Field,
                BorderThickness = new Thickness(0),
            });

        // This stays false unless ok is clicked, so Esc, closing and cancel all return false.
        var answer = false;
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var okButton = MakeButton(ok, danger ? Danger : Accent, Brushes.Black);
        okButton.Click += (_, _) => { answer = true; window.Close(); };
        buttons.Children.Add(okButton);
        // When there is no cancel button, ok also takes Esc so a Tell closes with Esc. When there
        // is one, Esc goes to cancel.
        if (cancel != null)
        {
            var cancelButton = MakeButton(cancel, Field, Text);
            cancelButton.IsCancel = true;
            // With danger, Enter goes to cancel and ok is never the default, so a stray Enter
            // cannot confirm.
            cancelButton.IsDefault = danger;
            buttons.Children.Add(cancelButton);
        }
        else okButton.IsCancel = true;
        okButton.IsDefault = !danger;
        body.Children.Add(buttons);

        window.Content = body;
        // The window has no title bar, so it can be dragged from anywhere. The Pressed check is
        // there because DragMove throws when the button is not down.
        window.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) window.DragMove(); };
        // This blocks until the window closes, and only then is answer read.
        window.ShowDialog();
        return answer;
    }

    private static Button MakeButton(string text, Brush back, Brush fore)
    {
        var button = new Button
        {
            Content = text, MinWidth = 76, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 5, 12, 5),
            Foreground = fore, Background = back, BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
        };
        // 기본 Aero 테두리 대신 평평한 단추
        var face = new FrameworkElementFactory(typeof(Border));
        // TemplateBinding lets the Background and Padding set on the button reach the Border;
        // without it the colours passed in would not show.
        face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        face.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        // The content stays centred even when MinWidth stretches the button wider than its text.
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        face.AppendChild(content);
        button.Template = new ControlTemplate(typeof(Button)) { VisualTree = face };
        return button;
    }
}
