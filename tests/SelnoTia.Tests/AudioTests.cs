using NAudio.Wave;

namespace SelnoTia.Tests;

public class AudioTests
{
    [Fact]
    public void EveryCueTheSoundServicePlaysShipsAsAReadableWav()
    {
        // BoothSoundService reads these from the app folder and stays silent when one is missing.
        foreach (var cue in new[] { "countdown_1", "countdown_2", "countdown_3", "shutter", "success", "print", "error", "tap" })
        {
            using var reader = new WaveFileReader(Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", cue + ".wav"));
            Assert.True(reader.TotalTime > TimeSpan.Zero, cue);
        }
    }
}
