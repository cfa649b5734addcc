/*
 * Declares three plain enums for alarm settings: the alarm kind, the unit a repeat is counted in,
 * and how repetition starts.
 */
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Automation;
using DoShot.Core;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace DoShot.App.Services;

public enum AlarmKind
{
    Once,
    Repeat,
    Weekly,
    Countdown
}

public enum AlarmRepeatUnit
{
    Minute,
    Hour,
    Day
}

public enum AlarmRepeatStartMode
{
    FromNow,
    FromNextClockTime
}
