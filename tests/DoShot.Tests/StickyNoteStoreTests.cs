/*
 * Tests how StickyNoteStore writes a list of notes to its index file in the redirected data folder
 * and reads them back, which dates Load repairs, and what happens to an index that cannot be
 * parsed. Each test writes with Save and reads with Load. The tests index the loaded list by
 * position, so they rely on Load returning notes in the order they were saved.
 */
using DoShot.App.Services;
using Xunit;

namespace DoShot.Tests;

/// <summary>StickyNoteStore: the notes index written and read back, and the repairs Load makes.</summary>
public sealed class StickyNoteStoreTests
{
    /// <summary>
    /// This fixed update time is the expected repair value: Load falls back to it for unset or
    /// too-old creation dates and for missing archive times.
    /// </summary>
    private static readonly DateTime Updated = new(2024, 5, 6, 7, 8, 9);

    private static StickyNoteItem Note(string text) => new() { Text = text, Left = 10, Top = 20, UpdatedAtLocal = Updated };

    [Fact]
    public void SaveThenLoadGivesTheSameNotes()
    {
        var active = Note("买牛奶");
        active.ImagePath = "images/a.png";
        var archived = Note("旧的");
        archived.State = StickyNoteState.Archived;
        archived.ArchivedAtLocal = new DateTime(2024, 6, 1);

        StickyNoteStore.Save([active, archived]);
        var loaded = StickyNoteStore.Load();

        Assert.Equal(2, loaded.Count);
        Assert.Equal((active.Id, "买牛奶", "images/a.png", StickyNoteState.Active, 10.0, 20.0, active.CreatedAtLocal),
            (loaded[0].Id, loaded[0].Text, loaded[0].ImagePath, loaded[0].State, loaded[0].Left, loaded[0].Top, loaded[0].CreatedAtLocal));
        Assert.Equal(StickyNoteState.Archived, loaded[1].State);
        Assert.Equal(new DateTime(2024, 6, 1), loaded[1].ArchivedAtLocal);
    }

    [Fact]
    public void LoadRepairsBadCreationDatesAndMissingArchiveTimes()
    {
        var unset = Note("unset");
        unset.CreatedAtLocal = default;
        var old = Note("old");
        old.CreatedAtLocal = new DateTime(1999, 12, 31);
        var noUpdate = Note("no update");
        noUpdate.CreatedAtLocal = default;
        noUpdate.UpdatedAtLocal = default;
        var archived = Note("archived");
        archived.State = StickyNoteState.Archived;

        StickyNoteStore.Save([unset, old, noUpdate, archived]);
        var before = DateTime.Now;
        var loaded = StickyNoteStore.Load();

        Assert.Equal(Updated, loaded[0].CreatedAtLocal);
        Assert.Equal(Updated, loaded[1].CreatedAtLocal);
        // With both times unset there is no update time to fall back on, so Load stamps the
        // current time, and the lower bound is taken just before loading.
        Assert.True(loaded[2].CreatedAtLocal >= before);
        Assert.Equal(Updated, loaded[3].ArchivedAtLocal);
        Assert.Null(loaded[0].ArchivedAtLocal);
    }

    [Fact]
    public void AnUnreadableIndexIsKeptAsideWhenTheNextNoteIsSaved()
    {
        const string broken = "[{\"text\": \"买牛奶\", ";
        Directory.CreateDirectory(StickyNoteStore.RootDir);
        File.WriteAllText(StickyNoteStore.IndexPath, broken);

        // An unparseable index loads as an empty list. The next Save moves the old file aside
        // under a notes.json.unreadable- name instead of overwriting it.
        Assert.Empty(StickyNoteStore.Load());
        StickyNoteStore.Save([Note("new")]);

        Assert.Equal("new", Assert.Single(StickyNoteStore.Load()).Text);
        var aside = Assert.Single(Directory.GetFiles(StickyNoteStore.RootDir, "notes.json.unreadable-*"));
        Assert.Equal(broken, File.ReadAllText(aside));
    }
}
