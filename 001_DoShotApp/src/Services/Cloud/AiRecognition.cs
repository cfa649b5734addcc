/*
 * Positional records that hold recognized text blocks with confidence and optional bounds,
 * whole-page text results, translations, chat turns and vision answers.
 */
using System.Collections.Generic;
using System.Drawing;

namespace DoShot.App.Services.Cloud;

/// <summary>
/// Bounds is nullable, so a block can carry text and confidence without any position.
/// </summary>
public sealed record OcrBlock(string Text, float Confidence, RectangleF? Bounds);

public sealed record OcrResult(
    string FullText,
    IReadOnlyList<OcrBlock> Blocks,
    string Language,
    bool HasText);

public sealed record TranslateResult(
    string SourceText, string TranslatedText, string TargetLanguage, string SourceLanguage);
public sealed record ChatTurn(string Role, string Content);
public sealed record VisionAskResult(string Answer, string Model);
