/*
 * Tests HistoryStore with a new temporary root for each test. Rows come either from AddVideo or
 * from SQL written straight into history.db, so their created_at age can be set and no Bitmap is
 * needed. The tests cover List ordering, filtering and limit; renaming; deleting with files; age
 * and count cleanup; and opening a database whose table lacks the media columns.
 */
using DoShot.Core.History;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DoShot.Tests;

/// <summary>History job: HistoryStore in a temporary root (no Bitmaps: videos and SQL-inserted rows).</summary>
public class HistoryTests
{
    private static string NewFile(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        // One byte is enough for the file to exist, which AddVideo and the file checks need.
        File.WriteAllBytes(path, new byte[] { 1 });
        return path;
    }

    /// <summary>Adds a row the way the store would for an image or video, aged by daysOld.</summary>
    private static void InsertRow(string root, string file, double daysOld, string mediaType = "image")
    {
        // This second connection relies on the store, built earlier in each test, having already
        // created the history table.
        using var conn = new SqliteConnection("Data Source=" + Path.Combine(root, "history.db"));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO history(file_path, thumb_path, width, height, created_at, source, media_type, duration_ms)
            VALUES ($f, NULL, 10, 10, $c, 'test', $m, 0);
            """;
        cmd.Parameters.AddWithValue("$f", file);
        // created_at is written in round-trip "o" form, daysOld days before now.
        cmd.Parameters.AddWithValue("$c", DateTime.Now.AddDays(-daysOld).ToString("o"));
        cmd.Parameters.AddWithValue("$m", mediaType);
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void AddVideo_RegistersAnExistingFile_AndReturnsNullForAMissingOne()
    {
        var root = TestEnvironment.NewTempDir();
        using var store = new HistoryStore(root);
        var video = NewFile(root, "clip.mp4");

        // 65000 ms is 65 s, which the label shows as "1:05".
        var item = store.AddVideo(video, null, "record", 65000);

        Assert.NotNull(item);
        var listed = Assert.Single(store.List());
        Assert.Equal((item!.Id, video, HistoryMediaType.Video, 65000L, "1:05"),
            (listed.Id, listed.FilePath, listed.MediaType, listed.DurationMs, listed.DurationLabel));
        // A path with no file gives null and adds no row.
        Assert.Null(store.AddVideo(Path.Combine(root, "gone.mp4"), null, "record", 1));
        Assert.Single(store.List());
    }

    [Fact]
    public void List_FiltersByMediaType_NewestFirst_UpToTheLimit()
    {
        var root = TestEnvironment.NewTempDir();
        using var store = new HistoryStore(root);
        InsertRow(root, "img-old.png", 3);
        InsertRow(root, "img-new.png", 1);
        InsertRow(root, "img-mid.png", 2);
        InsertRow(root, "vid.mp4", 0, "video");

        // With no arguments, List mixes media types newest first: the 0-day video comes before the
        // 1-, 2- and 3-day images.
        Assert.Equal(new[] { "vid.mp4", "img-new.png", "img-mid.png", "img-old.png" },
            store.List().Select(i => i.FilePath));
        Assert.Equal(new[] { "img-new.png", "img-mid.png" },
            store.List(2, HistoryMediaType.Image).Select(i => i.FilePath));
        Assert.Equal("vid.mp4", Assert.Single(store.List(10, HistoryMediaType.Video)).FilePath);
    }

    /// <summary>
    /// Only the base name changes, and ".mp4" is kept. A blank name is refused, and "taken"
    /// collides with taken.mp4. On failure the row and the file stay at clip.mp4.
    /// </summary>
    [Theory]
    [InlineData("holiday.png", null, "holiday.mp4")]
    [InlineData("  ", "文件名不能为空。", "clip.mp4")]
    [InlineData("taken", "同名文件已存在。", "clip.mp4")]
    public void TryRename_KeepsTheExtension_AndRefusesBlankOrExistingNames(string newName, string? expectedError, string expectedFile)
    {
        var root = TestEnvironment.NewTempDir();
        using var store = new HistoryStore(root);
        NewFile(root, "taken.mp4");
        var item = store.AddVideo(NewFile(root, "clip.mp4"), null, "record", 0)!;

        Assert.Equal(expectedError == null, store.TryRename(item.Id, newName, out var error));

        Assert.Equal(expectedError, error);
        var expectedPath = Path.Combine(root, expectedFile);
        Assert.Equal(expectedPath, Assert.Single(store.List()).FilePath);
        Assert.True(File.Exists(expectedPath));
    }

    [Fact]
    public void Delete_RemovesTheRowAndItsFiles()
    {
        var root = TestEnvironment.NewTempDir();
        using var store = new HistoryStore(root);
        var item = store.AddVideo(NewFile(root, "clip.mp4"), null, "record", 0)!;
        // A file is written at the thumbnail path AddVideo chose, so Delete's removal of the
        // thumbnail can be seen.
        File.WriteAllBytes(item.ThumbPath, new byte[] { 1 });

        store.Delete(item.Id);

        Assert.Empty(store.List());
        Assert.False(File.Exists(item.FilePath));
        Assert.False(File.Exists(item.ThumbPath));
    }

    /// <summary>
    /// Rows are 0, 1, 5, 10 and 20 days old. A 7-day limit drops 10 and 20, while a 2-item limit
    /// keeps only the two newest. The second assert checks the files were deleted with the rows.
    /// </summary>
    [Theory]
    [InlineData(7, 100, new[] { "d0", "d1", "d5" })] // by age: rows older than 7 days go
    [InlineData(30, 2, new[] { "d0", "d1" })]        // by count: only the newest 2 stay
    public void Cleanup_PrunesByAgeThenByCount(int maxDays, int maxItems, string[] kept)
    {
        var root = TestEnvironment.NewTempDir();
        using var store = new HistoryStore(root);
        foreach (var days in new[] { 0, 1, 5, 10, 20 })
        {
            InsertRow(root, NewFile(root, "d" + days), days);
        }

        store.Cleanup(maxDays, maxItems);

        Assert.Equal(kept, store.List().Select(i => Path.GetFileName(i.FilePath)));
        // Order sorts the names, since GetFiles gives no guaranteed order.
        Assert.Equal(kept, Directory.GetFiles(root, "d*").Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// The table is created without media_type and duration_ms. Opening the store must add them,
    /// with the old row reading back as an image of 0 ms.
    /// </summary>
    [Fact]
    public void OlderTable_GainsMediaColumns_AndItsRowsReadBackAsImages()
    {
        var root = TestEnvironment.NewTempDir();
        using (var conn = new SqliteConnection("Data Source=" + Path.Combine(root, "history.db")))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE history (id INTEGER PRIMARY KEY AUTOINCREMENT, file_path TEXT NOT NULL, thumb_path TEXT,
                  width INTEGER NOT NULL, height INTEGER NOT NULL, created_at TEXT NOT NULL, source TEXT NOT NULL);
                INSERT INTO history(file_path, thumb_path, width, height, created_at, source)
                VALUES ('old.png', NULL, 800, 600, $c, 'capture');
                """;
            cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        using var store = new HistoryStore(root);

        var item = Assert.Single(store.List(10, HistoryMediaType.Image));
        Assert.Equal(("old.png", HistoryMediaType.Image, 0L), (item.FilePath, item.MediaType, item.DurationMs));
        Assert.Empty(store.List(10, HistoryMediaType.Video));
    }
}
