/*
 * Keeps a history of captured images and recorded videos. Metadata rows live in a SQLite file
 * under a root folder, and JPEG thumbnails go in a thumbs subfolder. Media files stay where they
 * were saved, and an image with no file on disk is written into the root. One connection is opened
 * in the constructor and shared by every method. Public methods take the _sync lock, while the
 * Unlocked helpers expect the caller to hold it already. Adding writes the thumbnail and then
 * inserts a row; deleting reads the row, removes it and only then removes its files.
 */
using Microsoft.Data.Sqlite;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace DoShot.Core.History;

/// <summary>
/// 本地图片 + 本地视频索引库：SQLite 存元数据；原图 PNG 由调用方写出（缺失时在此补写），视频为已落盘 .mp4。
/// </summary>
public sealed class HistoryStore : IDisposable
{
    private readonly string _dbPath;
    private readonly string _rootDir;
    /// <summary>
    /// The connection is opened once and used for the store's whole lifetime; calls on it are
    /// serialized through _sync.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly object _sync = new();

    public HistoryStore(string? rootDir = null)
    {
        // With no root given, the default is a folder under the user's local application data. The
        // thumbs and videos subfolders are created up front.
        _rootDir = rootDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DoShot", "history");
        Directory.CreateDirectory(_rootDir);
        Directory.CreateDirectory(Path.Combine(_rootDir, "thumbs"));
        Directory.CreateDirectory(Path.Combine(_rootDir, "videos"));
        _dbPath = Path.Combine(_rootDir, "history.db");
        // SQLite creates history.db on Open if it does not exist yet.
        _conn = new SqliteConnection("Data Source=" + _dbPath);
        _conn.Open();
        // The schema is ensured here, before any other method can query the table.
        EnsureSchema();
    }

    public string RootDirectory => _rootDir;

    private void EnsureSchema()
    {
        using (var c = _conn.CreateCommand())
        {
            // Only the base columns are created here. media_type and duration_ms are added
            // afterwards by EnsureColumn, so a database that lacks them gets them as well.
            c.CommandText = """
                CREATE TABLE IF NOT EXISTS history (
                  id INTEGER PRIMARY KEY AUTOINCREMENT,
                  file_path TEXT NOT NULL,
                  thumb_path TEXT,
                  width INTEGER NOT NULL,
                  height INTEGER NOT NULL,
                  created_at TEXT NOT NULL,
                  source TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_history_created ON history(created_at DESC);
                """;
            c.ExecuteNonQuery();
        }
        // The column defaults give rows that already exist "image" and a duration of 0.
        EnsureColumn("media_type", "TEXT NOT NULL DEFAULT 'image'");
        EnsureColumn("duration_ms", "INTEGER NOT NULL DEFAULT 0");
        using (var m = _conn.CreateCommand())
        {
            // This index is created only after EnsureColumn because it refers to media_type, which
            // may not exist before that call.
            m.CommandText = "CREATE INDEX IF NOT EXISTS ix_history_media ON history(media_type, created_at DESC);";
            m.ExecuteNonQuery();
        }
    }

    /// <summary>为旧版 history.db 补列（幂等）。</summary>
    private void EnsureColumn(string name, string definition)
    {
        using (var c = _conn.CreateCommand())
        {
            c.CommandText = "SELECT COUNT(*) FROM pragma_table_info('history') WHERE name=$n;";
            c.Parameters.AddWithValue("$n", name);
            if (Convert.ToInt64(c.ExecuteScalar()) > 0) { return; }
        }
        using var m = _conn.CreateCommand();
        // ALTER TABLE cannot take bound parameters, so the name and definition are spliced into
        // the text; both come from literals in EnsureSchema.
        m.CommandText = $"ALTER TABLE history ADD COLUMN {name} {definition};";
        m.ExecuteNonQuery();
    }

    public HistoryItem Add(Bitmap image, string? savedPath, string source)
    {
        lock (_sync)
        {
            // Images are always recorded with duration 0.
            return AddMedia(image, savedPath, source, HistoryMediaType.Image, 0L);
        }
    }

    /// <summary>登记录屏 MP4；预览帧可为空。</summary>
    public HistoryItem? AddVideo(string videoPath, Bitmap? previewFrame, string source, long durationMs)
    {
        lock (_sync)
        {
            // A blank or missing video path returns null without writing anything or throwing.
            if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath)) { return null; }
            var created = DateTime.Now;
            var fullPath = videoPath;
            // Width and height stay 0 when no preview frame is given.
            int w = 0;
            int h = 0;
            if (previewFrame != null)
            {
                w = previewFrame.Width;
                h = previewFrame.Height;
            }
            // The thumb path is recorded even when no preview frame is given, so the stored
            // thumb_path can point at a file that was never written; the unique suffix keeps it
            // from naming another item's thumbnail.
            var thumbPath = Path.Combine(_rootDir, "thumbs", Path.GetFileNameWithoutExtension(fullPath) + "_" + Guid.NewGuid().ToString("N") + ".jpg");
            if (previewFrame != null)
            {
                SaveThumb(previewFrame, thumbPath);
            }
            // The video is stored at the path the caller passed; it is not copied into the root
            // folder.
            return InsertHistory(fullPath, thumbPath, w, h, created, source, HistoryMediaType.Video, durationMs);
        }
    }

    private HistoryItem AddMedia(Bitmap image, string? savedPath, string source, HistoryMediaType mediaType, long durationMs)
    {
        var created = DateTime.Now;
        var fullPath = savedPath;
        // If the caller's file is absent, the bitmap is written as a PNG into the root folder and
        // that path is stored instead.
        if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
        {
            // Milliseconds are part of the name so that two captures within the same second get
            // different files.
            fullPath = Path.Combine(_rootDir, $"shot_{created:yyyyMMdd_HHmmss_fff}.png");
            image.Save(fullPath, ImageFormat.Png);
        }

        // Thumbnails take the media file's base name plus a unique suffix, so two media files with
        // the same base name in different folders get separate thumbnails.
        var thumbPath = Path.Combine(_rootDir, "thumbs", Path.GetFileNameWithoutExtension(fullPath) + "_" + Guid.NewGuid().ToString("N") + ".jpg");
        SaveThumb(image, thumbPath);

        // The stored size is the bitmap's own size, not the thumbnail's.
        return InsertHistory(fullPath, thumbPath, image.Width, image.Height, created, source, mediaType, durationMs);
    }

    private HistoryItem InsertHistory(string filePath, string? thumbPath, int width, int height, DateTime created, string source,
        HistoryMediaType mediaType, long durationMs)
    {
        using var cmd = _conn.CreateCommand();
        // The INSERT and last_insert_rowid run in one command on the same connection while the
        // lock is held, so the id returned belongs to this row.
        cmd.CommandText = """
            INSERT INTO history(file_path, thumb_path, width, height, created_at, source, media_type, duration_ms)
            VALUES ($f, $t, $w, $h, $c, $s, $m, $d);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$f", filePath);
        // A bound C# null is not accepted as a parameter value, so a missing thumb path is stored
        // as SQL NULL through DBNull.
        cmd.Parameters.AddWithValue("$t", thumbPath ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$w", width);
        cmd.Parameters.AddWithValue("$h", height);
        // Times are stored in the round-trip "o" text, which ReadItem parses back and which
        // queries sort through datetime().
        cmd.Parameters.AddWithValue("$c", created.ToString("o"));
        cmd.Parameters.AddWithValue("$s", source);
        // Any media type other than Video is written as "image".
        cmd.Parameters.AddWithValue("$m", mediaType == HistoryMediaType.Video ? "video" : "image");
        cmd.Parameters.AddWithValue("$d", durationMs);
        // The ?? only guards against a null scalar; a failed insert throws before this line.
        var id = (long)(cmd.ExecuteScalar() ?? 0L);
        return new HistoryItem(id, filePath, thumbPath, width, height, created, source, mediaType, durationMs);
    }

    public IReadOnlyList<HistoryItem> List(int limit = 100, HistoryMediaType? mediaType = null)
    {
        lock (_sync)
        {
            using var cmd = _conn.CreateCommand();
            if (mediaType == null)
            {
                // Rows come back newest first, ordered by the parsed timestamp rather than the raw
                // text.
                cmd.CommandText = """
                    SELECT id, file_path, thumb_path, width, height, created_at, source, media_type, duration_ms
                    FROM history
                    ORDER BY datetime(created_at) DESC
                    LIMIT $n;
                    """;
            }
            else
            {
                cmd.CommandText = """
                    SELECT id, file_path, thumb_path, width, height, created_at, source, media_type, duration_ms
                    FROM history
                    WHERE media_type = $m
                    ORDER BY datetime(created_at) DESC
                    LIMIT $n;
                    """;
                cmd.Parameters.AddWithValue("$m", mediaType == HistoryMediaType.Video ? "video" : "image");
            }

            // SQLite treats a negative LIMIT as no limit, so -1 returns every row.
            cmd.Parameters.AddWithValue("$n", limit);
            var list = new List<HistoryItem>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(ReadItem(reader));
            }
            return list;
        }
    }

    public void Delete(long id)
    {
        lock (_sync)
        {
            // 先取 id、file_path、thumb_path，再删记录与文件。

            HistoryItem? item = null;
            using (var get = _conn.CreateCommand())
            {
                get.CommandText = """
                    SELECT id, file_path, thumb_path, width, height, created_at, source, media_type, duration_ms
                    FROM history WHERE id=$id;
                    """;
                get.Parameters.AddWithValue("$id", id);
                using var reader = get.ExecuteReader();
                // An unknown id leaves item null; the DELETE then removes nothing and no file is
                // touched.
                if (reader.Read()) { item = ReadItem(reader); }
            }

            using (var del = _conn.CreateCommand())
            {
                del.CommandText = "DELETE FROM history WHERE id=$id;";
                del.Parameters.AddWithValue("$id", id);
                del.ExecuteNonQuery();
            }

            // Files are removed only after the row is gone. TryDeleteFile swallows failures, so a
            // locked file can remain on disk with no row pointing at it.
            TryDeleteFile(item?.FilePath);
            TryDeleteFile(item?.ThumbPath);
        }
    }

    /// <summary>
    /// 重命名文件及缩略图，同步更新 SQLite。
    /// </summary>
    public bool TryRename(long id, string newFileName, out string? error)
    {
        lock (_sync)
        {
            error = null;
            // The name is trimmed and invalid characters become underscores, so "a/b.png" becomes
            // "a_b.png".
            newFileName = SanitizeFileName(newFileName.Trim());
            if (string.IsNullOrWhiteSpace(newFileName))
            {
                error = "文件名不能为空。";
                return false;
            }

            HistoryItem? item = null;
            using (var get = _conn.CreateCommand())
            {
                get.CommandText = """
                    SELECT id, file_path, thumb_path, width, height, created_at, source, media_type, duration_ms
                    FROM history WHERE id=$id;
                    """;
                get.Parameters.AddWithValue("$id", id);
                using var reader = get.ExecuteReader();
                if (reader.Read()) { item = ReadItem(reader); }
            }

            if (item == null)
            {
                error = "记录不存在。";
                return false;
            }

            if (!File.Exists(item.FilePath))
            {
                error = "文件不存在或已被移动。";
                return false;
            }

            var dir = Path.GetDirectoryName(item.FilePath)!;
            var ext = Path.GetExtension(item.FilePath);
            // The item's original extension is enforced. For a .png item, "new.txt" becomes
            // "new.png" and "new" also becomes "new.png".
            if (!newFileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            {
                newFileName = Path.GetFileNameWithoutExtension(newFileName) + ext;
            }

            var newFullPath = Path.Combine(dir, newFileName);
            // The case-insensitive comparison lets a rename that only changes case pass when
            // File.Exists finds the same file under its other spelling.
            if (File.Exists(newFullPath) && !string.Equals(newFullPath, item.FilePath, StringComparison.OrdinalIgnoreCase))
            {
                error = "同名文件已存在。";
                return false;
            }

            try
            {
                // An ordinal comparison here means a rename that only changes case still reaches
                // File.Move.
                if (!string.Equals(newFullPath, item.FilePath, StringComparison.Ordinal))
                {
                    File.Move(item.FilePath, newFullPath);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            var newThumb = item.ThumbPath;
            if (!string.IsNullOrWhiteSpace(item.ThumbPath) && File.Exists(item.ThumbPath))
            {
                // The renamed thumbnail drops the unique suffix and takes the new base name, so
                // "new.png" gets "thumbs/new.jpg".
                newThumb = Path.Combine(Path.GetDirectoryName(item.ThumbPath)!,
                    Path.GetFileNameWithoutExtension(newFileName) + ".jpg");
                try
                {
                    if (!string.Equals(item.ThumbPath, newThumb, StringComparison.Ordinal))
                    {
                        File.Move(item.ThumbPath, newThumb);
                    }
                }
                catch
                {
                    // If moving the thumbnail fails, the old thumb path is kept and the rename
                    // still reports success.
                    newThumb = item.ThumbPath;
                }
            }

            // The row is updated only after the media file has moved, so a failed move leaves the
            // record as it was.
            using var upd = _conn.CreateCommand();
            upd.CommandText = "UPDATE history SET file_path=$f, thumb_path=$t WHERE id=$id;";
            upd.Parameters.AddWithValue("$f", newFullPath);
            upd.Parameters.AddWithValue("$t", newThumb ?? (object)DBNull.Value);
            upd.Parameters.AddWithValue("$id", id);
            upd.ExecuteNonQuery();
            return true;
        }
    }

    private static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }
        // The name is trimmed again because replacing characters can leave new leading or trailing
        // whitespace.
        return name.Trim();
    }

    /// <summary>删除历史记录与本地图片/缩略图文件（不可恢复）。</summary>
    public void ClearAll(HistoryMediaType? mediaType = null)
    {
        lock (_sync)
        {
            // The paths are read before the rows are deleted, because they cannot be looked up
            // afterwards.
            var items = mediaType == null
                ? ListUnlocked(10000)
                : ListUnlocked(10000, mediaType);
            using var cmd = _conn.CreateCommand();
            if (mediaType == null)
            {
                cmd.CommandText = "DELETE FROM history;";
            }
            else
            {
                cmd.CommandText = "DELETE FROM history WHERE media_type=$m;";
                cmd.Parameters.AddWithValue("$m", mediaType == HistoryMediaType.Video ? "video" : "image");
            }
            cmd.ExecuteNonQuery();
            foreach (var item in items)
            {
                TryDeleteFile(item.FilePath);
                TryDeleteFile(item.ThumbPath);
            }
        }
    }

    public void Cleanup(int maxDays, int maxItems)
    {
        lock (_sync)
        {
            // A maxDays below 1 counts as 1, so 0 still keeps the last day. The cutoff is local
            // time in "o" text and is compared through datetime(), like created_at.
            var cutoff = DateTime.Now.AddDays(-Math.Max(1, maxDays));
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id FROM history WHERE datetime(created_at) < datetime($c);";
                cmd.Parameters.AddWithValue("$c", cutoff.ToString("o"));
                var toDelete = new List<long>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) { toDelete.Add(reader.GetInt64(0)); }
                // The reader is closed so that every matching id is read before DeleteUnlocked
                // starts removing rows from the same table.
                reader.Close();
                foreach (var id in toDelete) { DeleteUnlocked(id); }
            }

            // The count pass runs after the age pass and keeps only the newest maxItems rows. For
            // example, 120 rows with a maxItems of 100 deletes the 20 oldest. A maxItems of 0 or
            // less deletes every listed row.
            var items = ListUnlocked(10000);
            if (items.Count <= maxItems) { return; }
            foreach (var extra in items.Skip(maxItems)) { DeleteUnlocked(extra.Id); }
        }
    }

    // 调用方已持有 _sync 时使用的查询（不再次 lock）。
    private IReadOnlyList<HistoryItem> ListUnlocked(int limit, HistoryMediaType? mediaType = null)
    {
        using var cmd = _conn.CreateCommand();
        if (mediaType == null)
        {
            cmd.CommandText = """
                SELECT id, file_path, thumb_path, width, height, created_at, source, media_type, duration_ms
                FROM history
                ORDER BY datetime(created_at) DESC
                LIMIT $n;
                """;
        }
        else
        {
            cmd.CommandText = """
                SELECT id, file_path, thumb_path, width, height, created_at, source, media_type, duration_ms
                FROM history
                WHERE media_type = $m
                ORDER BY datetime(created_at) DESC
                LIMIT $n;
                """;
            cmd.Parameters.AddWithValue("$m", mediaType == HistoryMediaType.Video ? "video" : "image");
        }
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<HistoryItem>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) { list.Add(ReadItem(reader)); }
        return list;
    }

    /// <summary>
    /// Does the same work as Delete without taking the lock; Cleanup calls it while holding _sync.
    /// </summary>
    private void DeleteUnlocked(long id)
    {
        HistoryItem? item = null;
        using (var get = _conn.CreateCommand())
        {
            get.CommandText = """
                SELECT id, file_path, thumb_path, width, height, created_at, source, media_type, duration_ms
                FROM history WHERE id=$id;
                """;
            get.Parameters.AddWithValue("$id", id);
            using var reader = get.ExecuteReader();
            if (reader.Read()) { item = ReadItem(reader); }
        }
        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM history WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        TryDeleteFile(item?.FilePath);
        TryDeleteFile(item?.ThumbPath);
    }

    private static HistoryItem ReadItem(SqliteDataReader reader)
    {
        // Columns 7 and 8 fall back to "image" and 0 when they are absent or NULL. Any media text
        // other than "video", compared case-insensitively, reads as Image.
        var mediaRaw = reader.FieldCount > 7 && !reader.IsDBNull(7) ? reader.GetString(7) : "image";
        var dur = reader.FieldCount > 8 && !reader.IsDBNull(8) ? reader.GetInt64(8) : 0L;
        return new HistoryItem(
            reader.GetInt64(0),
            reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.GetInt32(3),
            reader.GetInt32(4),
            DateTime.Parse(reader.GetString(5)),
            reader.GetString(6),
            string.Equals(mediaRaw, "video", StringComparison.OrdinalIgnoreCase)
                ? HistoryMediaType.Video
                : HistoryMediaType.Image,
            dur);
    }

    private static void SaveThumb(Bitmap image, string path)
    {
        // The longest side is scaled to 160 pixels and never enlarged. A 1920x1080 image gets a
        // scale of 1/12 and becomes 160x90, while a 100x50 image stays 100x50.
        var scale = Math.Min(1d, 160d / Math.Max(image.Width, image.Height));
        var w = Math.Max(1, (int)(image.Width * scale));
        var h = Math.Max(1, (int)(image.Height * scale));
        // The thumbnail is saved as JPEG, so it is drawn on a white 24-bit canvas and transparent
        // pixels come out white.
        using var thumb = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(thumb))
        {
            g.Clear(Color.White);
            g.DrawImage(image, 0, 0, w, h);
        }
        thumb.Save(path, ImageFormat.Jpeg);
    }

    private static void TryDeleteFile(string? path)
    {
        try
        {
            // Null or blank paths, such as a row with no thumbnail, are skipped without touching
            // the disk.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 文件占用等情况：忽略
        }
    }

    public void Dispose()
    {
        // Taking the lock means the connection cannot be disposed while another thread is in the
        // middle of a query.
        lock (_sync)
        {
            _conn.Dispose();
        }
    }
}
