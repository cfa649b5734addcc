namespace DoShot.App.Annotation;

/// <summary>
/// The annotations of one capture, in drawing order. Only <see cref="Add"/> is undoable; edits in
/// place and direct removals from <see cref="Shapes"/> bypass the history.
/// </summary>
public sealed class AnnotationDocument
{
    private readonly Stack<AnnoShape> _redo = new();

    public List<AnnoShape> Shapes { get; } = new();

    /// <summary>One more than the highest badge number present, so Undo frees the number.</summary>
    public int NextNumber => Shapes.OfType<AnnoNumber>().Select(n => n.Number).DefaultIfEmpty(0).Max() + 1;

    public void Add(AnnoShape shape)
    {
        Shapes.Add(shape);
        _redo.Clear();
    }

    /// <summary>
    /// Every Add appends and nothing reorders the list, so the last shape is the newest one still
    /// present, even after a direct removal.
    /// </summary>
    public void Undo()
    {
        if (Shapes.Count == 0)
        {
            return;
        }

        var last = Shapes[^1];
        Shapes.RemoveAt(Shapes.Count - 1);
        _redo.Push(last);
    }

    /// <summary>Brings back the same instance, since the overlay may still hold a reference to it.</summary>
    public void Redo()
    {
        if (_redo.Count > 0)
        {
            Shapes.Add(_redo.Pop());
        }
    }
}
