/*
 * Declares the annotation tool choices, from None through Mosaic, as plain values.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DoShot.App.Annotation;

public enum AnnotateTool
{
    None,
    Rectangle,
    Ellipse,
    Arrow,
    Pen,
    Highlighter,
    Text,
    Number,
    Mosaic
}
