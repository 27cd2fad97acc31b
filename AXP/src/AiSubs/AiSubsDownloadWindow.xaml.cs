using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace EVRARO;

/// <summary>AI 자막 묶음을 받는 창: 진행을 보이고 그만둘 수 있다. 받던 조각은 남아 다음에 이어받는다.</summary>
public partial class AiSubsDownloadWindow : Window
{
    private readonly CancellationTokenSource _cancel = new();
    private bool _done;

    /// <summary>받기가 끝나면 한 번: null 은 다 받음, OperationCanceledException 은 그만둠, 그 밖은 실패.</summary>
    public event Action<Exception?>? Finished;

    public AiSubsDownloadWindow(Window owner)
    {
        InitializeComponent();
        Owner = owner;
    }

    /// <summary>
    /// This is async void, so every exception is caught inside; none may escape to the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Exception? failure = null;
        try
        {
            await AiSubsPack.DownloadAsync(new Progress<AiSubsProgress>(ShowProgress), _cancel.Token);
        }
        catch (Exception ex)
        {
            // 그만두지 않았는데 멈춘 연결(감시가 끊은 것)은 그만둠이 아니라 실패다.
            failure = ex is OperationCanceledException && !_cancel.IsCancellationRequested
                ? new TimeoutException("연결이 멈췄습니다", ex)
                : ex;
        }
        // _done is set before Close, so OnClosing lets this close through instead of turning it
        // into another stop.
        _done = true;
        Close();
        // Finished is raised after the window has closed, once per load.
        Finished?.Invoke(failure);
    }

    private void ShowProgress(AiSubsProgress progress)
    {
        // Once stopping, a late progress report would otherwise overwrite the stopping text.
        if (_cancel.IsCancellationRequested) return;
        // An unknown total shows 0 instead of dividing by zero.
        var fraction = progress.Total > 0 ? (double)progress.Done / progress.Total : 0;
        StepText.Text = progress.Label;
        Bar.Value = fraction;
        SizeText.Text = $"{progress.Done / 1e9:0.00} / {progress.Total / 1e9:0.00} GB · {fraction:P0}";
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Stop();

    // 닫기도 그만두기다 — 받던 조각을 디스크에 다 적은 뒤에 창이 닫힌다.
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_done) return;
        // The close is refused until the download has ended. OnLoaded closes the window again once
        // the pieces are written.
        e.Cancel = true;
        Stop();
    }

    private void Stop()
    {
        _cancel.Cancel();
        StepText.Text = "그만두는 중…";
        CancelButton.IsEnabled = false;
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
