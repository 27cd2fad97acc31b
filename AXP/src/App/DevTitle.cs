using System.ComponentModel;
using System.Windows;

namespace EVRARO;

/// <summary>개발용 빌드의 창 제목 끝에 " [dev]" 를 붙여 배포본과 헷갈리지 않게 한다.</summary>
public static class DevTitle
{
    const string Tag = " [dev]";

    public static void Install()
    {
        if (!BuildInfo.IsDev) return;
        // A class handler reaches every Window's Loaded event, including windows created later.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            var window = (Window)sender;
            Mark(window);
            // 제목이 나중에 바뀌어도(재생 중인 파일 이름 등) 다시 붙인다
            DependencyPropertyDescriptor.FromProperty(Window.TitleProperty, typeof(Window))
                .AddValueChanged(window, (_, _) => Mark(window));
        }));
    }

    static void Mark(Window window)
    {
        // Setting Title raises the change handler again. The EndsWith check stops that second pass
        // from adding the tag twice.
        if (!window.Title.EndsWith(Tag, StringComparison.Ordinal)) window.Title += Tag;
    }
}
