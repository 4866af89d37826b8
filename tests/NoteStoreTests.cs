/*
 * Exercises NoteStore against real files in a fresh temporary folder for each test. The tests
 * cover loading notes.json with a fallback to notes.json.bak, moving an unreadable file aside,
 * leaving a newer-version file untouched, and the timing of delayed saves and retries. Each test
 * builds its store through Store(), which loads before returning. Time is passed as explicit
 * seconds to Add, Changed, Tick and Flush, so the tests never depend on a real clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BluePrinceNotes.Notes;
using Xunit;

namespace BluePrinceNotes.Tests;

public class NoteStoreTests : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps runs from sharing files; the constructor creates the folder
    /// and Dispose removes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "notestore-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _warnings = new();
    private string Json => Path.Combine(_dir, "notes.json");

    public NoteStoreTests() => Directory.CreateDirectory(_dir);
    /// <summary>
    /// Only an IOException during cleanup is swallowed, so a leftover handle does not fail a
    /// passing test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

    private NoteStore Store()
    {
        // The second argument is a no-op callback; the third sends each warning into _warnings so
        // tests can match on its text.
        var s = new NoteStore(_dir, _ => { }, _warnings.Add);
        s.Load();
        return s;
    }

    /// <summary>
    /// The file starts with a byte order mark and holds one note with a room plus one
    /// whitespace-only note; text is spliced in unescaped, so callers pass plain words.
    /// </summary>
    private static string File1(string text, int version = 1)
        => "\uFEFF{\"version\":" + version + ",\"notes\":[{\"text\":\"" + text + "\",\"context\":{\"room\":\"Foyer\"}},{\"text\":\"  \"}]}";

    [Fact]
    public void LoadReadsTheNotesDropsBlankOnesAndTheFirstSaveKeepsTheOldFileAsBak()
    {
        File.WriteAllText(Json, File1("kept"));
        NoteStore s = Store();
        Assert.Single(s.Notes);
        Assert.Equal("Foyer", s.Notes[0].Context.Room);
        // The file has no id, so load must supply one.
        Assert.NotNull(s.Notes[0].Id);

        s.Add(new Note { Text = "new" }, 0);
        Assert.True(s.Flush(0));
        // The first save copies the file as it was on disk into .bak before writing the new list.
        Assert.Contains("kept", File.ReadAllText(Json + ".bak"));
        Assert.DoesNotContain("new", File.ReadAllText(Json + ".bak"));
        Assert.Contains("new", File.ReadAllText(Json));

        // With notes.json gone, the .bak is read.
        File.Delete(Json);
        Assert.Single(Store().Notes);
    }

    [Fact]
    public void AnUnreadableFileIsCopiedAsideAndTheBakIsRead()
    {
        File.WriteAllText(Json, "{ not json");
        File.WriteAllText(Json + ".bak", File1("from bak"));
        NoteStore s = Store();
        Assert.Equal("from bak", s.Notes[0].Text);
        string[] aside = Directory.GetFiles(_dir, "notes.json.corrupt-*");
        Assert.Single(aside);
        Assert.Equal("{ not json", File.ReadAllText(aside[0]));
        // The unreadable file never becomes the .bak.
        s.Changed(0);
        Assert.True(s.Flush(0));
        Assert.Contains("from bak", File.ReadAllText(Json + ".bak"));
    }

    [Fact]
    public void AFileFromANewerVersionIsShownButNeverWritten()
    {
        File.WriteAllText(Json, File1("future", version: 2));
        // The bytes are captured up front so the end of the test can compare the file byte for
        // byte.
        byte[] newer = File.ReadAllBytes(Json);
        NoteStore s = Store();
        Assert.Equal("future", s.Notes[0].Text);
        Assert.True(s.ReadOnly);
        Assert.True(s.NotSaving);
        s.Add(new Note { Text = "x" }, 0);
        Assert.False(s.Flush(0));
        Assert.Equal(newer, File.ReadAllBytes(Json));
    }

    [Fact]
    public void SavesWaitForAPauseButNoLongerThanFiveSeconds()
    {
        NoteStore s = Store();
        s.Add(new Note { Text = "a" }, 0);
        // The change was at 0, so 1.4 s is still inside the 1.5 s quiet period and nothing is
        // written; at 1.5 it is.
        s.Tick(1.4);
        Assert.False(File.Exists(Json));
        s.Tick(1.5);
        Assert.True(File.Exists(Json));

        // A change every second: written at the 5 s deadline, not 1.5 s after the last.
        for (int t = 10; t <= 14; t++) { s.Changed(t); s.Tick(t); }
        // Changes at 10 through 14 keep restarting the 1.5 s pause, so only the 5 s cap from the
        // first unsaved change at 10 forces a write, at 15.
        Assert.True(s.Dirty);
        s.Tick(15);
        Assert.False(s.Dirty);
    }

    [Fact]
    public void AFailedSaveIsRetriedEveryFiveSecondsUntilItGoesThrough()
    {
        // A file where the folder should be makes the save fail.
        string blocked = Path.Combine(_dir, "blocked");
        // An empty file sits at the path the store wants as its folder, so creating the folder and
        // writing fail.
        File.WriteAllText(blocked, "");
        var s = new NoteStore(blocked, _ => { }, _warnings.Add);
        s.Load();
        s.Add(new Note { Text = "a" }, 0);
        Assert.False(s.Flush(0));
        Assert.True(s.SaveFailing);
        Assert.Contains(_warnings, w => w.Contains("retrying in 5 s"));

        File.Delete(blocked);
        // The failure was at 0, so the retry is due at 5; at 4.9 it is still pending.
        s.Tick(4.9);
        Assert.True(s.SaveFailing);
        s.Tick(5);
        Assert.False(s.SaveFailing);
        Assert.True(File.Exists(Path.Combine(blocked, "notes.json")));
    }
}
