namespace DoShot.App.Annotation;

/// <summary>
/// Base of every annotation shape in an <see cref="AnnotationDocument"/>. Shapes are compared by
/// reference, so the overlay can find, select and remove the exact instance it drew.
/// </summary>
public abstract class AnnoShape
{
}
