using Xunit;

namespace EVRARO;

/// <summary>파형: WAV 를 구간별 최솟값·최댓값·제곱 평균으로 읽기(WavPeaks → AudioPeaks), 디스크 캐시(WaveCache).</summary>
public sealed class WaveTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("axp-wave-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>8 kHz 16-bit 모노 WAV. claim 은 머리에 적는 표본 수(잘린 파일 흉내).</summary>
    string Wav(short[] samples, int? claim = null, string name = "a.wav")
    {
        string path = Path.Combine(_dir, name);
        using var w = new BinaryWriter(File.Create(path));
        // claim may exceed the samples written, so the header promises more data than the file
        // holds.
        int data = (claim ?? samples.Length) * 2;
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        // The format chunk is PCM (1), one channel, 8000 Hz, byte rate 16000 = 8000 × 2, block
        // align 2 and 16 bits.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
        foreach (short s in samples) w.Write(s);
        return path;
    }

    static (WaveRead?, AudioPeaks) Read(string path, double bucket)
    {
        var peaks = new AudioPeaks(1, bucket);
        var read = WavPeaks.TryRead(path, 1, bucket, peaks.Append, CancellationToken.None);
        return (read, peaks);
    }

    [Fact]
    public void AWavGivesMinMaxAndMeanSquarePerBucket()
    {
        // 10 ms 구간 = 80 표본: 첫 구간은 +0.5 한결같이, 둘째는 ±0.25 번갈아
        var samples = new short[160];
        // 16384 / 32768 = 0.5. Below, ±8192 gives ±0.25, whose square is 0.0625.
        for (int i = 0; i < 80; i++) samples[i] = 16384;
        for (int i = 80; i < 160; i++) samples[i] = (short)(i % 2 == 0 ? 8192 : -8192);
        var (read, peaks) = Read(Wav(samples), 0.01);

        Assert.Equal(WaveRead.Sample, read);
        Assert.Equal(2, peaks.Count);
        Assert.Equal([0f, -0.25f], peaks.Min[0]);           // 외곽선은 0 을 품는다
        Assert.Equal([0.5f, 0.25f], peaks.Max[0]);
        // The mean square of a constant 0.5 is 0.25.
        Assert.Equal(0.25f, peaks.Square[0][0], 5);
        Assert.Equal(0.0625f, peaks.Square[0][1], 5);
        Assert.Equal(0.5f, peaks.Peak);
    }

    [Fact]
    public void LongBucketsReadOnlyTheirFirstWindow()
    {
        // 0.5 초 구간 = 4000 표본 > 1024: 구간 첫 창 뒤의 큰 표본은 보지 않는다
        var samples = new short[8000];
        // 3277 / 32768 ≈ 0.1. The 32767 at index 2000 lies past the first 1024-sample window, so
        // it must not count.
        samples[10] = 3277;
        samples[2000] = 32767;
        var (read, peaks) = Read(Wav(samples), 0.5);

        Assert.Equal(WaveRead.PeakWindow, read);
        Assert.Equal(2, peaks.Count);
        Assert.Equal(0.1f, peaks.Max[0][0], 3);
        Assert.Equal(0.1f, peaks.Peak, 3);
    }

    [Fact]
    public void ATruncatedWavKeepsWhatParsedAndAnythingElseIsNotAWav()
    {
        var samples = new short[200];
        Array.Fill(samples, (short)16384);
        // The header claims 800 samples but holds 200. The read stops at end of file and keeps the
        // partial last bucket.
        var (read, peaks) = Read(Wav(samples, claim: 800), 0.01);
        Assert.Equal(WaveRead.Sample, read);
        Assert.Equal(3, peaks.Count);                      // 80 + 80 + 40 표본

        string text = Path.Combine(_dir, "b.wav");
        File.WriteAllText(text, "not a riff file at all, just text");
        // A non-RIFF file gives null, not an empty result.
        Assert.Null(Read(text, 0.01).Item1);
    }

    [Fact]
    public void TheCacheGivesBackWhatWasSavedUntilTheSourceChangesOrTheFileBreaks()
    {
        string source = Wav([1, 2, 3]), cache = Path.Combine(_dir, "cache");
        var peaks = new AudioPeaks(2, 0.01) { Sampled = true, Done = true };
        peaks.Append([[-0.5f, -0.1f], [-0.2f, 0f]], [[0.5f, 0.3f], [0.1f, 0.2f]], [[0.2f, 0.05f], [0.01f, 0.02f]]);
        WaveCache.Save(cache, source, peaks, 160);

        var back = WaveCache.Load(cache, source, 2, 160);
        Assert.True(back is { Done: true, Sampled: true, Count: 2, Channels: 2, Bucket: 0.01 });
        Assert.Equal(peaks.Min[1], back.Min[1]);
        Assert.Equal(peaks.Max[0], back.Max[0]);
        Assert.Equal(peaks.Square[1], back.Square[1]);
        // Peak comes back as 0.5, the largest magnitude among the saved values.
        Assert.Equal(0.5f, back.Peak);

        string entry = Directory.GetFiles(cache, "*.wave").Single();
        // Cutting the entry to 30 bytes leaves a cache file that cannot be read in full.
        File.WriteAllBytes(entry, File.ReadAllBytes(entry)[..30]);
        Assert.Null(WaveCache.Load(cache, source, 2, 160));   // 깨진 캐시는 없는 셈

        WaveCache.Save(cache, source, peaks, 160);
        File.AppendAllText(source, "x");
        Assert.Null(WaveCache.Load(cache, source, 2, 160));   // 바뀐 원본은 다시 읽는다
    }
}
