/*
 * Turns a block of captured audio bytes into an RMS level in decibels relative to full scale.
 * CalculateRmsDb delegates to CalculateRms, which picks a decoder from the wave format's encoding
 * and bit depth. Each decoder scales its samples into roughly -1..1, averages their squares and
 * takes the square root. Unsupported formats and blocks too short for one sample give an RMS of 0,
 * which becomes negative infinity.
 */
using NAudio.Wave;

namespace AirClip.Audio;

internal static class AudioLevelMeter
{
    public static double CalculateRmsDb(WaveFormat waveFormat, byte[] buffer, int offset, int count)
    {
        var rms = CalculateRms(waveFormat, buffer, offset, count);
        // A zero RMS has no logarithm, so silence or unsupported input maps to negative infinity.
        // Example: an RMS of 0.5 gives 20 × log10(0.5) ≈ -6.02 dB, and full scale (1.0) gives 0
        // dB.
        return rms <= 0 ? double.NegativeInfinity : 20 * Math.Log10(rms);
    }

    private static double CalculateRms(WaveFormat waveFormat, byte[] buffer, int offset, int count)
    {
        // Only 32-bit IEEE float is read as floating point, and its samples are used as stored
        // without rescaling.
        if (waveFormat.Encoding == WaveFormatEncoding.IeeeFloat && waveFormat.BitsPerSample == 32)
        {
            return CalculateFloat32Rms(buffer, offset, count);
        }

        if (waveFormat.Encoding == WaveFormatEncoding.Pcm)
        {
            return waveFormat.BitsPerSample switch
            {
                16 => CalculatePcm16Rms(buffer, offset, count),
                24 => CalculatePcm24Rms(buffer, offset, count),
                32 => CalculatePcm32Rms(buffer, offset, count),
                _ => 0
            };
        }

        return 0;
    }

    private static double CalculateFloat32Rms(byte[] buffer, int offset, int count)
    {
        // Trailing bytes that do not fill a whole sample are ignored, so a count of 0 to 3 returns
        // 0.
        var sampleCount = count / sizeof(float);
        if (sampleCount == 0)
        {
            return 0;
        }

        double sum = 0;
        for (var i = 0; i < sampleCount; i++)
        {
            var sample = BitConverter.ToSingle(buffer, offset + i * sizeof(float));
            sum += sample * sample;
        }

        return Math.Sqrt(sum / sampleCount);
    }

    private static double CalculatePcm16Rms(byte[] buffer, int offset, int count)
    {
        var sampleCount = count / sizeof(short);
        if (sampleCount == 0)
        {
            return 0;
        }

        double sum = 0;
        for (var i = 0; i < sampleCount; i++)
        {
            // Dividing by 32768 maps the signed 16-bit range onto -1.0 up to just under 1.0.
            var sample = BitConverter.ToInt16(buffer, offset + i * sizeof(short)) / 32768.0;
            sum += sample * sample;
        }

        return Math.Sqrt(sum / sampleCount);
    }

    private static double CalculatePcm24Rms(byte[] buffer, int offset, int count)
    {
        var sampleCount = count / 3;
        if (sampleCount == 0)
        {
            return 0;
        }

        double sum = 0;
        for (var i = 0; i < sampleCount; i++)
        {
            var position = offset + i * 3;
            // Packs three little-endian bytes into the low 24 bits of an int.
            var value = buffer[position] | (buffer[position + 1] << 8) | (buffer[position + 2] << 16);
            // Bit 23 is the 24-bit sign bit, and setting the top byte sign-extends the value.
            // Example: bytes 00 00 80 give 0x800000, which becomes -8388608 and scales to -1.0.
            if ((value & 0x800000) != 0)
            {
                value |= unchecked((int)0xFF000000);
            }

            var sample = value / 8388608.0;
            sum += sample * sample;
        }

        return Math.Sqrt(sum / sampleCount);
    }

    private static double CalculatePcm32Rms(byte[] buffer, int offset, int count)
    {
        var sampleCount = count / sizeof(int);
        if (sampleCount == 0)
        {
            return 0;
        }

        double sum = 0;
        for (var i = 0; i < sampleCount; i++)
        {
            // Dividing by 2^31 scales a 32-bit sample into -1.0 up to just under 1.0.
            var sample = BitConverter.ToInt32(buffer, offset + i * sizeof(int)) / 2147483648.0;
            sum += sample * sample;
        }

        return Math.Sqrt(sum / sampleCount);
    }
}
