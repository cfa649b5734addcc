using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DoShot.App.Services;

/// <summary>
/// Static store for sticky notes: one indented camelCase JSON index plus an images folder. All file
/// access goes through Gate, so a Load and a Save never overlap.
/// </summary>
public static class StickyNoteStore
{
	private static readonly object Gate = new();

	// Set when an existing index could not be read; the next Save moves that file aside first.
	private static bool _loadFailed;

	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
	};

	public static string RootDir =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DoShot", "notes");

	public static string IndexPath => Path.Combine(RootDir, "notes.json");

	public static string ImagesDir => Path.Combine(RootDir, "images");

	public static List<StickyNoteItem> Load()
	{
		lock (Gate)
		{
			try
			{
				Directory.CreateDirectory(RootDir);
				Directory.CreateDirectory(ImagesDir);
				if (!File.Exists(IndexPath))
				{
					return new List<StickyNoteItem>();
				}

				var json = File.ReadAllText(IndexPath);
				var list = JsonSerializer.Deserialize<List<StickyNoteItem>>(json, JsonOptions) ?? new List<StickyNoteItem>();
				foreach (var item in list)
				{
					// Repairs entries whose creation time is unset or before 2000, using the
					// update time, or the current time if that is unset too.
					if (item.CreatedAtLocal == default || item.CreatedAtLocal.Year < 2000)
					{
						item.CreatedAtLocal = item.UpdatedAtLocal == default ? DateTime.Now : item.UpdatedAtLocal;
					}

					if (item.State == StickyNoteState.Archived)
					{
						// Only fills a missing archive time, so an archive time that is already
						// stored is never overwritten.
						item.ArchivedAtLocal ??= item.UpdatedAtLocal == default ? DateTime.Now : item.UpdatedAtLocal;
					}
				}

				return list;
			}
			catch (Exception ex)
			{
				AppLog.Warn($"StickyNoteStore.Load: {ex.Message}");
				_loadFailed = true;
				return new List<StickyNoteItem>();
			}
		}
	}

	/// <summary>
	/// Overwrites the whole index with the given list. After a failed Load the unreadable index is
	/// first renamed aside, so its notes are not lost. Failures are only logged, so callers never
	/// see them.
	/// </summary>
	public static void Save(IReadOnlyList<StickyNoteItem> items)
	{
		lock (Gate)
		{
			try
			{
				Directory.CreateDirectory(RootDir);
				if (_loadFailed && File.Exists(IndexPath))
				{
					File.Move(IndexPath, $"{IndexPath}.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}");
				}

				_loadFailed = false;
				var json = JsonSerializer.Serialize(items, JsonOptions);
				File.WriteAllText(IndexPath, json);
			}
			catch (Exception ex)
			{
				AppLog.Warn($"StickyNoteStore.Save: {ex.Message}");
			}
		}
	}

	/// <summary>
	/// Returns rooted paths unchanged and resolves relative ones against RootDir. Blank input gives
	/// an empty string.
	/// </summary>
	public static string AbsoluteImagePath(string relative)
	{
		if (string.IsNullOrWhiteSpace(relative))
		{
			return "";
		}

		if (Path.IsPathRooted(relative))
		{
			return relative;
		}

		return Path.Combine(RootDir, relative);
	}
}
