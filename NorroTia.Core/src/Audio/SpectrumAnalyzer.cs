/*
 * Turns pushed PCM audio into a row of smoothed bar heights from 0 to 1 for a spectrum display.
 * The push methods write clamped samples into one ring buffer of FFT size per channel under a lock
 * and advance a frame counter. ComputeFrame, called with the elapsed time, takes a Hann-windowed
 * snapshot of the newest frames only when that counter moved, then runs the FFT outside the lock.
 * Power is averaged over channels, grouped into log-spaced bars, scaled against a slowly adapting
 * peak and mapped onto a 52 dB range, then smoothed over time and across neighbouring bars. A rate
 * change clears the buffers and makes the next ComputeFrame rebuild the bar-to-bin table, while a
 * channel change reallocates the buffers.
 */
using System;
using System.Linq;
using System.Numerics;

namespace NorroTia.Core.Audio;

public sealed class SpectrumAnalyzer
{
    public const int DefaultFftSize = 2048;
    public const int MinBarCount = 16;
    public const int MaxBarCount = 96;

    private readonly int _fftSize;
    private readonly int _fftBits;
    private readonly int _barCount;
    /// <summary>
    /// One ring buffer of FftSize samples per channel; all of them share _writeIndex, and the whole
    /// array is replaced when the channel count changes.
    /// </summary>
    private float[][] _channelBuffers;
    /// <summary>
    /// Windowed snapshots, oldest sample first, that ComputeFrame fills inside the lock and
    /// transforms after releasing it.
    /// </summary>
    private float[][] _channelFrames;
    private readonly float[] _window;
    private readonly float[] _real;
    private readonly float[] _imag;
    private readonly float[] _magnitudes;
    private readonly float[] _rawBands;
    private readonly float[] _smoothedBands;
    private readonly int[] _binStart;
    private readonly int[] _binEnd;
    private readonly float[] _tiltGain;
    private readonly int[] _bitReverse;
    private readonly float[] _cosTable;
    private readonly float[] _sinTable;

    /// <summary>
    /// Next slot to overwrite, which is also the oldest sample once the ring has wrapped.
    /// </summary>
    private int _writeIndex;
    private int _sampleRate;
    private int _lastConfiguredSampleRate;
    /// <summary>
    /// Counts pushed frames, silence included; ComputeFrame compares it with _lastProcessedSamples
    /// to tell whether anything arrived since the last call.
    /// </summary>
    private long _samplesWritten;
    private long _lastProcessedSamples;
    private double _silenceSeconds;
    private readonly object _sampleLock = new();
    /// <summary>
    /// Reference level for normalising bands, updated only on frames with signal; it starts inside
    /// 0.04..0.85 and only moves toward targets in that range.
    /// </summary>
    private float _autoPeak = 0.08f;

    public double SilenceThresholdSeconds { get; set; } = 1.5;

    public SpectrumAnalyzer(int barCount = 48, int fftSize = DefaultFftSize, int initialSampleRate = 48_000)
    {
        // A power of two has one set bit, so 2048 & 2047 is 0 while 3000 & 2999 is not; masked
        // ring indexing and the radix-2 FFT both depend on this.
        if ((fftSize & (fftSize - 1)) != 0 || fftSize < 256 || fftSize > 65536)
        {
            throw new ArgumentOutOfRangeException(nameof(fftSize), "FFT size must be a power of two from 256 to 65536.");
        }

        _fftSize = fftSize;
        _fftBits = BitOperationsLog2(fftSize);
        // Out-of-range bar counts and sample rates are clamped, not rejected: a barCount of 200
        // becomes 96.
        _barCount = Math.Clamp(barCount, MinBarCount, MaxBarCount);
        _sampleRate = Math.Clamp(initialSampleRate, 8_000, 192_000);
        _channelBuffers = [new float[_fftSize]];
        _channelFrames = [new float[_fftSize]];
        _window = new float[_fftSize];
        _real = new float[_fftSize];
        _imag = new float[_fftSize];
        _magnitudes = new float[_fftSize / 2];
        _rawBands = new float[_barCount];
        _smoothedBands = new float[_barCount];
        _binStart = new int[_barCount];
        _binEnd = new int[_barCount];
        _tiltGain = new float[_barCount];
        _bitReverse = new int[_fftSize];
        _cosTable = new float[_fftSize / 2];
        _sinTable = new float[_fftSize / 2];

        for (var index = 0; index < _fftSize; index++)
        {
            // Hann window with N - 1 in the denominator, so the first and last samples get weight
            // 0 and the edges of each snapshot taper off.
            _window[index] = 0.5f * (1f - MathF.Cos((2f * MathF.PI * index) / (_fftSize - 1)));
            _bitReverse[index] = ReverseBits(index, _fftBits);
        }

        for (var i = 0; i < _fftSize / 2; i++)
        {
            // Twiddle factors e^(-2πi·i/N) for i below N/2; a pass of length L reads every
            // (N/L)-th entry to get its own factors.
            var angle = -2f * MathF.PI * i / _fftSize;
            _cosTable[i] = MathF.Cos(angle);
            _sinTable[i] = MathF.Sin(angle);
        }

        RebuildFrequencyBins(_sampleRate);
    }

    public int BarCount => _barCount;
    public int FftSize => _fftSize;
    /// <summary>
    /// Silence time grows only while no new non-zero audio is processed, and MaxLevel must also
    /// have decayed, so fading bars do not count as silent.
    /// </summary>
    public bool IsSilent => _silenceSeconds >= SilenceThresholdSeconds && MaxLevel < 0.004f;
    public float MaxLevel { get; private set; }

    public void PushMonoSamples(ReadOnlySpan<float> samples, int sampleRate)
    {
        PushInterleavedSamples(samples, 1, sampleRate);
    }

    public void PushInterleavedSamples(ReadOnlySpan<float> samples, int channels, int sampleRate)
    {
        // A trailing partial frame throws instead of being dropped: 5 samples with 2 channels is
        // rejected.
        if (channels < 1 || channels > 32 || samples.Length % channels != 0)
        {
            throw new ArgumentException("Samples must contain complete frames of 1 to 32 channels.", nameof(channels));
        }

        if (samples.IsEmpty)
        {
            return;
        }

        lock (_sampleLock)
        {
            // A changed rate or channel count clears or replaces the buffers before this write, so
            // one snapshot never mixes formats.
            UpdateSampleRate(sampleRate);
            UpdateChannels(channels);
            var writeIndex = _writeIndex;
            var mask = _fftSize - 1;
            for (var sourceIndex = 0; sourceIndex < samples.Length; sourceIndex += channels)
            {
                for (var channel = 0; channel < channels; channel++)
                {
                    var sample = samples[sourceIndex + channel];
                    // NaN and infinities become 0 and other values are clamped to ±1.
                    _channelBuffers[channel][writeIndex] = float.IsFinite(sample) ? Math.Clamp(sample, -1f, 1f) : 0f;
                }
                // With 2048 slots, slot 2047 + 1 masks back to 0.
                writeIndex = (writeIndex + 1) & mask;
            }
            _writeIndex = writeIndex;
            _samplesWritten += samples.Length / channels;
        }
    }

    public void PushSilence(int frameCount, int sampleRate, int channels = 1)
    {
        if (channels < 1 || channels > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        if (frameCount <= 0)
        {
            return;
        }

        lock (_sampleLock)
        {
            UpdateSampleRate(sampleRate);
            UpdateChannels(channels);
            // More than FftSize zero frames would only overwrite the same slots again, so the loop
            // is capped, while the counter still advances by the full frameCount.
            var count = Math.Min(frameCount, _fftSize);
            var writeIndex = _writeIndex;
            var mask = _fftSize - 1;
            for (var index = 0; index < count; index++)
            {
                foreach (var buffer in _channelBuffers)
                {
                    buffer[writeIndex] = 0f;
                }

                writeIndex = (writeIndex + 1) & mask;
            }
            _writeIndex = writeIndex;
            _samplesWritten += frameCount;
        }
    }

    public bool ComputeFrame(double deltaSeconds, Span<float> destination)
    {
        if (destination.Length < _barCount)
        {
            throw new ArgumentException($"Destination length must be at least {_barCount}.", nameof(destination));
        }

        // A non-finite delta becomes 1/30 s, and every delta is held between 1/240 s and 0.25 s,
        // so a long stall cannot jump the smoothing in one step.
        var deltaClamped = (float)Math.Clamp(
            double.IsFinite(deltaSeconds) ? deltaSeconds : 1d / 30d,
            1d / 240d,
            0.25d);
        var isNewAudio = false;
        var windowedPeak = 0f;
        var sampleRate = 0;
        var channelFrames = _channelFrames;

        lock (_sampleLock)
        {
            // Without new frames the old buffer is not reprocessed; the frame is treated as silent
            // and the bars decay.
            isNewAudio = _samplesWritten != _lastProcessedSamples;
            _lastProcessedSamples = _samplesWritten;
            sampleRate = _sampleRate;
            channelFrames = _channelFrames;

            if (isNewAudio)
            {
                // Starting at _writeIndex walks the ring from oldest to newest. The peak is taken
                // before windowing, across all channels.
                var readIndex = _writeIndex;
                var mask = _fftSize - 1;
                for (var channel = 0; channel < _channelBuffers.Length; channel++)
                {
                    for (var index = 0; index < _fftSize; index++)
                    {
                        var raw = _channelBuffers[channel][(readIndex + index) & mask];
                        windowedPeak = MathF.Max(windowedPeak, MathF.Abs(raw));
                        channelFrames[channel][index] = raw * _window[index];
                    }
                }
            }
        }

        if (sampleRate != _lastConfiguredSampleRate)
        {
            RebuildFrequencyBins(sampleRate);
        }

        var hasSignal = isNewAudio && windowedPeak > 0.00001f;
        if (hasSignal)
        {
            _silenceSeconds = 0;
            // Each channel's transform adds power into _magnitudes, so the array is cleared once
            // per frame.
            Array.Clear(_magnitudes);
            foreach (var channel in channelFrames)
            {
                channel.CopyTo(_real, 0);
                Array.Clear(_imag);
                ExecuteFftInPlace();
            }

            for (var index = 0; index < _magnitudes.Length; index++)
            {
                // The square root of the mean power per bin gives an RMS over channels: stereo
                // magnitudes 0.4 and 0.2 give sqrt((0.16 + 0.04) / 2) ≈ 0.316.
                _magnitudes[index] = MathF.Sqrt(_magnitudes[index] / channelFrames.Length);
            }

            MapToLogBands();
        }
        else
        {
            _silenceSeconds += deltaClamped;
            Array.Clear(_rawBands);
        }

        // Exponential factors keep speed independent of frame rate. At 60 fps a bar closes about
        // 0.373 of the gap when rising and 0.132 when falling.
        var increase = 1f - MathF.Exp(-deltaClamped * 28f);
        var decay = 1f - MathF.Exp(-deltaClamped * 8.5f);
        var maxSmoothed = 0f;
        // Read before MaxLevel is overwritten, so the call that brings the bars to zero still
        // returns true.
        var hasNonZeroSmoothed = MaxLevel > 0.0005f;

        for (var index = 0; index < _barCount; index++)
        {
            var raw = _rawBands[index];
            var previous = _smoothedBands[index];
            var blend = raw > previous ? increase : decay;
            var smoothed = previous + (raw - previous) * blend;
            // Tiny residues snap to zero so that decaying bars actually reach zero.
            if (smoothed < 0.0015f)
            {
                smoothed = 0f;
            }
            _smoothedBands[index] = smoothed;
            if (smoothed > maxSmoothed) maxSmoothed = smoothed;
        }

        for (var index = 0; index < _barCount; index++)
        {
            // Edge bars reuse their own value for the missing neighbour, so the weights still sum
            // to 1; bars 0, 1, 0 filter to 0.14, 0.72, 0.14.
            var left = index > 0 ? _smoothedBands[index - 1] : _smoothedBands[index];
            var center = _smoothedBands[index];
            var right = index + 1 < _barCount ? _smoothedBands[index + 1] : _smoothedBands[index];
            var filtered = Math.Clamp(left * 0.14f + center * 0.72f + right * 0.14f, 0f, 1f);
            // Only the first BarCount entries are written; any extra length stays unchanged.
            destination[index] = filtered;
        }

        MaxLevel = maxSmoothed;
        return (hasSignal || maxSmoothed > 0.0005f) || hasNonZeroSmoothed;
    }

    private void UpdateSampleRate(int sampleRate)
    {
        // Rates outside 8 kHz to 192 kHz are ignored and the old rate is kept; buffers are cleared
        // only on a real change.
        if (sampleRate < 8_000 || sampleRate > 192_000 || sampleRate == _sampleRate)
        {
            return;
        }

        // Dropping old-rate samples leaves the frame counter alone, so ComputeFrame still sees the
        // push as new audio.
        _sampleRate = sampleRate;
        foreach (var buffer in _channelBuffers)
        {
            Array.Clear(buffer);
        }

        _writeIndex = 0;
    }

    private void UpdateChannels(int channels)
    {
        if (_channelBuffers.Length == channels)
        {
            return;
        }

        // Zeroed arrays replace the old ones. A ComputeFrame already past its lock keeps using the
        // snapshot array it captured.
        _channelBuffers = Enumerable.Range(0, channels).Select(_ => new float[_fftSize]).ToArray();
        _channelFrames = Enumerable.Range(0, channels).Select(_ => new float[_fftSize]).ToArray();
        _writeIndex = 0;
    }

    private void RebuildFrequencyBins(int sampleRate)
    {
        _lastConfiguredSampleRate = sampleRate;
        var nyquist = sampleRate * 0.5f;
        var minHz = 35f;
        // The bars span 35 Hz up to 14.5 kHz, or 92% of Nyquist if that is lower: about 10.1 kHz
        // at 22.05 kHz.
        var maxHz = MathF.Min(14_500f, nyquist * 0.92f);
        var minLog = MathF.Log(minHz);
        var maxLog = MathF.Log(maxHz);
        var maxBin = _fftSize / 2 - 1;
        var previousEnd = 1;

        for (var bar = 0; bar < _barCount; bar++)
        {
            var start01 = bar / (float)_barCount;
            var end01 = (bar + 1) / (float)_barCount;
            // Each bar covers an equal step in log frequency. With 48 bars every edge is about 13%
            // above the previous one, so bar 0 spans roughly 35 to 39.7 Hz.
            var fromHz = MathF.Exp(minLog + (maxLog - minLog) * start01);
            var toHz = MathF.Exp(minLog + (maxLog - minLog) * end01);
            // A bin index is Hz·N/rate; flooring the start, ceiling the end and clamping from bin
            // 1 gives each bar at least one bin and skips DC. At 48 kHz and 2048 points, bar 0
            // gets bins 1..2.
            var start = Math.Clamp((int)MathF.Floor(fromHz * _fftSize / sampleRate), 1, maxBin);
            var end = Math.Clamp((int)MathF.Ceiling(toHz * _fftSize / sampleRate), start, maxBin);

            // Low-frequency bands need multiple adjacent FFT bins. Overlap by one
            // bin when rounding would otherwise make bass and mid bands identical.
            if (start < previousEnd && bar > 0)
            {
                // At 48 kHz, bar 1 (about 39.7 to 45 Hz) first computes bins 1..2; it is moved to
                // bin 2 and shares only that bin with bar 0.
                start = Math.Min(previousEnd, maxBin);
                end = Math.Max(start, end);
            }

            _binStart[bar] = start;
            _binEnd[bar] = end;
            previousEnd = Math.Min(end, maxBin);
            var position = bar / (float)Math.Max(1, _barCount - 1);
            // The gain rises along a concave curve from 0.85 on the first bar to 1.6 on the last,
            // lifting higher bands relative to bass.
            _tiltGain[bar] = 0.85f + 0.75f * MathF.Pow(position, 0.85f);
        }
    }

    private void ExecuteFftInPlace()
    {
        var size = _fftSize;
        // Input permutation; swapping only when j > i makes each exchange exactly once.
        for (var i = 0; i < size; i++)
        {
            var j = _bitReverse[i];
            if (j > i)
            {
                (_real[i], _real[j]) = (_real[j], _real[i]);
                (_imag[i], _imag[j]) = (_imag[j], _imag[i]);
            }
        }

        for (var length = 2; length <= size; length <<= 1)
        {
            var half = length >> 1;
            // The k-th butterfly of a length-L pass uses entry k·N/L; at L = 2 only entry 0, a
            // factor of 1, is used.
            var tableStep = size / length;
            for (var i = 0; i < size; i += length)
            {
                var tableIndex = 0;
                for (var j = i; j < i + half; j++)
                {
                    var c = _cosTable[tableIndex];
                    var s = _sinTable[tableIndex];
                    tableIndex += tableStep;
                    var other = j + half;
                    // Multiplies the upper input by the twiddle c + is, then puts the sum at j and
                    // the difference at j + half.
                    var wr = c * _real[other] - s * _imag[other];
                    var wi = c * _imag[other] + s * _real[other];
                    _real[other] = _real[j] - wr;
                    _imag[other] = _imag[j] - wi;
                    _real[j] += wr;
                    _imag[j] += wi;
                }
            }
        }

        // Keep the original per-channel normalization (2 / fftSize). Mean square
        // summation over channels is applied after all buffers have been transformed.
        var scale = 2f / size;
        for (var i = 0; i < size / 2; i++)
        {
            var real = _real[i];
            var imag = _imag[i];
            // For real input the upper half of the bins mirrors the lower half, so only N/2 bins
            // are kept, each scaled by (2/N)².
            _magnitudes[i] += (real * real + imag * imag) * scale * scale;
        }
    }

    private void MapToLogBands()
    {
        var maxRaw = 0f;
        for (var bar = 0; bar < _barCount; bar++)
        {
            var start = _binStart[bar];
            var end = _binEnd[bar];
            var sumSquare = 0f;
            var peak = 0f;
            // The bin range is inclusive, so start equal to end still averages one bin.
            var count = end - start + 1;
            for (var bin = start; bin <= end; bin++)
            {
                var magnitude = _magnitudes[bin];
                sumSquare += magnitude * magnitude;
                if (magnitude > peak) peak = magnitude;
            }

            // RMS with a peak term keeps a kick drum or voice fundamental readable
            // without making a single FFT bin jump the whole frame.
            var raw = (MathF.Sqrt(sumSquare / count) * 0.65f + peak * 0.35f) * _tiltGain[bar];
            if (raw > maxRaw) maxRaw = raw;
            _rawBands[bar] = raw;
        }

        // Only frames with signal reach this point. The loudest bar pulls _autoPeak up by 18% of
        // the gap or down by 1.5%, so bursts register within a few frames and quiet passages lower
        // the reference slowly.
        var target = Math.Clamp(maxRaw, 0.04f, 0.85f);
        _autoPeak = target > _autoPeak
            ? _autoPeak + (target - _autoPeak) * 0.18f
            : _autoPeak + (target - _autoPeak) * 0.015f;

        for (var bar = 0; bar < _barCount; bar++)
        {
            // The divisor is at least 0.02, and the tiny offset keeps Log10 defined for a zero
            // band.
            var normalized = _rawBands[bar] / MathF.Max(_autoPeak, 0.02f);
            var db = 20f * MathF.Log10(normalized + 0.000001f);
            // Maps -52..0 dB relative to the reference onto 0..1. A band at a tenth of _autoPeak
            // is -20 dB, which gives 32/52 ≈ 0.615, and the 1.35 power lowers that to about 0.52.
            var visible01 = Math.Clamp((db + 52f) / 52f, 0f, 1f);
            _rawBands[bar] = MathF.Pow(visible01, 1.35f);
        }
    }

    private static int BitOperationsLog2(int value)
    {
        var shift = 0;
        // Counts the shifts until the value reaches zero, which is floor(log2); 2048 gives 11.
        while ((value >>= 1) != 0)
        {
            shift++;
        }
        return shift;
    }

    private static int ReverseBits(int value, int bitCount)
    {
        var reversed = 0;
        for (var index = 0; index < bitCount; index++)
        {
            // Shifts the low bit of value into reversed on each step: over 3 bits, 1 (001) becomes
            // 4 (100) and 6 (110) becomes 3 (011).
            reversed = (reversed << 1) | (value & 1);
            value >>= 1;
        }
        return reversed;
    }
}
