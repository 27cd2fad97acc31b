namespace EVRARO;

/// <summary>One timed line of translated speech — the seconds its speech started and ended,
/// the translated text and the text as heard.</summary>
internal sealed record AiCue(double Start, double End, string Text, string Original);
