namespace EVRARO;

/// <summary>파형을 어떻게 읽었나 - 못 읽음, WAV 전부, WAV 창 하나씩, ffmpeg 로 풀어서, 캐시에서.</summary>
public enum WaveRead { None, Sample, PeakWindow, Sampled, Full }

/// <summary>채널별 파형 - 구간마다 최솟값·최댓값·제곱 평균, 읽는 대로 덧붙는다.</summary>
public sealed class AudioPeaks(int channels, double bucketSeconds)
{
    public int Channels { get; } = channels;

    /// <summary>구간 하나의 길이(초).</summary>
    public double Bucket { get; } = bucketSeconds;

    public List<float>[] Min { get; } = Columns(channels);
    public List<float>[] Max { get; } = Columns(channels);
    public List<float>[] Square { get; } = Columns(channels);

    /// <summary>
    /// Read from channel 0; Append grows every channel by the same batch when the arrays match in
    /// length.
    /// </summary>
    public int Count => Min[0].Count;
    public bool Done { get; set; }

    /// <summary>ffmpeg 로 풀어 읽은(정확하지 않은) 파형인지.</summary>
    public bool Sampled { get; set; }

    /// <summary>지금까지 본 가장 큰 표본의 크기(0~1).</summary>
    public float Peak { get; private set; }

    /// <summary>[채널][구간] 묶음을 덧붙인다.</summary>
    public void Append(float[][] min, float[][] max, float[][] square)
    {
        for (int c = 0; c < Channels; c++)
        {
            Min[c].AddRange(min[c]);
            Max[c].AddRange(max[c]);
            Square[c].AddRange(square[c]);
            // The largest magnitude on either side, e.g. min -0.8 and max 0.5 give 0.8.
            foreach (float v in min[c]) Peak = Math.Max(Peak, -v);
            foreach (float v in max[c]) Peak = Math.Max(Peak, v);
        }
    }

    static List<float>[] Columns(int channels) => [.. Enumerable.Range(0, channels).Select(_ => new List<float>())];
}
