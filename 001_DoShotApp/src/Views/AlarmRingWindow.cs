/*
 * Shows a borderless, topmost alarm card in the bottom-right of the work area and cycles it
 * between a ring phase and a silence phase until the user presses stop. ShowRinging builds each
 * window on the UI dispatcher and registers it in a shared static list. On Loaded the window takes
 * a stacking slot, activates and starts the first ring phase. One DispatcherTimer drives the
 * cycle: each tick swaps the phase, resets the interval, and either restarts the audio or silences
 * it. Stopping sets a flag that halts the cycle, reports the alarm through the callback and closes
 * the window, whose Closed handler releases the sound player and leaves the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DoShot.App.Services;

namespace DoShot.App.Views;

/// <summary>
/// Self-drawn alarm popup: ring 30s, silence 60s in a loop.
/// Does NOT auto-dismiss — only the explicit "停止" button calls onStopped and closes the window.
/// </summary>
public sealed class AlarmRingWindow : Window
{
    /// <summary>
    /// With these values a window rings from 0 to 30 s, is silent from 30 to 90 s, rings again from
    /// 90 to 120 s, and so on until stopped.
    /// </summary>
    private const int RingSeconds = 30;
    private const int SilenceSeconds = 60;

    /// <summary>
    /// Every window shown through ShowRinging is added here and removed again in Closed. The slots
    /// of its windows decide the free stacking slot in PlaceBottomRight, and CloseAll walks it.
    /// </summary>
    private static readonly List<AlarmRingWindow> OpenWindows = new();

    /// <summary>
    /// Supplies the note and schedule label shown on the card; the same instance is passed to
    /// _onStopped.
    /// </summary>
    private readonly AlarmItem _alarm;
    private readonly Action<AlarmItem> _onStopped;
    /// <summary>
    /// One timer serves both phases, and its Interval is rewritten each time a phase starts.
    /// </summary>
    private readonly DispatcherTimer _phaseTimer;
    private readonly TextBlock _phaseText;
    /// <summary>
    /// Null before the first ring, after CleanupAudio, and when only the system-sound fallback
    /// played.
    /// </summary>
    private SoundPlayer? _player;
    /// <summary>
    /// Set only by StopAndClose; every phase method checks it so that a tick already queued cannot
    /// restart sound afterwards.
    /// </summary>
    private bool _stopped;
    /// <summary>
    /// Tells OnPhaseElapsed which phase has just ended.
    /// </summary>
    private bool _isRingingPhase = true;
    // Stacking slot from PlaceBottomRight; -1 until the window is placed.
    private int _slot = -1;

    private AlarmRingWindow(AlarmItem alarm, Action<AlarmItem> onStopped)
    {
        _alarm = alarm;
        _onStopped = onStopped;

        Title = "DoShot 闹钟";
        Width = 360;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = true;

        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
            CornerRadius = new CornerRadius(14),
            BorderBrush = new SolidColorBrush(Color.FromRgb(230, 233, 238)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 14, 16, 14),
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 24,
                ShadowDepth = 0,
                Opacity = 0.22
            }
        };

        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = "闹钟提醒",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(26, 29, 33)),
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI")
        });

        // A blank or whitespace-only note shows a placeholder; any other note is shown trimmed.
        var note = string.IsNullOrWhiteSpace(alarm.Note) ? "（无备注）" : alarm.Note.Trim();
        sp.Children.Add(new TextBlock
        {
            Text = note,
            FontSize = 13,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(26, 29, 33)),
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
            LineHeight = 20
        });

        sp.Children.Add(new TextBlock
        {
            Text = alarm.ScheduleLabel,
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(107, 115, 124))
        });

        // Kept in a field because StartRingPhase and StartSilencePhase rewrite its text and
        // colour.
        _phaseText = new TextBlock
        {
            Text = $"正在响铃（{RingSeconds} 秒）· 请点击停止",
            FontSize = 11,
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(226, 75, 75)),
            FontWeight = FontWeights.SemiBold
        };
        sp.Children.Add(_phaseText);

        var stop = new Button
        {
            Content = "停止闹钟",
            Margin = new Thickness(0, 14, 0, 0),
            Height = 36,
            Background = new SolidColorBrush(Color.FromRgb(39, 217, 208)),
            Foreground = new SolidColorBrush(Color.FromRgb(5, 59, 56)),
            BorderThickness = new Thickness(0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The custom template replaces the default button chrome so the rounded corners and the
        // background colour show.
        stop.Template = CreateFlatButtonTemplate(10);
        stop.Click += (_, _) => StopAndClose();
        sp.Children.Add(stop);

        card.Child = sp;
        Content = card;

        // The interval starts at the ring length, and StartRingPhase sets it again before starting
        // the timer.
        _phaseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(RingSeconds) };
        _phaseTimer.Tick += (_, _) => OnPhaseElapsed();

        // Placement needs the laid-out height, so it waits for Loaded; ringing also starts only
        // then, so sound never plays before the card is shown.
        Loaded += (_, _) =>
        {
            PlaceBottomRight();
            Activate();
            StartRingPhase();
        };

        // Runs on every close, including CloseAll, which never calls _onStopped; in that case this
        // handler alone stops the timer and the audio.
        Closed += (_, _) =>
        {
            CleanupAudio();
            _phaseTimer.Stop();
            OpenWindows.Remove(this);
        };
    }

    /// <summary>
    /// Can be called from any thread because the window is created asynchronously on the
    /// application dispatcher. If there is no current application, the alarm is dropped without
    /// showing anything or calling onStopped.
    /// </summary>
    public static void ShowRinging(AlarmItem alarm, Action<AlarmItem> onStopped)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        dispatcher.BeginInvoke(new Action(() =>
        {
            var win = new AlarmRingWindow(alarm, onStopped);
            // The window is added before Show; PlaceBottomRight, run on Loaded, gives it the
            // lowest slot that no other open window holds.
            OpenWindows.Add(win);
            win.Show();
            // A failure to show the tray balloon is swallowed so that it cannot prevent the window
            // from ringing.
            try
            {
                if (Application.Current is App appShell)
                {
                    appShell.ShowTrayTip(
                        string.IsNullOrWhiteSpace(alarm.Note) ? "闹钟到点了" : alarm.Note.Trim(),
                        Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                }
            }
            catch
            {
                // ignore tray failures
            }
        }));
    }

    /// <summary>
    /// Iterates over a copy because each Close runs that window's Closed handler, which removes it
    /// from OpenWindows during the loop; the final Clear empties the list even if a Close threw.
    /// </summary>
    public static void CloseAll()
    {
        foreach (var w in OpenWindows.ToList())
        {
            try
            {
                w.Close();
            }
            catch
            {
                // ignore
            }
        }

        OpenWindows.Clear();
    }

    private void PlaceBottomRight()
    {
        // Forces a layout pass so that ActualHeight reflects the SizeToContent height; 160 is used
        // if the window is still unmeasured.
        UpdateLayout();
        var work = SystemParameters.WorkArea;
        var height = ActualHeight > 1 ? ActualHeight : 160;
        // Windows stack upward by slot. For example, with height 160 a window in slot 2 gets
        // Top = bottom - 160 - 18 - 2*170 = bottom - 518. Top is clamped to 8 px below the work
        // area, so extra windows overlap there. A slot freed by a closed window is reused.
        var index = 0;
        // The window is already in OpenWindows, so it excludes itself when searching for the
        // lowest unused slot.
        while (OpenWindows.Any(w => w != this && w._slot == index))
            index++;
        _slot = index;
        // Width is the fixed 360, so Left leaves an 18 px gap from the right edge of the work
        // area.
        Left = work.Right - Width - 18;
        Top = work.Bottom - height - 18 - index * (height + 10);
        if (Top < work.Top + 8)
        {
            Top = work.Top + 8;
        }
    }

    /// <summary>
    /// Starts sound and a fresh ring-length countdown, or returns at once after a stop.
    /// </summary>
    private void StartRingPhase()
    {
        if (_stopped)
        {
            return;
        }

        _isRingingPhase = true;
        _phaseText.Text = $"正在响铃（{RingSeconds} 秒）· 请点击停止";
        _phaseText.Foreground = new SolidColorBrush(Color.FromRgb(226, 75, 75));
        StartAudioLoop();
        _phaseTimer.Interval = TimeSpan.FromSeconds(RingSeconds);
        // Calling Stop before Start restarts the countdown from zero, even if the timer was
        // already running.
        _phaseTimer.Stop();
        _phaseTimer.Start();
    }

    private void StartSilencePhase()
    {
        if (_stopped)
        {
            return;
        }

        _isRingingPhase = false;
        StopAudio();
        _phaseText.Text = $"已静音，{SilenceSeconds} 秒后将再次响铃 · 请点击停止";
        _phaseText.Foreground = new SolidColorBrush(Color.FromRgb(196, 138, 26));
        _phaseTimer.Interval = TimeSpan.FromSeconds(SilenceSeconds);
        _phaseTimer.Stop();
        _phaseTimer.Start();
    }

    /// <summary>
    /// Stopping first keeps the timer from ticking again while the next phase is set up; the
    /// phase-start methods then restart it with their own interval.
    /// </summary>
    private void OnPhaseElapsed()
    {
        _phaseTimer.Stop();
        if (_stopped)
        {
            return;
        }

        if (_isRingingPhase)
        {
            StartSilencePhase();
        }
        else
        {
            StartRingPhase();
        }
    }

    private void StartAudioLoop()
    {
        // Any earlier player is halted and disposed before a new player starts looping.
        CleanupAudio();
        try
        {
            var path = ResolveAlarmSoundPath();
            if (path is not null)
            {
                _player = new SoundPlayer(path);
                _player.Load();
                _player.PlayLooping();
                return;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Alarm sound file: " + ex.Message);
        }

        // Reached only when no candidate .wav exists, or when loading or playing it threw; the
        // system exclamation plays once rather than looping.
        try
        {
            SystemSounds.Exclamation.Play();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Only halts playback; the player stays assigned until CleanupAudio disposes it.
    /// </summary>
    private void StopAudio()
    {
        try
        {
            _player?.Stop();
        }
        catch
        {
            // ignore
        }
    }

    private void CleanupAudio()
    {
        StopAudio();
        try
        {
            _player?.Dispose();
        }
        catch
        {
            // ignore
        }

        // Clearing the field turns later StopAudio and CleanupAudio calls into no-ops, as when
        // Closed runs after StopAndClose.
        _player = null;
    }

    /// <summary>Prefer a looping Windows alarm .wav from the shell Media folder.</summary>
    private static string? ResolveAlarmSoundPath()
    {
        var media = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media");
        string[] candidates =
        {
            "Alarm01.wav",
            "Alarm02.wav",
            "Alarm03.wav",
            "Ring01.wav",
            "Ring02.wav",
            "chimes.wav",
            "notify.wav"
        };

        // Candidates are tried in order and the first one that exists is used; null means none is
        // present.
        foreach (var name in candidates)
        {
            var path = System.IO.Path.Combine(media, name);
            if (System.IO.File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// The _stopped guard makes repeated clicks harmless. The flag is set and the timer and sound
    /// are stopped before the callback runs, and any exception from the callback is logged so that
    /// the window still closes.
    /// </summary>
    private void StopAndClose()
    {
        if (_stopped)
        {
            return;
        }

        _stopped = true;
        _phaseTimer.Stop();
        CleanupAudio();

        try
        {
            _onStopped(_alarm);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Alarm onStopped: " + ex.Message);
        }

        Close();
    }

    /// <summary>
    /// The border's Background follows the button's Background through a TemplatedParent binding,
    /// and its Padding follows the button's Padding through a template binding; content is centred
    /// both ways.
    /// </summary>
    private static ControlTemplate CreateFlatButtonTemplate(double radius)
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }
}
