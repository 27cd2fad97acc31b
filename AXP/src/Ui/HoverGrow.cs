using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EVRARO;

/// <summary>마우스를 올리면 그 배율(Scale)만큼 살짝 커지는 붙임 속성. 1 이면 그대로.</summary>
public static class HoverGrow
{
    public static readonly DependencyProperty ScaleProperty = DependencyProperty.RegisterAttached(
        "Scale", typeof(double), typeof(HoverGrow), new PropertyMetadata(1.0, OnScaleChanged));

    public static double GetScale(DependencyObject element) => (double)element.GetValue(ScaleProperty);

    public static void SetScale(DependencyObject element, double scale) => element.SetValue(ScaleProperty, scale);

    static void OnScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        // 한 번만 걸리도록 뗐다가 붙인다.
        element.MouseEnter -= OnEnter;
        element.MouseLeave -= OnLeave;
        element.MouseEnter += OnEnter;
        element.MouseLeave += OnLeave;
        // If the mouse is already over the element, the new scale applies now instead of at the
        // next enter.
        if (element.IsMouseOver) Grow(element, (double)e.NewValue);
    }

    static void OnEnter(object sender, MouseEventArgs e) => Grow((UIElement)sender, GetScale((UIElement)sender));

    static void OnLeave(object sender, MouseEventArgs e) => Grow((UIElement)sender, 1);

    static void Grow(UIElement element, double to)
    {
        // A frozen transform, or any transform that is not a ScaleTransform, is replaced by a
        // fresh one centred on the element. Any other RenderTransform is lost.
        if (element.RenderTransform is not ScaleTransform scale || scale.IsFrozen)
        {
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.RenderTransform = scale = new ScaleTransform();
        }
        // No From is set, so the animation starts from the current value and leaving mid-grow
        // reverses smoothly.
        var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
    }
}
