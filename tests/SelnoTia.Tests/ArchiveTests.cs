using SelnoTia.Core.Data;
using SkiaSharp;

namespace SelnoTia.Tests;

public class ArchiveTests
{
    private static readonly byte[] Print = Jpegs.Solid(SKColors.White);
    private static readonly byte[] Shot = Jpegs.Solid(SKColors.Gray);

    [Fact]
    public async Task SavedSessionsAreListedNumberedAndDeleted()
    {
        var root = Directory.CreateTempSubdirectory().FullName;

        // Only the print is mandatory: without it nothing is written and no number is taken.
        Assert.Null(await SessionPhotoArchive.SaveAsync(root, [], [Shot]));
        var first = await SessionPhotoArchive.SaveAsync(root, Print, [Shot, Shot]);
        var second = await SessionPhotoArchive.SaveAsync(root, Print, [Shot]);

        var today = SessionPhotoArchive.ListToday(root);
        Assert.Equal([2, 1], today.Select(s => s.Number));
        Assert.Equal(first!.ShareFiles, today[1].Files);
        Assert.Equal(2, today[1].RawFiles.Count);
        Assert.Equal(second!.ComposedFilePath, today[0].PrintPath);
        // A "Sessions" folder in the settings means its parent, the archive root.
        var viaSessions = SessionPhotoArchive.ListSessions(Path.Combine(root, "Sessions"), SessionPhotoArchive.DayTagFor(DateTime.Now));
        Assert.Equal(2, viaSessions.Count);

        SessionPhotoArchive.DeleteSession(today[1]);

        Assert.All(first.ShareFiles, f => Assert.False(File.Exists(f)));
        Assert.Equal(2, Assert.Single(SessionPhotoArchive.ListToday(root)).Number);

        // Gallery days run newest first by date, across the turn of a month.
        Directory.CreateDirectory(Path.Combine(root, "300625"));
        Directory.CreateDirectory(Path.Combine(root, "010725"));
        Assert.Equal([SessionPhotoArchive.DayTagFor(DateTime.Now), "010725", "300625"],
            SessionPhotoArchive.ListDays(root).Select(d => d.Tag));
    }

    [Fact]
    public async Task AiSessionKeepsCameraRawsBesideTheReservedAiFiles()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var slot = SessionPhotoArchive.Reserve(root);

        // The second AI edit failed (empty): it is skipped, the numbering still follows the shot.
        var saved = await SessionPhotoArchive.SaveAsync(root, Print, [Shot, []], shotsAreAi: true,
            reserved: slot, cameraRaws: [Shot, Shot]);

        var session = Assert.Single(SessionPhotoArchive.ListToday(root));
        Assert.Equal(2, session.RawFiles.Count);
        var ai = Assert.Single(session.AiFiles);
        Assert.Equal(Path.Combine(slot.DayFolder, SessionPhotoArchive.ShotFileName(slot, 0, 2, ai: true)), ai);
        Assert.Equal(session.Files, saved!.ShareFiles);
    }
}
