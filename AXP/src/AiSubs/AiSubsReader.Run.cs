namespace EVRARO;

internal sealed partial class AiSubsReader
{
    /// <summary>
    /// The work itself: reads wherever reading is due next, waits while nothing is, and writes
    /// the results once the whole film has been heard. Ends when stopped or on the first error.
    /// </summary>
    private async Task RunAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // No gap left anywhere — every cue is final.
                if (NextPlace(true) is null)
                {
                    Finish();
                    return;
                }
                // An IOException from the decoder lands in the catch below and ends the work.
                if (NextPlace(Eager) is { } place) await ReadFromAsync(place, _stop.Token);
                else await Task.Delay(200, _stop.Token);   // what is near the playhead is read
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }   // stopped — whatever broke off with it is no error
        catch (Exception error)
        {
            _log.Write("멈춤: " + error);
            // The loop does not restart after a failure; the caller decides what happens next.
            Failed?.Invoke(error.Message);
        }
    }
}
