/*
 * Rewrites a log so that it keeps only entries from the last retentionDays days. It does nothing
 * for zero or negative days or a missing file. IO and access errors are swallowed, leaving the
 * file as it was.
 */
using System.Globalization;

namespace AirClip.Logging;

internal static class LogPruner
{
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";

    public static void Prune(string logPath, int retentionDays)
    {
        if (retentionDays <= 0 || !File.Exists(logPath))
        {
            return;
        }

        try
        {
            var cutoff = DateTime.Now.AddDays(-retentionDays);
            var lines = File.ReadAllLines(logPath);
            var kept = new List<string>(lines.Length);
            // A line with no timestamp, such as a stack trace line, follows the decision for the
            // last timestamped line. Lines before any timestamp are kept.
            var keepContinuation = true;
            foreach (var line in lines)
            {
                if (TryParseTimestamp(line, out var timestamp))
                {
                    keepContinuation = timestamp >= cutoff;
                }

                if (keepContinuation)
                {
                    kept.Add(line);
                }
            }

            // The file is rewritten only when at least one line was dropped.
            if (kept.Count == lines.Length)
            {
                return;
            }

            File.WriteAllLines(logPath, kept);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static bool TryParseTimestamp(string line, out DateTime timestamp)
    {
        timestamp = default;
        // Only the first 19 characters are parsed, so the level and message after them don't
        // affect the match.
        return line.Length >= TimestampFormat.Length
            && DateTime.TryParseExact(line[..TimestampFormat.Length], TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp);
    }
}
