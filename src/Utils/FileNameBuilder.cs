/*
 * Builds a recording file path from the configured name pattern, local time and quality preset.
 * When that name is already taken, it tries numbered variants and throws IOException once all of
 * them are in use.
 */
using System;
using System.IO;
using AirClip.Config;

namespace AirClip.Utils;

internal static class FileNameBuilder
{
    public static string BuildUniquePath(RecordingConfig config)
    {
        var now = DateTime.Now;
        var quality = RecordingQualityPresets.Get(config.RecordingQuality);
        var baseName = config.FileNamePattern
            .Replace("{Prefix}", config.Prefix)
            .Replace("{yyyyMMdd}", now.ToString("yyyyMMdd"))
            .Replace("{HHmmss}", now.ToString("HHmmss"))
            .Replace("{Ext}", quality.Extension);

        // Forces the preset's extension whether the pattern had none or a different one; for
        // example "clip" and "clip.avi" both become "clip.mp4".
        baseName = Path.ChangeExtension(baseName, $".{quality.Extension}");
        var path = Path.Combine(config.OutputFolder, baseName);
        if (!File.Exists(path))
        {
            return path;
        }

        var stem = Path.GetFileNameWithoutExtension(baseName);
        var ext = Path.GetExtension(baseName);
        // Tries suffixes from "_001" to "_999", e.g. "clip_001.mp4", and returns the first name
        // with no existing file.
        for (var i = 1; i < 1000; i++)
        {
            path = Path.Combine(config.OutputFolder, $"{stem}_{i:000}{ext}");
            if (!File.Exists(path))
            {
                return path;
            }
        }

        throw new IOException("Could not create a unique recording file name.");
    }
}
