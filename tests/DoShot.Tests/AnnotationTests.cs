/*
 * Tests AnnotationDocument's undo history through Add, Undo and Redo, including a shape taken out
 * of Shapes directly. They also cover how NextNumber follows the numbered shapes.
 * ArrowLineHelper.Compute is checked by geometric properties (tip position, axis, shortening,
 * translation), not by fixed coordinates.
 */
using DoShot.App.Annotation;
using Xunit;

namespace DoShot.Tests;

/// <summary>Undo/redo and numbering of the annotation document, and the arrow geometry.</summary>
public class AnnotationTests
{
    [Fact]
    public void UndoRedo_GiveBackTheSameInstances_AndANewAddClearsRedo()
    {
        var doc = new AnnotationDocument();
        AnnoShape a = new AnnoRect(), b = new AnnoArrow(), c = new AnnoText();
        doc.Add(a);
        doc.Add(b);

        doc.Undo();
        Assert.Equal(new[] { a }, doc.Shapes);
        doc.Redo();
        Assert.Same(b, doc.Shapes[1]);

        // Adding after an undo drops the undone shape from redo, so the Redo that follows changes
        // nothing.
        doc.Undo();
        doc.Add(c);
        doc.Redo();
        Assert.Equal(new[] { a, c }, doc.Shapes);
    }

    [Fact]
    public void Undo_AfterDirectRemoval_RemovesThePreviousShape_AndDoesNotRestoreTheRemovedOne()
    {
        var doc = new AnnotationDocument();
        AnnoShape a = new AnnoPen(), b = new AnnoRect();
        doc.Add(a);
        doc.Add(b);
        // This removal bypasses the document's history. Undo then removes a, and two Redo calls
        // bring back only a, never b.
        doc.Shapes.Remove(b);

        doc.Undo();
        Assert.Empty(doc.Shapes);
        doc.Redo();
        doc.Redo();
        Assert.Equal(new[] { a }, doc.Shapes);
    }

    [Fact]
    public void NextNumber_IsFreedAgainByUndo()
    {
        var doc = new AnnotationDocument();
        for (var i = 0; i < 3; i++)
            doc.Add(new AnnoNumber { Number = doc.NextNumber });
        // Three numbered shapes give 4; undoing the last one makes 3 the next number again.
        Assert.Equal(4, doc.NextNumber);

        doc.Undo();
        Assert.Equal(3, doc.NextNumber);
    }

    [Theory]
    [InlineData(10, 20, 110, 20, 3)]
    [InlineData(50, 50, 20, 90, 8)]
    public void Arrow_TipAtEnd_LineEndsOnTheAxisWhereTheHeadBegins(float x1, float y1, float x2, float y2, float t)
    {
        var l = ArrowLineHelper.Compute(x1, y1, x2, y2, t, true);

        Assert.Equal((x2, y2), (l.TipX, l.TipY));
        // The line end is the centre of the head's base, on the start-to-tip axis.
        Assert.Equal((l.LeftX + l.RightX) / 2, l.LineEndX, 3);
        Assert.Equal((l.LeftY + l.RightY) / 2, l.LineEndY, 3);
        // A zero cross product of start→tip and start→line-end puts the line end on the arrow's
        // axis, to two decimals.
        Assert.Equal(0, (x2 - x1) * (l.LineEndY - y1) - (y2 - y1) * (l.LineEndX - x1), 2);
        // The line end must lie at least 1 unit past the start and at least 1 unit short of the
        // tip.
        Assert.InRange(Dist(l.LineEndX, l.LineEndY, x1, y1), 1, Dist(x1, y1, x2, y2) - 1);
    }

    [Theory]
    [InlineData(5, 5, 45, 35, false)] // no arrow: no head, no shortening
    [InlineData(30, 40, 30, 40, true)] // zero length
    public void Arrow_WithoutHeadOrLength_CollapsesOntoTheEndPoint(float x1, float y1, float x2, float y2, bool hasArrow)
    {
        var l = ArrowLineHelper.Compute(x1, y1, x2, y2, 3, hasArrow);

        // With no head, or with start equal to end, all eight coordinates equal the end point.
        Assert.Equal(new ArrowLayout(x2, y2, x2, y2, x2, y2, x2, y2), l);
    }

    [Fact]
    public void Arrow_ShorterThanItsHead_StopsTheLineAtTheStart()
    {
        // The arrow is about 3.16 long, under the head's size for thickness 3, so the line end
        // stays at the start. The head's base is still 12 wide.
        var l = ArrowLineHelper.Compute(100, 100, 103, 101, 3, true);

        Assert.Equal((100f, 100f), (l.LineEndX, l.LineEndY));
        Assert.Equal(12, Dist(l.LeftX, l.LeftY, l.RightX, l.RightY), 3);
    }

    [Fact]
    public void Arrow_IsTheSameShapeWhenTranslated()
    {
        var local = ArrowLineHelper.Compute(12, 7, 80, 45, 5, true);
        var canvas = ArrowLineHelper.Compute(312, 207, 380, 245, 5, true);

        float[] a = [local.LineEndX, local.TipX, local.LeftX, local.RightX, local.LineEndY, local.TipY, local.LeftY, local.RightY];
        float[] b = [canvas.LineEndX, canvas.TipX, canvas.LeftX, canvas.RightX, canvas.LineEndY, canvas.TipY, canvas.LeftY, canvas.RightY];
        // Indices 0-3 hold x values and must shift by 300; indices 4-7 hold y values and must
        // shift by 200.
        for (var i = 0; i < 8; i++)
            Assert.Equal(a[i] + (i < 4 ? 300 : 200), b[i], 3);
    }

    private static float Dist(float x1, float y1, float x2, float y2) => MathF.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
}
