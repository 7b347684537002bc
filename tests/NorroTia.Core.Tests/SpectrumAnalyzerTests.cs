/*
 * Tests SpectrumAnalyzer by pushing mono samples and reading bar levels from ComputeFrame, which
 * takes a frame time in seconds and fills the caller's array. A pure sine must peak in the
 * log-spaced band holding its frequency. Silence after sound must bring every bar to zero and set
 * IsSilent, and a bad FFT size or partial interleaved frames must throw.
 */
using NorroTia.Core.Audio;

namespace NorroTia.Core.Tests;

public class SpectrumAnalyzerTests
{
    private const int Rate = 48_000;
    private const int Bars = 16;

    [Fact]
    public void Sine_LightsTheBandHoldingItsFrequency()
    {
        // Exactly FFT bin 37 of a 2048 frame at 48 kHz, so no leakage blurs the answer.
        const double frequency = 37d * Rate / SpectrumAnalyzer.DefaultFftSize;
        // Bands split 35 Hz .. 14.5 kHz evenly on a log scale.
        var expectedBand = (int)(Bars * Math.Log(frequency / 35) / Math.Log(14_500d / 35));
        var analyzer = new SpectrumAnalyzer(Bars);
        analyzer.PushMonoSamples(Sine(frequency), Rate);

        var levels = new float[Bars];
        // One frame of a 60 Hz display; true means levels were produced.
        Assert.True(analyzer.ComputeFrame(1d / 60, levels));

        // With 37 × 48000 / 2048 = 867.1875 Hz, expectedBand is floor(16 × ln(867.19 / 35) /
        // ln(14500 / 35)) = floor(16 × 3.210 / 6.027) = floor(8.52) = 8.
        Assert.Equal(expectedBand, Array.IndexOf(levels, levels.Max()));
        Assert.True(levels[expectedBand] > 0.1f);
    }

    [Fact]
    public void Silence_AfterSound_SettlesToEmptyBarsAndSilent()
    {
        var analyzer = new SpectrumAnalyzer(Bars);
        var levels = new float[Bars];
        analyzer.PushMonoSamples(Sine(440), Rate);
        analyzer.ComputeFrame(1d / 60, levels);
        Assert.False(analyzer.IsSilent);

        // Each step pushes 800 silent samples, one 60 Hz frame at 48 kHz. Over 120 steps that is
        // two seconds for the bars to fall to zero.
        for (var frame = 0; frame < 120; frame++)
        {
            analyzer.PushSilence(800, Rate);
            analyzer.ComputeFrame(1d / 60, levels);
        }

        Assert.All(levels, level => Assert.Equal(0f, level));
        Assert.True(analyzer.IsSilent);
    }

    /// <summary>
    /// One full default frame of a sine at amplitude 0.5.
    /// </summary>
    private static float[] Sine(double frequency) => Enumerable.Range(0, SpectrumAnalyzer.DefaultFftSize)
        .Select(i => 0.5f * (float)Math.Sin(2 * Math.PI * frequency * i / Rate))
        .ToArray();

    [Fact]
    public void RefusesBadFftSizeAndPartialFrames()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new SpectrumAnalyzer(fftSize: 1000));
        // Three samples cannot split into two channels, so a partial frame is refused.
        Assert.Throws<ArgumentException>(() => new SpectrumAnalyzer().PushInterleavedSamples(new float[3], 2, Rate));
    }
}
