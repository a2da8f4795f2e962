/*
 * Keeps a learned estimate of fal.ai generation time in a text file under local application data.
 * PredictedDuration reads the file on each access. RecordSuccess blends a newly measured time into
 * the estimate and writes the result back, swallowing any file errors.
 */
using System.Globalization;

namespace SelnoTia.Core.AI;

/// <summary>Uczy się typowego czasu generowania zdjęcia na fal.ai.</summary>
public static class BoothFalTiming
{
    private const double DefaultEstimate = 45;
    private const double MinEstimate = 20;
    private const double MaxEstimate = 180;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelnoTia", "fal-timing.txt");

    public static double PredictedDuration
    {
        get
        {
            try
            {
                // A missing, unreadable or unparsable file, or a saved value below 20, falls back
                // to 45 seconds; larger values are capped at 180.
                if (double.TryParse(File.ReadAllText(FilePath), NumberStyles.Float, CultureInfo.InvariantCulture, out var saved) && saved >= MinEstimate)
                    return Math.Min(MaxEstimate, saved);
            }
            catch
            {
            }
            return DefaultEstimate;
        }
    }

    public static void RecordSuccess(double seconds)
    {
        // Durations under 8 s or over 600 s are ignored and leave the estimate unchanged.
        if (seconds < 8 || seconds > 600)
            return;

        var currentPrediction = PredictedDuration;
        // When a saved file exists, the new time gets 55% weight: an estimate of 45 and a 65 s run
        // give 20.25 + 35.75 = 56. Without a saved file, the measured time is used directly before
        // clamping.
        var blended = currentPrediction >= MinEstimate && File.Exists(FilePath)
            ? currentPrediction * 0.45 + seconds * 0.55
            : seconds;
        var clamped = Math.Min(MaxEstimate, Math.Max(MinEstimate, blended));

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, clamped.ToString(CultureInfo.InvariantCulture));
        }
        catch
        {
        }
    }

    public static string FormatClock(double seconds)
    {
        // Rounds to whole seconds and clamps negatives to zero, so 125.4 becomes "2:05".
        var total = Math.Max(0, (int)Math.Round(seconds));
        var min = total / 60;
        var sec = total % 60;
        return $"{min}:{sec:00}";
    }
}
