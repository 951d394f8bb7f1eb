/*
 * Drives the plug-in's prompt helpers and one command through the stub command line. Each test
 * calls Open with its typed replies, one per line, which installs a fresh active document holding
 * objects 1 to 4, and then makes its calls in turn. Every prompt reads the next lines from that
 * one reader, so replies are listed in call order, and once they run out each later prompt is
 * cancelled. Assertions check the returned values and the text written to the output.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using User_Functions;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The active document is static, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UserHandlerTests
{
    /// <summary>
    /// These match the numbers that Database.Add gives in Open, counting from 1 in the order the
    /// objects are added.
    /// </summary>
    static readonly ObjectId Block = new(1), Xref = new(2), BlockRef = new(3), XrefRef = new(4);

    // Makes the active document on the typed replies: a block (1), a block from an external
    // drawing (2), and a reference to each (3, 4). Gives back the command line's output.
    static StringWriter Open(string replies)
    {
        var output = new StringWriter();
        var doc = new Document(new StringReader(replies), output);
        doc.Database.Add(new BlockTableRecord());
        doc.Database.Add(new BlockTableRecord { IsFromExternalReference = true });
        doc.Database.Add(new BlockReference { BlockTableRecord = Block });
        doc.Database.Add(new BlockReference { BlockTableRecord = Xref });
        Application.DocumentManager.MdiActiveDocument = doc;
        return output;
    }

    static HashSet<string> Kws(params string[] kws) => new(kws);

    [Fact]
    public void TestCommandEchoesEachKeywordUntilAnEmptyReply()
    {
        // Both keywords match ignoring case and are echoed as index and name, 3 is a pick, and the
        // empty reply ends it. The stub writes the prompt before each of the four reads, hence
        // four Flips.
        var output = Open("pattern\n4-BlockPath\n3\n\n");
        new Commands().cmd_test();
        Assert.StartsWith("Please Select Blocks to Flip [Pattern/ResetPattern/FirstValue/SecondValue/BlockPath] : \n0-Pattern", output.ToString());
        Assert.Contains("\n4-BlockPath", output.ToString());
        Assert.Equal(4, Regex.Matches(output.ToString(), "Flip").Count);
    }

    [Fact]
    public void TrySelectEntitiesPicksTheNumberedObjects()
    {
        var handled = new List<string>();
        Open("b\n3,4\n\n");
        // Reply b reaches the handler as 1-B, 3,4 picks both references, and the empty reply ends
        // the selection.
        Assert.True(User_Handler.TrySelectEntities("Pick", Kws("A", "B"), handled.Add, out ObjectId[] ids));
        Assert.Equal(new[] { BlockRef, XrefRef }, ids);
        Assert.Equal(new[] { "1-B" }, handled);

        Open("3\n\n");
        Assert.True(User_Handler.TrySelectEntities(new PromptSelectionOptions(), out ids));
        Assert.Equal(new[] { BlockRef }, ids);

        var output = Open("1 2\n\n");
        Assert.True(User_Handler.TrySelectEntities("Pick blocks", out ids));
        Assert.Equal(new[] { Block, Xref }, ids);
        // Picks are not filtered by type, so blocks 1 and 2 come back. The message goes on a new
        // line, straight before the options' default prompt.
        Assert.StartsWith("\nPick blocksSelect objects: ", output.ToString());
    }

    [Fact]
    public void SelectionEndsOnAKeywordWithoutHandlerAndFailsOnCancelOrNothingPicked()
    {
        var pso = new PromptSelectionOptions();
        pso.Keywords.Add("Undo");
        Open("undo\n");
        // With no KeywordInput handler, the Undo keyword ends the selection as a success with no
        // ids. The next two calls meet the ended input and fail.
        Assert.True(User_Handler.TrySelectEntities(pso, out ObjectId[] ids));
        Assert.Null(ids);
        Assert.False(User_Handler.TrySelectEntities(pso, out ids));
        Assert.False(User_Handler.TrySelectEntities("Pick", Kws("A"), _ => { }, out ids));

        Open("\n");
        // An empty first reply gives an empty set, which counts as a failure.
        Assert.False(User_Handler.TrySelectEntities("Pick", out ids));
    }

    [Fact]
    public void TryGetEntityPicksOneObject()
    {
        Open("4\n3\n4\n");
        // Object 4 is taken by the keyword overload, 3 by the options overload with an empty text,
        // and 4 again as an Entity.
        Assert.True(User_Handler.TryGetEntity("Pick", Kws("A"), _ => { }, out ObjectId id));
        Assert.Equal(XrefRef, id);
        Assert.True(User_Handler.TryGetEntity(new PromptEntityOptions("Pick"), out id, out string text));
        Assert.Equal((BlockRef, ""), (id, text));
        Assert.True(User_Handler.TryGetEntity("Pick", typeof(Entity), out id));
        Assert.Equal(XrefRef, id);
    }

    [Fact]
    public void TryGetEntityKeywordsEmptyRepliesAndRejectedTypes()
    {
        var peo = new PromptEntityOptions("Pick");
        peo.Keywords.Add("Undo");
        var output = Open("\nundo\n1\n3\n");
        // The empty reply ends this prompt at once with Null and true, so undo is left for the
        // next call, whose keyword comes back as text.
        Assert.True(User_Handler.TryGetEntity("Pick", Kws("A"), _ => { }, out ObjectId id));
        Assert.Equal(ObjectId.Null, id);
        Assert.True(User_Handler.TryGetEntity(peo, out id, out string text));
        Assert.Equal((ObjectId.Null, "Undo"), (id, text));
        // Block 1 is refused with the reject message and the prompt is asked again; 3, a
        // reference, is taken.
        Assert.True(User_Handler.TryGetEntity("Pick", typeof(BlockReference), out id));
        Assert.Equal(BlockRef, id);
        Assert.Contains("\nPlease Select Block Reference Only.\nPick", output.ToString());
    }

    [Fact]
    public void TrySelectXrefTakesOnlyAReferenceToAnExternalBlock()
    {
        Open("4\n3\n2\n");
        // Only 4, a reference to the external block, passes. A reference to a plain block and the
        // external block itself fail, yet their ids are still given back.
        Assert.True(User_Handler.TrySelectXREF("Pick", out ObjectId id));
        Assert.Equal(XrefRef, id);
        Assert.False(User_Handler.TrySelectXREF("Pick", out id));
        Assert.Equal(BlockRef, id);
        Assert.False(User_Handler.TrySelectXREF("Pick", out id));
        Assert.Equal(Xref, id);
    }

    [Fact]
    public void TryGetPointReadsTypedCoordinates()
    {
        Open("1,2\n3,4,5\n");
        // A z that is left out reads as 0.
        Assert.True(User_Handler.TryGetPoint("Point", out Point3d? pt));
        Assert.Equal(new Point3d(1, 2, 0), pt);
        Assert.True(User_Handler.TryGetPoint("Second point", new Point3d(1, 2, 0), out pt));
        Assert.Equal(new Point3d(3, 4, 5), pt);
    }

    [Fact]
    public void NumberPromptsReadTypedNumbers()
    {
        var output = Open("2.5\n-1.5\n0\n\n");
        Assert.True(User_Handler.TryGetDouble(new PromptDoubleOptions("Size"), out double? number));
        Assert.Equal(2.5, number);
        // The string overload takes -1.5, so it allows negatives; 0 passes the integer prompt, and
        // the empty reply takes the default 7.
        Assert.True(User_Handler.TryGetDouble("Offset", out number));
        Assert.Equal(-1.5, number);
        Assert.True(User_Handler.TryGetInt("Count", out int? count, 7));
        Assert.Equal(0, count);
        Assert.True(User_Handler.TryGetInt("Count", out count, 7));
        Assert.Equal(7, count);
        // The stub adds <7>: after the message, so the helper's message ends with Count on a new
        // line.
        Assert.EndsWith("\nCount <7>: ", output.ToString());
    }

    [Fact]
    public void NumberPromptsFailOnEmptyRepliesAndText()
    {
        Open("\nabc\n");
        // Neither the empty reply nor abc gives a number. Each failing call returns false and
        // leaves null.
        Assert.False(User_Handler.TryGetDouble("Offset", out double? number));
        Assert.Null(number);
        Assert.False(User_Handler.TryGetDouble("Offset", out number));
        Assert.Null(number);
        // By now the input has ended, which cancels the prompt instead of taking the default 7.
        Assert.False(User_Handler.TryGetInt("Count", out int? count, 7));
        Assert.Null(count);
    }

    [Fact]
    public void TryGetStringReadsTheReply()
    {
        Open("two words\ntwo words\n");
        // The string overload keeps spaces, while options left as made cut the reply at its first
        // space.
        Assert.True(User_Handler.TryGetString("Name", out string text));
        Assert.Equal("two words", text);
        Assert.True(User_Handler.TryGetString(new PromptStringOptions("Name"), out text));
        Assert.Equal("two", text);
    }

    [Fact]
    public void TryGetKeywordsGivesTheChosenOptionWithoutItsIndex()
    {
        var output = Open("1-no\n");
        // Keywords are shown as index and name, and 1-no matches ignoring case, but the answer is
        // the bare name.
        Assert.True(User_Handler.TryGetKeywords("Keep?", Kws("Yes", "No"), "Yes", out string answer));
        Assert.Equal("No", answer);
        Assert.Equal("\nKeep? [0-Yes/1-No]: ", output.ToString());
    }

    [Fact]
    public void TryGetKeywordsFailsOnAnUnknownDefaultAndOnCancel()
    {
        var output = Open("");
        // A default that is not among the keywords fails before anything is written. With a valid
        // default, the ended input fails, yet answer holds the default.
        Assert.False(User_Handler.TryGetKeywords("Keep?", Kws("Yes"), "Maybe", out string answer));
        Assert.Equal("", output.ToString());
        Assert.False(User_Handler.TryGetKeywords("Keep?", Kws("Yes"), "Yes", out answer));
        Assert.Equal("Yes", answer);
    }

    [Fact]
    public void WriteLineWritesToTheGivenOrActiveDocument()
    {
        var other = new StringWriter();
        var output = Open("");
        User_Handler.WriteLine("one");
        User_Handler.WriteLine("two", null);
        User_Handler.WriteLine(null, Application.DocumentManager.MdiActiveDocument);
        User_Handler.WriteLine("three", new Document(new StringReader(""), other));
        // A null document means the active one, null text writes nothing, and each line starts on
        // a new line.
        Assert.Equal("\none\ntwo", output.ToString());
        Assert.Equal("\nthree", other.ToString());
    }

    [Fact]
    public void SetSelectionKeepsTheIdsAndRegeneratesQuietly()
    {
        var output = Open("");
        User_Handler.SetSelection(new[] { BlockRef });
        Assert.Equal(new[] { BlockRef }, Application.DocumentManager.MdiActiveDocument.Editor.ImpliedSelection);
        // The stub's Regen writes a line unless CMDECHO is 0. An empty output with CMDECHO back at
        // 1 therefore means any Regen here ran while it was 0.
        Assert.Equal("", output.ToString());
        Assert.Equal(1, Application.GetSystemVariable("CMDECHO"));
    }
}
