using BluePrinceNotes.Game;
using BluePrinceNotes.Notes;
using BluePrinceNotes.UI;
using BluePrinceNotes.Util;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace BluePrinceNotes.Tests;

/// <summary>The parts with no game state: folding, hotkeys, the context line, the paper.</summary>
public class PureRulesTests
{
    [Fact]
    public void FoldLowersCaseAndFoldsAccentsAndLigatures()
        => Assert.Equal("cafe creme strasse aeon oeuvre ω", TextFold.Fold("Café CRÈME Straße Æon Œuvre Ω"));

    [Fact]
    public void HotkeyParseReadsModifiersInAnyOrderAndFallsBackOnWhatItCannotRead()
    {
        Core.Log = new MelonLogger.Instance("test");
        var fallback = new Hotkey(KeyCode.F2);
        Assert.Equal(KeyCode.F9, Hotkey.Parse(" ctrl + f9 ", fallback, "t").Key);
        Assert.Equal(KeyCode.F2, Hotkey.Parse("Ctrl+Foo", fallback, "t").Key);
        Assert.Equal(KeyCode.F2, Hotkey.Parse("Shift", fallback, "t").Key);
        Assert.Equal(KeyCode.F2, Hotkey.Parse(null, fallback, "t").Key);
    }

    [Fact]
    public void DescribeGivesTheDayAndTheRoomWithItsRankOrTheArea()
    {
        Assert.Equal("Day 4 · Foyer (Rank 3)", GameContext.Describe(new NoteContext { Day = 4, Area = "House", Room = "Foyer", Rank = 3 }));
        Assert.Equal("Rank 3", GameContext.Describe(new NoteContext { Area = "House", Rank = 3 }));
        Assert.Equal("Day 2 · The Grounds", GameContext.Describe(new NoteContext { Day = 2, Area = "Grounds" }));
        Assert.Equal("Underground", GameContext.Describe(new NoteContext { Area = "Underground" }));
        Assert.Equal("", GameContext.Describe(new NoteContext()));
        Assert.Equal("", GameContext.Describe(null));
    }

    [Fact]
    public void PaperIsTheSameForTheSameSeedOpaqueOnThePageAndOnlyShadowOffIt()
    {
        var g = new NotebookPaper.Geometry
        {
            PageW = 200, PageH = 160, Border = 15, S = 20, MarginX = 48,
            HeaderRuleY = 30, FirstRuleY = 70, RuleStep = 24, RuleCount = 3, Seed = 7,
        };
        byte[] a = NotebookPaper.Build(g, out int w, out int h);
        Assert.Equal(a, NotebookPaper.Build(g, out _, out _));
        Assert.Equal((230, 190), (w, h));
        g.Seed = 8;
        Assert.NotEqual(a, NotebookPaper.Build(g, out _, out _));

        byte[] Px(int x, int yFromTop) { int o = ((h - 1 - yFromTop) * w + x) * 4; return a[o..(o + 4)]; }
        // The page's middle is opaque paper; below the page there is shadow: black, part alpha.
        Assert.Equal(255, Px(w / 2, h / 2)[3]);
        Assert.True(Px(w / 2, h / 2)[0] > 200);
        byte[] below = Px(w / 2, h - 10);
        Assert.Equal(new byte[] { 0, 0, 0 }, below[..3]);
        Assert.InRange(below[3], 1, 254);
        Assert.Equal(0, Px(0, 0)[3]);
    }
}
