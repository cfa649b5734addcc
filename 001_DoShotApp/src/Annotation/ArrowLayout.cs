namespace DoShot.App.Annotation;

/// <summary>
/// Where an arrow's shaft ends and the corners of its head (tip, left and right base corners).
/// </summary>
public readonly record struct ArrowLayout(
    float LineEndX,
    float LineEndY,
    float TipX,
    float TipY,
    float LeftX,
    float LeftY,
    float RightX,
    float RightY);
