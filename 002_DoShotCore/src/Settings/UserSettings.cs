/*
 * Holds each user preference as a mutable property with a default value, serialized to and from
 * JSON by the settings store. Properties that a saved file omits keep these initial values.
 */
using System.IO;

namespace DoShot.Core.Settings;

public sealed class UserSettings
{
    public string CaptureHotkey { get; set; } = "F1";
    public string FullscreenHotkey { get; set; } = "Ctrl+F1";
    public string HistoryHotkey { get; set; } = "Ctrl+Shift+H";
    public string PinHotkey { get; set; } = "Shift+F1";
    public string OcrHotkey { get; set; } = "Ctrl+Shift+O";
    public string TranslateHotkey { get; set; } = "Ctrl+Shift+T";
    public string RecordHotkey { get; set; } = "Ctrl+Shift+R";
    public string StopRecordHotkey { get; set; } = "Ctrl+Shift+S";
    public string NoteHotkey { get; set; } = "Ctrl+Shift+N";
    public string ShowNotesHotkey { get; set; } = "";
    /// <summary>事件小记默认关闭方式（默认 ask）</summary>
    public string NoteCloseAction { get; set; } = "ask";

    /// <summary>
    /// Defaults to off, and loading a file whose stored schema version is below 5 forces it off
    /// again.
    /// </summary>
    public bool AllowCloudOcr { get; set; }
    public bool AllowCloudAi { get; set; } = true;
    public bool AllowCloudTranslate { get; set; } = true;
    public bool AllowCloudXiaoDo { get; set; } = true;
    public string TargetLanguage { get; set; } = "zh";
    /// <summary>
    /// Evaluated on each construction, so the default follows the current user's Pictures folder.
    /// </summary>
    public string SaveDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "DoShot");
    public string ApiBaseUrl { get; set; } = "https://service.example/api/v1";
    public string NamingTemplate { get; set; } = "DoShot_{yyyyMMdd}_{HHmmss}";
    public string SaveFormat { get; set; } = "png";
    public int JpegQuality { get; set; } = 92;
    public int HistoryDays { get; set; } = 7;
    public int HistoryMaxItems { get; set; } = 100;
    public bool StartWithWindows { get; set; }
    public bool CloudFirstUseAck { get; set; }
    public string AnnotationColor { get; set; } = "#FF27D9D0";
    public float AnnotationThickness { get; set; } = 3f;
    public bool LineHasArrow { get; set; }
    public bool LineDashed { get; set; }
    public bool ShapeFilled { get; set; }
    public bool RecordSystemAudio { get; set; }
    public int RecordFramerate { get; set; } = 60;
    public int RecordQuality { get; set; } = 100;
    /// <summary>
    /// Loading and saving clamp width to 280–900 and height to 280–1200, falling back to 340 and
    /// 420 when a value is too small or not finite.
    /// </summary>
    public double TaskTodoWidth { get; set; } = 340;
    public double TaskTodoHeight { get; set; } = 420;
    /// <summary>
    /// Null when no position is stored; NaN or infinite positions are reset to null on load and
    /// save.
    /// </summary>
    public double? TaskTodoLeft { get; set; }
    public double? TaskTodoTop { get; set; }
    /// <summary>schema 5：OCR 云端开关重置为关闭。</summary>
    public int SchemaVersion { get; set; } = 5;
}
