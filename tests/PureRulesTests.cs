/*
 * Unit tests for logic that runs without a game: text folding, hotkey parsing, the context line
 * and the generated paper image. A second class checks the feature lifecycle that Core drives:
 * OnTurnedOff firing only when a feature goes from on to off, and Core.Run capping how many errors
 * it logs. Core.Log and Core.Prefs are static, so each test that needs them assigns them first.
 */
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
    /// <summary>
    /// Besides lowercasing and stripping accents, ß becomes ss, Æ becomes ae and Œ becomes oe,
    /// while Ω is only lowercased to ω and not transliterated.
    /// </summary>
    [Fact]
    public void FoldLowersCaseAndFoldsAccentsAndLigatures()
        => Assert.Equal("cafe creme strasse aeon oeuvre ω", TextFold.Fold("Café CRÈME Straße Æon Œuvre Ω"));

    [Fact]
    public void HotkeyParseReadsModifiersInAnyOrderAndFallsBackOnWhatItCannotRead()
    {
        Core.Log = new MelonLogger.Instance("test");
        var fallback = new Hotkey(KeyCode.F2);
        // Spaces around the parts and lowercase names are accepted; an unknown key name, a
        // modifier alone and null each return the fallback's key.
        Assert.Equal(KeyCode.F9, Hotkey.Parse(" ctrl + f9 ", fallback, "t").Key);
        Assert.Equal(KeyCode.F2, Hotkey.Parse("Ctrl+Foo", fallback, "t").Key);
        Assert.Equal(KeyCode.F2, Hotkey.Parse("Shift", fallback, "t").Key);
        Assert.Equal(KeyCode.F2, Hotkey.Parse(null, fallback, "t").Key);
    }

    [Fact]
    public void DescribeGivesTheDayAndTheRoomWithItsRankOrTheArea()
    {
        // The rank follows the room in parentheses; with no room the rank stands alone, the
        // Grounds area reads "The Grounds", and no data or null gives an empty string.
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
        // The same geometry, including Seed, must give identical bytes; changing only the seed
        // must change them.
        byte[] a = NotebookPaper.Build(g, out int w, out int h);
        Assert.Equal(a, NotebookPaper.Build(g, out _, out _));
        // Each side grows by 30, twice Border: 200+30 = 230 and 160+30 = 190.
        Assert.Equal((230, 190), (w, h));
        g.Seed = 8;
        Assert.NotEqual(a, NotebookPaper.Build(g, out _, out _));

        // Rows are stored bottom-up with 4 bytes per pixel, so (x, y from top) sits at ((h-1-y)*w
        // + x)*4; the top-left pixel is at (189*230)*4 = 173880.
        byte[] Px(int x, int yFromTop) { int o = ((h - 1 - yFromTop) * w + x) * 4; return a[o..(o + 4)]; }
        // The page's middle is opaque paper; below the page there is shadow: black, part alpha.
        Assert.Equal(255, Px(w / 2, h / 2)[3]);
        Assert.True(Px(w / 2, h / 2)[0] > 200);
        // Ten pixels above the bottom edge lies in the border below the page, where shadow is
        // black with partial alpha.
        byte[] below = Px(w / 2, h - 10);
        Assert.Equal(new byte[] { 0, 0, 0 }, below[..3]);
        Assert.InRange(below[3], 1, 254);
        // The top-left corner is fully transparent, so the shadow does not fill the whole border.
        Assert.Equal(0, Px(0, 0)[3]);
    }
}

/// <summary>The features' lifecycle as Core runs it.</summary>
public class FeatureRulesTests
{
    /// <summary>
    /// Counts OnTurnedOff calls so the test can see how often the lifecycle fires them.
    /// </summary>
    private sealed class Probe : Features.Feature
    {
        public override string Name => "Probe";
        public int TurnedOff;
        protected override void OnTurnedOff() => TurnedOff++;
    }

    [Fact]
    public void PollEnabledCallsOnTurnedOffOnlyOnAnOnToOffEdge()
    {
        Core.Log = new MelonLogger.Instance("test");
        Core.Prefs = MelonPreferences.CreateCategory("probe tests");
        var f = new Probe();
        f.Init();
        // The entry is created after Init under the feature's name plus "_Enabled", and
        // PollEnabled reads it.
        MelonPreferences_Entry<bool> enabled = Core.Prefs.CreateEntry("Probe_Enabled", true);
        f.PollEnabled();
        Assert.Equal(0, f.TurnedOff);
        enabled.Value = false;
        // Two polls while off count as one off edge; turning it on again adds nothing, and the
        // next off adds one.
        f.PollEnabled();
        f.PollEnabled();
        Assert.Equal(1, f.TurnedOff);
        enabled.Value = true;
        f.PollEnabled();
        Assert.Equal(1, f.TurnedOff);
        enabled.Value = false;
        f.PollEnabled();
        Assert.Equal(2, f.TurnedOff);
    }

    [Fact]
    public void RunLogsThreeErrorsAndThenNoMore()
    {
        var log = new System.IO.StringWriter();
        System.IO.TextWriter was = System.Console.Out;
        // The log is read from standard output, so Console.Out is redirected and restored in the
        // finally block.
        System.Console.SetOut(log);
        try
        {
            Core.Log = new MelonLogger.Instance("test");
            var f = new Probe();
            int ran = 0;
            // The action runs all five times; only the logging stops after three errors, followed
            // by a single suppression notice.
            for (int i = 0; i < 5; i++) Core.Run(f, () => { ran++; throw new System.Exception("boom"); });
            Assert.Equal(5, ran);
            Assert.Equal(3, log.ToString().Split("boom").Length - 1);
            Assert.Equal(1, log.ToString().Split("further errors suppressed").Length - 1);
        }
        finally { System.Console.SetOut(was); }
    }
}
