/*
 * End-to-end tests that load the mod into a World and drive it through Host with keys, typing,
 * clicks, focus, scene changes and waits. After each step they read the screen lines, the player's
 * FSM state, the log or the notes file. They fix the timing rules: watchdog refreezes, the
 * unfreeze delay, key repeat, delete confirmation, and clicks ignored after focus returns or after
 * a double-click. They also check that nothing is written before the first load and that a
 * SteamHelper already switched off stays off.
 */
using System.IO;
using Il2CppSummertimeMadness;
using UnityEngine;
using Xunit;

namespace BluePrinceNotes.Tests;

/// <summary>The rules and branches the jobs rest on, through the loaded mod.</summary>
public class RulesTests
{
    /// <summary>
    /// Width of one character in pixels; X + 2*Char + 2 aims just past the second character, so the
    /// caret lands after "ab".
    /// </summary>
    private const float Char = 16.2f;

    [Fact]
    public void TheWatchdogRefreezesFiveTimesInThreeSecondsAndClosesOnTheSixth()
    {
        using var w = new World();
        w.Open();
        // Forcing "State 1" and running a frame gives the mod a chance to see the player unfrozen
        // and refreeze them.
        void Unfreeze() { w.Host.Player("State 1", false); w.Host.Frame(); }
        for (int i = 0; i < 5; i++) Unfreeze();
        Assert.Equal("QUICK FROZEN", w.PlayerState);
        // Past 3 s the count starts again.
        w.Host.Wait(3.1);
        for (int i = 0; i < 5; i++) Unfreeze();
        Assert.Equal("QUICK FROZEN", w.PlayerState);
        Assert.Contains("Notes", w.Screen);
        Unfreeze();
        Assert.Equal("", w.Screen);
        Assert.Contains("closed: the player keeps being unfrozen", w.Log);
    }

    [Fact]
    public void TheUnfreezeWaitsForTheKeysToBeLetGoAndAtMostOneSecond()
    {
        using var w = new World();
        w.Open();
        w.Host.Key("F2");
        w.Host.Wait(0.1);
        // F2 here closes; 0.1 s later the player is still frozen, and by 0.15 s they are free.
        Assert.Equal("QUICK FROZEN", w.PlayerState);
        w.Host.Wait(0.05);
        Assert.Equal("State 1", w.PlayerState);

        w.Host.Key("F2");
        // While the key is held for 0.5 s the player stays frozen; one frame after release they
        // are free.
        w.Host.Key("F2", hold: 0.5);
        Assert.Equal("QUICK FROZEN", w.PlayerState);
        w.Host.Frame();
        Assert.Equal("State 1", w.PlayerState);

        w.Host.Key("F2");
        // A 1.5 s hold does not delay the unfreeze past the 1 s cap.
        w.Host.Key("F2", hold: 1.5);
        Assert.Equal("State 1", w.PlayerState);
    }

    [Fact]
    public void TheFreeTimeIsKeptOnlyAfterACleanClose()
    {
        using var w = new World();
        w.Open();
        w.Host.Key("F2");
        w.Host.Wait(0.2);
        // Reopening only 0.2 s after a clean close works, because the earlier free time is kept.
        w.Host.Key("F2");
        Assert.Equal("QUICK FROZEN", w.PlayerState);
        // A refreeze while open makes the close unclean.
        w.Host.Player("State 1", false);
        w.Host.Frame();
        w.Host.Key("F2");
        w.Host.Wait(0.2);
        w.Host.Key("F2");
        Assert.Equal("State 1", w.PlayerState);
        Assert.Contains("can't open now: the player only just got free", w.Log);
    }

    [Fact]
    public void TheDeleteConfirmationTimesOutAndMovingAwayCancelsIt()
    {
        using var w = new World();
        w.Open();
        w.Write("older");
        w.Write("newer");
        w.Host.Key("Delete");
        // 4.1 s is past the confirmation timeout, so the prompt from the first Delete has gone.
        w.Host.Wait(4.1);
        Assert.DoesNotContain("Press Delete again", w.Screen);
        w.Host.Key("Delete");
        Assert.Contains("Press Delete again", w.Screen);
        // Moving down to "older" cancels the pending prompt, so the next Delete asks again instead
        // of deleting; both notes remain and the prompt sits under "older".
        w.Host.Key("DownArrow");
        Assert.DoesNotContain("Press Delete again", w.Screen);
        w.Host.Key("Delete");
        Assert.Contains("Notes (2)", w.Screen);
        string[] list = w.Screen.Split('\n');
        Assert.Equal("Press Delete again to delete this note", list[System.Array.IndexOf(list, "older") + 1]);
    }

    [Fact]
    public void EscClearsTheSearchBeforeItCloses()
    {
        using var w = new World();
        w.Open();
        // Typing in the list starts a search; the first Esc clears it and shows the empty-list
        // message, and only the second closes.
        w.Host.Type("zz");
        w.Host.Key("Escape");
        Assert.DoesNotContain("Search:", w.Screen);
        Assert.Contains("No notes yet. Press Ctrl+N to start one.", w.Screen);
        w.Host.Key("Escape");
        Assert.Equal("", w.Screen);
    }

    [Fact]
    public void AHeldKeyRepeatsAfterAFirstGapAtAboutThirtyASecond()
    {
        using var w = new World();
        w.Open();
        w.Host.Key("Ctrl+N");
        string text = new string('x', 40);
        w.Host.Type(text);
        // Types a marker, reads its index on the second screen line and removes it, which gives
        // the caret position without moving it.
        int Caret() { w.Host.Type("|"); int at = w.Screen.Split('\n')[1].IndexOf('|'); w.Host.Key("Backspace"); return at; }
        w.Host.Key("LeftArrow", hold: 0.35);
        Assert.Equal(39, Caret());
        // From 39, a 0.42 s hold moves two steps, so the first repeat comes between 0.35 and 0.42
        // s; a 1 s hold then gives one step plus about 0.6 s of repeats at about 30 a second.
        w.Host.Key("LeftArrow", hold: 0.42);
        Assert.Equal(37, Caret());
        w.Host.Key("LeftArrow", hold: 1.0);
        Assert.InRange(37 - Caret(), 13, 20);
    }

    [Fact]
    public void TheSecondClickOfTheDoubleClickThatOpenedANoteIsSwallowed()
    {
        using var w = new World();
        w.Open();
        w.Write("abcdefgh");
        var row = w.Line("abcdefgh");
        w.Host.Click(row.X + 2 * Char + 2, row.Y - 15);
        // Two quick clicks open the note; the second does not place the caret, so Z goes at the
        // end. A click 0.5 s later places it after "ab".
        w.Host.Click(row.X + 2 * Char + 2, row.Y - 15);
        w.Host.Type("Z");
        Assert.Contains("abcdefghZ", w.Screen);
        w.Host.Wait(0.5);
        w.Host.Click(row.X + 2 * Char + 2, row.Y - 15);
        w.Host.Type("Y");
        Assert.Contains("abYcdefghZ", w.Screen);
    }

    [Fact]
    public void ClicksAreIgnoredForAMomentAfterTheFocusComesBack()
    {
        using var w = new World();
        w.Open();
        w.Write("first");
        w.Write("second");
        w.Host.Focus(false);
        w.Host.Frame();
        w.Host.Focus(true);
        w.Host.Frame();
        var row = w.Line("first");
        // This click comes right after focus returns and is ignored, so the list still shows
        // "second"; the same click 0.3 s later takes effect.
        w.Host.Click(row.X + 20, row.Y - 15);
        Assert.Contains("second", w.Screen);
        w.Host.Wait(0.3);
        w.Host.Click(row.X + 20, row.Y - 15);
        Assert.DoesNotContain("second", w.Screen);
    }

    [Fact]
    public void NothingIsWrittenBeforeTheFirstLoadAndTheFileIsReadOnTheFirstOpen()
    {
        using var w = new World();
        Directory.CreateDirectory(Path.GetDirectoryName(w.NotesFile));
        File.WriteAllText(w.NotesFile, "{ \"version\": 1, \"notes\": [ { \"text\": \"by hand\" } ] }");
        // A scene change, a focus loss and quitting all happen before the first open, and the
        // hand-written file must stay byte-identical.
        w.Host.Scene("Next");
        w.Host.Focus(false);
        w.Host.Frame();
        w.Host.Quit();
        Assert.Equal("{ \"version\": 1, \"notes\": [ { \"text\": \"by hand\" } ] }", w.Notes);
        w.Host.Focus(true);
        w.Open();
        Assert.Contains("by hand", w.Screen);
    }

    [Fact]
    public void TheCodeGuardLeavesAHelperThatWasAlreadyOffSwitchedOff()
    {
        using var w = new World();
        // This helper is disabled before the notebook opens and must still be off after the close,
        // while the one on "Codes" ends up enabled.
        var off = new GameObject("Off").AddComponent<SteamHelper>();
        off.enabled = false;
        w.Open();
        w.Host.Key("F2");
        w.Host.Wait(0.2);
        Assert.False(off.enabled);
        Assert.True(GameObject.Find("Codes").GetComponent<SteamHelper>().enabled);
    }
}
