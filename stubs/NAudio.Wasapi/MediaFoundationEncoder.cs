// Stands in for Windows' Media Foundation MP3 encoder (NAudio.Wave.MediaFoundationEncoder): pipes
// 16-bit PCM through Debian's lame.
using System.Diagnostics;
using System.Globalization;

namespace NAudio.Wave;

public class MediaFoundationEncoder
{
    /// <summary>Encodes the provider's 16-bit PCM at the asked bitrate in bits/s; throws when lame
    /// is missing or fails.</summary>
    public static void EncodeToMp3(IWaveProvider inputProvider, string outputFile, int desiredBitRate = 192000)
    {
        var format = inputProvider.WaveFormat;
        if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16)
            throw new ArgumentException("lame is given 16-bit PCM only", nameof(inputProvider));
        var arguments = string.Format(CultureInfo.InvariantCulture,
            "--quiet -r -s {0} --bitwidth 16 --signed --little-endian -m {1} -b {2} - \"{3}\"",
            format.SampleRate / 1000.0, format.Channels == 1 ? "m" : "j", desiredBitRate / 1000, outputFile);
        using var lame = Process.Start(new ProcessStartInfo("lame", arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true
        })!;
        var errors = lame.StandardError.ReadToEndAsync();
        var buffer = new byte[format.AverageBytesPerSecond];
        int read;
        try
        {
            while ((read = inputProvider.Read(buffer, 0, buffer.Length)) > 0)
                lame.StandardInput.BaseStream.Write(buffer, 0, read);
        }
        finally
        {
            lame.StandardInput.Close();
            lame.WaitForExit();
        }
        if (lame.ExitCode != 0)
            throw new InvalidOperationException($"lame failed with exit code {lame.ExitCode}: {errors.Result}");
    }
}
