/*
 * These tests check Narrator.Prepare, which turns reply text into speech. Blank text gives an
 * empty string, and long text is cut to just under 4000 characters. Code-dense text becomes a
 * spoken note, and markdown is flattened.
 */
namespace Ducking.Tests;

public class NarratorTests
{
    const string CodeNote = "This looks like code, so there's nothing to read out.";

    [Fact]
    public void EmptyTextGivesNothingAndLongTextIsCut()
    {
        Assert.Equal("", Narrator.Prepare(null!));
        Assert.Equal("", Narrator.Prepare(" \n\t "));
        var said = Narrator.Prepare(string.Concat(Enumerable.Repeat("word ", 1000)));
        // The input is 5000 characters and the result lands between 3990 and 4000.
        Assert.InRange(said.Length, 3990, 4000);
    }

    [Fact]
    public void CodeDenseTextGivesTheSpokenNoteAboveEightPercent()
    {
        // 91 letters plus 9 symbols makes 9% symbols, which gives the note. 92 letters plus 8
        // symbols makes exactly 8%, which is kept. "f(x);" is returned as is despite 3 symbols in
        // 5 characters.
        var prose = new string('a', 91);
        Assert.Equal(CodeNote, Narrator.Prepare(prose + "();{}[]=<"));
        Assert.Equal(prose + "a();{}[]=", Narrator.Prepare(prose + "a();{}[]="));
        Assert.Equal("f(x);", Narrator.Prepare("f(x);"));
    }

    [Fact]
    public void MarkdownLinksAndFencesAreCleaned()
    {
        var md = "# Done\n\n\n**Fixed** the `parser`, see https://example.test/pr/1 now.\n```\nvar x = 1;\n```\n> All   green";
        // Heading, bold and backtick marks go, the URL becomes "a link" and the fenced code
        // becomes a blank. Extra blank lines, the quote marker and runs of spaces collapse.
        Assert.Equal("Done\n Fixed the parser, see a link now.\n \n All green", Narrator.Prepare(md));
    }
}
