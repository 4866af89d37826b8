/*
 * Tests TextBuffer editing: replacing a selection, deleting around the caret, cleaning pasted
 * text, clipping at the maximum length without splitting a surrogate pair, word movement and undo
 * grouping. With() builds a buffer with a given maximum length and resets it to the text. The
 * numeric argument to Insert, Backspace and Delete is a time used to group undo steps.
 */
using BluePrinceNotes.Notes;
using Xunit;

namespace BluePrinceNotes.Tests;

public class TextBufferTests
{
    private static TextBuffer With(string text, int max = 100)
    {
        var b = new TextBuffer(max);
        b.Reset(text);
        return b;
    }

    [Fact]
    public void EditsReplaceTheSelectionAndDeleteAroundTheCaret()
    {
        var b = With("hello world");
        b.MoveTo(6, extend: false);
        b.MoveTo(11, extend: true);
        // The selection 6..11 covers "world", which the insert replaces.
        b.Insert("there", 0);
        Assert.Equal("hello there", b.Text);
        b.Backspace(word: false, 10);
        b.MoveTo(0, extend: false);
        // Backspace removes the final e; from 0 a word delete removes "hello" together with its
        // following space, leaving "ther".
        b.Delete(word: true, 20);
        Assert.Equal("ther", b.Text);
        // Tabs become four spaces, \r\n one newline, other control codes go.
        b.Insert("a\tb\r\nc\u0001", 30);
        Assert.Equal("a    b\ncther", b.Text);
    }

    [Fact]
    public void InsertClipsAtMaxLengthWithoutSplittingASurrogatePair()
    {
        var b = With("ab", max: 5);
        // Only three UTF-16 units fit after "ab"; "cd" takes two, and the two-unit emoji would
        // need one more, so it is dropped whole.
        b.Insert("cd\U0001F600", 0);
        Assert.Equal("abcd", b.Text);
        b.Backspace(word: false, 5);
        b.Insert("\U0001F600", 10);
        Assert.Equal("abc\U0001F600", b.Text);
        // The caret never lands between the pair's halves.
        b.Left(word: false, extend: false);
        Assert.Equal(3, b.Caret);
    }

    [Fact]
    public void WordMovesCrossOneRunAndOneLineBreakAtATime()
    {
        var b = With("one, two\nthree");
        b.MoveTo(0, extend: false);
        // From 0 the caret stops at 3, the end of "one"; the next move crosses ", " as one run to
        // 5, and from 9 a left move crosses only the line break to 8.
        b.Right(word: true, extend: false);
        Assert.Equal(3, b.Caret);
        b.Right(word: true, extend: false);
        Assert.Equal(5, b.Caret);
        b.MoveTo(9, extend: false);
        b.Left(word: true, extend: false);
        Assert.Equal(8, b.Caret);
        b.Left(word: true, extend: true);
        Assert.Equal("two", b.SelectedText);
        // With "two" selected, a word backspace removes only the selection.
        b.Backspace(word: true, 0);
        Assert.Equal("one, \nthree", b.Text);
    }

    [Fact]
    public void TypingGroupsIntoUndoStepsByPauseAndBlankAndRedoIsDroppedByANewEdit()
    {
        var b = With("");
        b.Insert("a", 0);
        b.Insert("b", 0.5);
        b.Insert("c ", 0.9);
        b.Insert("d", 1.0);
        // The 2 s pause before e makes it its own step, "d" starts one after the blank, and a, b
        // and "c " form one step.
        b.Insert("e", 3.0);
        b.Undo();
        Assert.Equal("abc d", b.Text);
        b.Undo();
        Assert.Equal("abc ", b.Text);
        b.Undo();
        Assert.Equal("", b.Text);
        b.Redo();
        Assert.Equal("abc ", b.Text);
        // A new edit after Redo clears the redo history.
        b.Insert("x", 5);
        Assert.False(b.CanRedo);
    }
}
