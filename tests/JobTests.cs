/*
 * Drives the notepad end to end through a fresh World per test, disposed by its using. The Host
 * feeds in keys, typing, mouse moves, clicks, the wheel, waits, scene loads, focus changes and
 * settings. The asserts read back the screen text, the log, the player FSM's state, the notes file
 * and game components. At turns a body column and row into a screen point, and Find looks objects
 * up by name.
 */
using System;
using System.IO;
using System.Linq;
using Il2Cpp;
using Il2CppSummertimeMadness;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace BluePrinceNotes.Tests;

/// <summary>One test a job (../shared/jobs.md), from where the player starts.</summary>
public class JobTests
{
    // The body's first line on the screen at 1920 x 1080: each character is 16.2 px wide, each
    // ruled line 38.88 px high.
    private const float TextX = 526f, TextTop = 838f, Char = 16.2f, Line = 38.88f;

    // Just inside the left edge of character `col` on body line `line`.
    private static (float, float) At(int col, int line) => (TextX + col * Char + 2f, TextTop - line * Line - 15f);

    /// <summary>
    /// Matches a component by its GameObject's name and any other object by its own name; First
    /// throws when nothing matches, so a missing object fails the test.
    /// </summary>
    private static T Find<T>(string name) where T : Object
        => Resources.FindObjectsOfTypeAll<T>().First(o => o is Component c ? c.gameObject.name == name : o.name == name);

    [Fact]
    public void Job01_LoadCreatesThePreferencesAndLogsTheFeatureCount()
    {
        using var w = new World();
        MelonPreferences_Category prefs = MelonPreferences.Categories.Single();
        // Assert.Equal compares the sequences item by item, so the seven identifiers must also
        // come in this order.
        Assert.Equal(new[] { "Notepad_Enabled", "Notepad_Key", "Notepad_EmergencyKey", "Notepad_Font", "Notepad_FontScale", "Notepad_InputMethod", "Notepad_Log" },
                     prefs.Entries.Select(e => e.Identifier));
        Assert.Contains("Loaded 1 feature(s)", w.Log);
    }

    [Fact]
    public void Job02_OpenFreezesThePlayerAndShowsTheListWithTheGamePointerOffAndTheGuardOn()
    {
        using var w = new World();
        w.Open();
        Assert.Equal("QUICK FROZEN", w.PlayerState);
        // Opening must freeze the player only once; this log line would mean a second freeze was
        // sent.
        Assert.DoesNotContain("freezing again", w.Log);
        Assert.Contains("Notes", w.Screen);
        Assert.Contains("No notes yet. Press Ctrl+N to start one.", w.Screen);
        // While the page is open, the game is dimmed at half alpha, its own pointer is hidden, the
        // input method is on and the SteamHelper on Codes is disabled; Job10 checks that each of
        // these is undone.
        Assert.Equal(0.5f, Find<Image>("Dim").color.a);
        Assert.False(CustomCursorRenderer.DrawCursor);
        Assert.Equal(IMECompositionMode.On, Input.imeCompositionMode);
        Assert.False(Find<SteamHelper>("Codes").enabled);
    }

    [Fact]
    public void Job03_RefusesToOpenOutsideADayWithAMenuWhileBusyOrJustFreeAndSaysWhy()
    {
        using var w = new World();
        w.Host.Wait(1.2);
        // Each refusal: the open key leaves the player unfrozen, the log names the reason and the
        // toast is the only text on screen.
        void Refused(string log, string toast)
        {
            w.Host.Key("F2");
            Assert.NotEqual("QUICK FROZEN", w.PlayerState);
            Assert.Contains("can't open now: " + log, w.Log);
            Assert.Equal(toast, w.Screen);
        }
        w.Host.Day(false);
        Refused("no day is running", "Notes only open during a day");
        w.Host.Day(true);
        w.Host.Menu(true);
        Refused("a game menu is open", "Close the menu to open your notes");
        w.Host.Menu(false);
        w.Host.Player("Cutscene", true);
        Refused("the player is busy (state 'Cutscene')", "Notes can't open right now");
        // A player freed only 0.5 s ago still counts as just free, so this open is refused too and
        // the player stays in State 1.
        w.Host.Player("State 1", false);
        w.Host.Wait(0.5);
        Refused("the player only just got free", "Notes can't open right now");
        Assert.Equal("State 1", w.PlayerState);
    }

    [Fact]
    public void Job04_WriteANoteWithItsContextAndDropABlankOne()
    {
        using var w = new World();
        w.Open();
        w.Host.Key("Ctrl+N");
        Assert.Contains("Day 4 · Foyer (Rank 3)", w.Screen);
        w.Host.Type("Key");
        w.Host.Key("Return");
        // Tab indents by four spaces, and Backspace removes the mistyped X before t completes the
        // word.
        w.Host.Key("Tab");
        w.Host.Type("under the maX");
        w.Host.Key("Backspace");
        w.Host.Type("t");
        Assert.Contains("    under the mat", w.Screen);
        w.Host.Key("Escape");
        string[] list = w.Screen.Split('\n');
        // In the list, each note's title row is followed by its context row.
        Assert.Equal("Day 4 · Foyer (Rank 3)", list[Array.IndexOf(list, "Key") + 1]);

        // A blank note is dropped; Enter on a search that matches nothing starts one.
        w.Host.Key("Ctrl+N");
        w.Host.Key("Escape");
        Assert.Contains("Notes (1)", w.Screen);
        w.Host.Type("clock");
        w.Host.Key("Return");
        w.Host.Key("Escape");
        Assert.Contains("Notes (2)", w.Screen);
        w.Host.Quit();
        // The file keeps the newline escaped inside the JSON string.
        Assert.Contains("\"text\": \"Key\\n    under the mat\"", w.Notes);
        Assert.Contains("\"text\": \"clock\"", w.Notes);
    }

    [Fact]
    public void Job05_EditByKeyboardWithWordsClipboardUndoTheLimitAndAComposition()
    {
        using var w = new World();
        w.Open();
        w.Host.Key("Ctrl+N");
        w.Host.Type("alpha beta gamma");
        // Trace: the caret ends after gamma, Ctrl+LeftArrow moves it to the start of gamma, and
        // Ctrl+Backspace deletes the word and blank before it, "beta ".
        w.Host.Key("Ctrl+LeftArrow");
        w.Host.Key("Ctrl+Backspace");
        Assert.Contains("alpha gamma", w.Screen);
        // Five Shift+RightArrow presses select exactly the five letters of gamma.
        for (int i = 0; i < 5; i++) w.Host.Key("Shift+RightArrow");
        w.Host.Key("Ctrl+C");
        Assert.Equal("gamma", GUIUtility.systemCopyBuffer);
        w.Host.Key("Ctrl+Home");
        w.Host.Key("Ctrl+V");
        Assert.Contains("gammaalpha gamma", w.Screen);
        w.Host.Key("Ctrl+Z");
        // The leading newline anchors the match at a line start, so leftover "gammaalpha gamma"
        // would not pass.
        Assert.Contains("\nalpha gamma", "\n" + w.Screen);
        // Redo, undo, then Ctrl+Shift+Z: both redo keys are tried, ending on the pasted text.
        w.Host.Key("Ctrl+Y");
        w.Host.Key("Ctrl+Z");
        w.Host.Key("Ctrl+Shift+Z");
        Assert.Contains("gammaalpha gamma", w.Screen);
        // The caret stayed after the paste: Ctrl+Delete takes the word after it.
        w.Host.Key("Ctrl+Delete");
        // Ctrl+Delete took "alpha " and left gammagamma; Delete at the end removes nothing, and
        // LeftArrow puts the caret before the final a.
        w.Host.Key("Ctrl+End");
        w.Host.Key("Delete");
        w.Host.Key("LeftArrow");
        // The uncommitted composition is shown at the caret, between gammagamm and a.
        w.Host.Compose("ni");
        Assert.Contains("gammagammnia", w.Screen);
        // Clearing the composition leaves no text behind, as the cut below yields just gammagamma.
        w.Host.Compose("");
        w.Host.Key("Ctrl+A");
        w.Host.Key("Ctrl+X");
        Assert.Equal("gammagamma", GUIUtility.systemCopyBuffer);
        // A 12000-character paste is cut to 10000 in the saved note.
        GUIUtility.systemCopyBuffer = new string('x', 12000);
        w.Host.Key("Ctrl+V");
        w.Host.Key("Escape");
        w.Host.Quit();
        Assert.Contains("\"text\": \"" + new string('x', 10000) + "\"", w.Notes);
    }

    [Fact]
    public void Job05_HomeEndUpDownAndShiftFollowTheWrappedLinesAndKeepTheColumn()
    {
        using var w = new World();
        w.Open();
        w.Host.Key("Ctrl+N");
        // 57 characters fit a line: the first line wraps after "onto ".
        w.Host.Type("The first line is long enough that it has to wrap onto the next ruled line.\nshort\nthe last line");
        // The caret starts at the text's end, so Home goes to the start of the last line and 1
        // lands before "the".
        w.Host.Key("Home");
        w.Host.Type("1");
        // Two UpArrows keep column 1 through short to the second wrapped row, putting 2 after its
        // t; End then adds 3 at that row's end.
        w.Host.Key("UpArrow");
        w.Host.Key("UpArrow");
        w.Host.Type("2");
        w.Host.Key("End");
        w.Host.Type("3");
        // End of a wrapped line stops before its last blank.
        w.Host.Key("Ctrl+Home");
        w.Host.Key("End");
        // Backspace removes the o of onto and 4 takes its place, leaving the blank that ends the
        // row.
        w.Host.Key("Backspace");
        w.Host.Type("4");
        // Down keeps the column through the short lines and ends at the text's end.
        w.Host.Key("DownArrow");
        w.Host.Key("DownArrow");
        w.Host.Key("DownArrow");
        // Shift+LeftArrow selects the final e, which 5 replaces; PageUp then reaches the text's
        // start for 6.
        w.Host.Key("Shift+LeftArrow");
        w.Host.Type("5");
        w.Host.Key("PageUp");
        w.Host.Type("6");
        // w.Lines[0] is not a body row here, so the four body rows start at index 1.
        Assert.Equal(new[] { "6The first line is long enough that it has to wrap ont4 ", "t2he next ruled line.3", "short", "1the last lin5" },
                     w.Lines.Skip(1).Take(4).Select(l => l.Text));
    }

    [Fact]
    public void Job06_EditByMouseClickDoubleClickDragWheelAndAClickOutsideCloses()
    {
        using var w = new World();
        w.Open();
        w.Host.Key("Ctrl+N");
        w.Host.Type("first line\nsecond word here");
        // At(7, 1) gives (526 + 7 × 16.2 + 2, 838 − 38.88 − 15) = (641.4, 784.12), inside the w of
        // word, so the click puts the caret before it.
        var (x, y) = At(7, 1);
        w.Host.Click(x, y);
        w.Host.Type("X");
        Assert.Contains("second Xword here", w.Screen);
        (x, y) = At(15, 1);
        // Character 15 of "second Xword here" is the r of here; after the pause, two clicks there
        // select that word, which "there" replaces.
        w.Host.Wait(0.5);
        w.Host.Click(x, y);
        w.Host.Click(x, y);
        w.Host.Type("there");
        Assert.Contains("second Xword there", w.Screen);
        w.Host.Wait(0.5);
        (x, y) = At(0, 0);
        // Pressing at the first row's start and dragging to column 5 selects "first", which 1st
        // replaces.
        w.Host.Move(x, y);
        (x, y) = At(5, 0);
        w.Host.Drag(x, y);
        w.Host.Type("1st");
        Assert.Contains("1st line", w.Screen);

        w.Host.Key("Ctrl+End");
        w.Host.Type(string.Concat(Enumerable.Range(0, 30).Select(i => $"\nrow {i}")));
        // Ten notches up hold the view at the top, with body row 0 back in Lines[1]. One notch
        // down brings row 1 there, which is body row 3, so one notch scrolls three rows.
        w.Host.Wheel(10);
        Assert.Equal("1st line", w.Lines[1].Text);
        w.Host.Wheel(-1);
        Assert.Equal("row 1", w.Lines[1].Text);

        // The click lands outside the page and closes it, and within 0.3 s the player is free
        // again.
        w.Host.Click(10, 10);
        Assert.Equal("", w.Screen);
        w.Host.Wait(0.3);
        Assert.Equal("State 1", w.PlayerState);
    }

    [Fact]
    public void Job07_BrowseAndSearchNewestFirstWithFoldedTextOrTheRoom()
    {
        using var w = new World();
        w.Open();
        w.Write("Apple pie");
        w.Write("Café crème");
        w.Write("Banana");
        // Keeps only the three title rows, in screen order.
        string[] Titles() => w.Lines.Where(l => l.Text is "Apple pie" or "Café crème" or "Banana").Select(l => l.Text).ToArray();
        // Newest first: Banana was written last.
        Assert.Equal(new[] { "Banana", "Café crème", "Apple pie" }, Titles());

        // Upper-case CAFE matches Café, so the search ignores case and accents.
        w.Host.Type("CAFE");
        Assert.Equal(new[] { "Café crème" }, Titles());
        Assert.Contains("Search: CAFE", w.Screen);
        w.Host.Key("Backspace");
        Assert.Contains("Search: CAF", w.Screen.Split('\n'));
        w.Host.Key("Escape");
        // Escape cleared the search; foyer then matches all three notes through their room
        // context.
        w.Host.Type("foyer");
        Assert.Equal(3, Titles().Length);
        w.Host.Key("Escape");

        // The marker sits on the selected row.
        w.Host.Key("DownArrow");
        // The selection starts on the newest note; DownArrow moves it to the second, End to the
        // last, and one wheel notch up back to the second.
        Assert.Equal(w.Line("Café crème").Y, w.Line("»").Y);
        w.Host.Key("End");
        Assert.Equal(w.Line("Apple pie").Y, w.Line("»").Y);
        w.Host.Wheel(1);
        Assert.Equal(w.Line("Café crème").Y, w.Line("»").Y);
        w.Host.Key("Home");
        // Return opens the selected note, so only its text is left on screen.
        w.Host.Key("Return");
        Assert.Contains("Banana", w.Screen);
        Assert.DoesNotContain("Apple pie", w.Screen);
        w.Host.Key("Escape");
        var row = w.Line("Apple pie");
        w.Host.Move(row.X + 20, row.Y - 15);
        w.Host.Move(row.X + 24, row.Y - 15);
        // Hovering a row moves the marker without opening the note; a click on a row opens it.
        Assert.Equal(row.Y, w.Line("»").Y);
        row = w.Line("Café crème");
        w.Host.Click(row.X + 20, row.Y - 15);
        Assert.Contains("Café crème", w.Screen);
        Assert.DoesNotContain("Banana", w.Screen);
    }

    [Fact]
    public void Job08_DeleteTwiceWithinFourSecondsRemovesTheSelectedNote()
    {
        using var w = new World();
        w.Open();
        w.Write("keep me");
        w.Write("drop me");
        // The newest note, drop me, is selected; the first Delete only asks again and shows the
        // Strike image, the second removes it.
        w.Host.Key("Delete");
        Assert.Contains("Press Delete again to delete this note", w.Screen);
        Assert.True(Find<Image>("Strike").gameObject.activeInHierarchy);
        w.Host.Key("Delete");
        Assert.DoesNotContain("drop me", w.Screen);
        Assert.Contains("Notes (1)", w.Screen);
        w.Host.Quit();
        Assert.DoesNotContain("drop me", w.Notes);
    }

    [Fact]
    public void Job09_NotesAreWrittenAfterTheDelayAndOnASceneLoadWithTheOldFileKept()
    {
        using var w = new World();
        Directory.CreateDirectory(Path.GetDirectoryName(w.NotesFile));
        File.WriteAllText(w.NotesFile, "{\"version\":1,\"notes\":[{\"text\":\"old note\"}]}");
        w.Open();
        Assert.Contains("old note", w.Screen);
        w.Host.Key("Ctrl+N");
        w.Host.Type("remember");
        // At 1.3 s after typing nothing is written yet, and by 1.6 s the note is in the file, so
        // the save delay ends in between.
        w.Host.Wait(1.3);
        Assert.DoesNotContain("remember", w.Notes);
        w.Host.Wait(0.3);
        Assert.Contains("remember", w.Notes);
        // The .bak holds the file as it was before this save.
        Assert.Contains("old note", File.ReadAllText(w.NotesFile + ".bak"));
        Assert.DoesNotContain("remember", File.ReadAllText(w.NotesFile + ".bak"));
        w.Host.Type(" this");
        // A scene load writes at once, without the delay.
        w.Host.Scene("Next");
        Assert.Contains("remember this", w.Notes);
    }

    [Fact]
    public void Job09_AFileFromANewerVersionIsShownAsNotSaved()
    {
        using var w = new World();
        Directory.CreateDirectory(Path.GetDirectoryName(w.NotesFile));
        File.WriteAllText(w.NotesFile, "{\"version\":9,\"notes\":[{\"text\":\"from the future\"}]}");
        w.Open();
        // A version 9 file marks the header NOT SAVED, and quitting leaves the file without the
        // new note.
        Assert.Contains("Notes (1) · NOT SAVED", w.Screen);
        w.Write("lost");
        w.Host.Quit();
        Assert.DoesNotContain("lost", w.Notes);
    }

    [Fact]
    public void Job10_CloseHidesThePageAndUnfreezesOnceTheKeysAreLetGo()
    {
        using var w = new World();
        w.Open();
        w.Host.Key("F2");
        Assert.Equal("", w.Screen);
        // Right after closing, the player is still frozen; 0.15 s later it is back in State 1, and
        // the pointer, input method and SteamHelper are restored.
        Assert.Equal("QUICK FROZEN", w.PlayerState);
        w.Host.Wait(0.15);
        Assert.Equal("State 1", w.PlayerState);
        Assert.True(CustomCursorRenderer.DrawCursor);
        Assert.Equal(IMECompositionMode.Auto, Input.imeCompositionMode);
        Assert.True(Find<SteamHelper>("Codes").enabled);
    }

    [Fact]
    public void Job11_TheEmergencyKeyClosesAndUnfreezesAtOnce()
    {
        using var w = new World();
        w.Open();
        w.Host.Key("Ctrl+F2");
        Assert.Equal("", w.Screen);
        // Unlike F2, Ctrl+F2 unfreezes in the same step, with no wait.
        Assert.Equal("State 1", w.PlayerState);
        Assert.Contains("emergency key: notepad closed, sent QuickUnfreeze", w.Log);
    }

    [Fact]
    public void Job12_TheWatchdogRefreezesAndClosesWhenThePlayerIsGoneAMenuOpensOrTheGameTakesOver()
    {
        using var w = new World();
        w.Open();
        w.Host.Player("State 1", false);
        // Freeing the player while the page is open is undone on the next frame by a refreeze.
        w.Host.Frame();
        Assert.Equal("QUICK FROZEN", w.PlayerState);
        Assert.Contains("Notes", w.Screen);
        // A busy state counts as the game taking over, and the page closes.
        w.Host.Player("Cutscene", true);
        w.Host.Frame();
        Assert.Equal("", w.Screen);
        Assert.Contains("closed: the game took over the player (state 'Cutscene')", w.Log);

        w.Host.Player("State 1", false);
        w.Open();
        w.Host.Menu(true);
        w.Host.Frame();
        Assert.Equal("", w.Screen);
        Assert.Contains("closed: a game menu opened", w.Log);

        w.Host.Menu(false);
        w.Host.Player("State 1", false);
        w.Open();
        // Destroying the player object closes the page on the next frame.
        Object.Destroy(GameObject.Find(World.PlayerPath));
        w.Host.Frame();
        Assert.Equal("", w.Screen);
        Assert.Contains("closed: the player is gone", w.Log);
    }

    [Fact]
    public void Job13_WhileOpenTheCodeIndicesStayAtZeroAndTheKeypadHoldIsCancelled()
    {
        using var w = new World();
        w.Open();
        var steam = Find<SteamHelper>("Codes");
        var stats = Find<StatsDisplay>("Codes");
        var trading = Find<UITradingPost>("Codes");
        var events = Find<UIEventManager>("Codes");
        // All four code indices are set to 3 and the keypad hold state is entered; one frame later
        // the indices are back at 0 and the Global Manager FSM is in Playing again.
        steam._resetCodeIndex = stats._resetCodeIndex = trading._debugCodeIndex = events._debugCodeIndex = 3;
        PlayMakerFSM gm = GameObject.Find("Global Manager").GetComponent<PlayMakerFSM>();
        gm.Fsm.EnterState(gm.Fsm.State("hold keypad enter"));
        w.Host.Frame();
        Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { steam._resetCodeIndex, stats._resetCodeIndex, trading._debugCodeIndex, events._debugCodeIndex });
        Assert.Equal("Playing", gm.ActiveStateName);
        // SteamHelper stays disabled while the page is open and is enabled again 0.2 s after
        // closing.
        Assert.False(steam.enabled);
        w.Host.Key("F2");
        w.Host.Wait(0.2);
        Assert.True(steam.enabled);
    }

    [Fact]
    public void Job14_SettingsAreReadAgainWhenChanged()
    {
        using var w = new World();
        // Logging adds the opening line with the FSM state, an unknown font falls back to TypeNeat
        // SDF, and Notepad_InputMethod false leaves the input method on Auto.
        w.Host.Set("Notepad_Log", "true");
        w.Host.Set("Notepad_Font", "nope");
        w.Host.Set("Notepad_FontScale", "0.05");
        w.Host.Set("Notepad_InputMethod", "false");
        w.Open();
        Assert.Contains("opened, player FSM in 'QUICK FROZEN'", w.Log);
        Assert.Contains("font 'nope' not found, using 'TypeNeat SDF'", w.Log);
        Assert.Equal(IMECompositionMode.Auto, Input.imeCompositionMode);
        w.Host.Key("Ctrl+N");
        w.Host.Type("a\nb");
        // With FontScale 0.05 the rows still sit 64 to 66 px apart, against 38.88 px in this
        // class's constants.
        Assert.InRange(w.Line("a").Y - w.Line("b").Y, 64, 66);

        // Disabling closes the page and unfreezes the player within one frame.
        w.Host.Set("Notepad_Enabled", "false");
        w.Host.Frame();
        Assert.Equal("", w.Screen);
        Assert.Equal("State 1", w.PlayerState);
        w.Host.Set("Notepad_Enabled", "true");

        // After rebinding to Ctrl+F3, F3 alone leaves the player free and Ctrl+F3 opens the page.
        w.Host.Set("Notepad_Key", "Ctrl+F3");
        w.Host.Wait(1.2);
        w.Host.Key("F3");
        Assert.Equal("State 1", w.PlayerState);
        w.Host.Key("Ctrl+F3");
        Assert.Equal("QUICK FROZEN", w.PlayerState);
        // A hotkey that fails to parse is logged and the default comes back, so F2 then closes the
        // page.
        w.Host.Set("Notepad_Key", "Ctrl+Nothing");
        Assert.Contains("can't parse hotkey 'Ctrl+Nothing', using the default", w.Log);
        w.Host.Set("Notepad_Key", "Ctrl+1");
        Assert.Contains("can't parse hotkey 'Ctrl+1', using the default", w.Log);
        w.Host.Key("F2");
        w.Host.Wait(0.2);
        Assert.Equal("State 1", w.PlayerState);
    }

    [Fact]
    public void Job15_ASceneLoadFocusAndQuitSaveAndTheSceneLoadDropsThePage()
    {
        using var w = new World();
        w.Open();
        w.Host.Key("Ctrl+N");
        w.Host.Type("one");
        // Losing focus writes the note on the next frame.
        w.Host.Focus(false);
        w.Host.Frame();
        Assert.Contains("one", w.Notes);
        w.Host.Focus(true);
        w.Host.Type(" two");
        // A scene load writes the notes, hides the page and leaves no Canvas behind.
        w.Host.Scene("Next");
        Assert.Contains("one two", w.Notes);
        Assert.Equal("", w.Screen);
        Assert.Empty(Resources.FindObjectsOfTypeAll<Canvas>());

        // The state was dropped, so the page opens again in the new scene.
        w.Open();
        Assert.Contains("Notes (1)", w.Screen);
        // Return opens the only note with the caret at its end, so " three" is appended.
        w.Host.Key("Return");
        w.Host.Type(" three");
        w.Host.Quit();
        Assert.Contains("one two three", w.Notes);
    }

    [Fact]
    public void Job16_ThePageShowsThePaperTheHighlighterAndTheGamePointer()
    {
        using var w = new World();
        w.Open();
        RawImage paper = Find<RawImage>("Paper");
        // Flat cream until the worker thread has drawn the paper.
        if (paper.texture == null) Assert.NotEqual(Color.white, paper.color);
        // Polls up to 1000 times at 10 ms, about 10 s, running a frame each time so the finished
        // texture is picked up.
        for (int i = 0; i < 1000 && paper.texture == null; i++)
        {
            System.Threading.Thread.Sleep(10);
            w.Host.Frame();
        }
        // Once drawn, the paper is 1104 by 794 and its tint is white.
        Assert.Equal((1104, 794), (paper.texture.width, paper.texture.height));
        Assert.Equal(Color.white, paper.color);

        w.Write("marked");
        Assert.True(Find<Image>("Selected").gameObject.activeInHierarchy);
        // The selected row's highlight sprite has 32-unit borders on the left and right, and none
        // on the bottom or top.
        Assert.Equal(new Vector4(32, 0, 32, 0), Find<Image>("Selected").sprite.border);
        w.Host.Key("Return");
        w.Host.Key("Ctrl+A");
        // Opening the note and selecting all enables the Selection image.
        Assert.Contains(Resources.FindObjectsOfTypeAll<Image>(), i => i.gameObject.name == "Selection" && i.enabled);

        RawImage pointer = Find<RawImage>("Pointer");
        // The Pointer stays hidden until the mouse moves, then shows the 1-CURSOR texture.
        Assert.False(pointer.gameObject.activeSelf);
        w.Host.Move(100, 100);
        Assert.True(pointer.gameObject.activeSelf);
        Assert.Equal("1-CURSOR", pointer.texture.name);
    }

    [Fact]
    public void Job18_AFaultInTheNotepadsHookIsLoggedAndTheFailSafeUnfreezesThePlayer()
    {
        using var w = new World();
        w.Open();
        // Entering QUICK FROZEN now throws. Freeing the player makes the watchdog refreeze, as in
        // Job12, and so run that entry; the error is logged under Notepad, the page closes and the
        // player is left in State 1.
        w.PlayerFsm.Fsm.State("QUICK FROZEN").OnEnter = () => throw new InvalidOperationException("game fault");
        w.Host.Player("State 1", false);
        w.Host.Frame();
        Assert.Contains("[ERROR] [Notepad] System.InvalidOperationException: game fault", w.Log);
        Assert.Equal("State 1", w.PlayerState);
        Assert.Equal("", w.Screen);
    }
}
