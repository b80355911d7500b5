/*
 * Shows a small status window centred just above the bottom of the work area. It shows level bars
 * while listening, pulsing dots while thinking, or a problem line. A 33 ms timer animates it while
 * a state is shown, fed by Level calls that keep a decaying voice value. A problem line hides
 * itself after 4 seconds, and Finish leaves it showing.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace EvleRio.App.Views;

public partial class Pill : Window
{
    private const int BarCount = 9;
    private enum State { Idle, Listening, Thinking, Problem }

    private State state = State.Idle;
    private readonly System.Windows.Shapes.Rectangle[] bars = new System.Windows.Shapes.Rectangle[BarCount];
    private readonly float[] levels = new float[BarCount];
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly DispatcherTimer hideProblem = new() { Interval = TimeSpan.FromSeconds(4) };
    private float voice;
    private int frame;

    public Pill()
    {
        InitializeComponent();
        for (int i = 0; i < BarCount; i++)
        {
            bars[i] = new System.Windows.Shapes.Rectangle
            {
                Width = 2.5, Height = 2.5, RadiusX = 1.25, RadiusY = 1.25, Fill = System.Windows.Media.Brushes.White,
                Margin = new Thickness(1.5, 0, 1.5, 0)
            };
            Bars.Children.Add(bars[i]);
        }
        tick.Tick += (_, _) => Animate();
        hideProblem.Tick += (_, _) => { hideProblem.Stop(); if (state == State.Problem) Idle(); };

        SourceInitialized += (_, _) =>
        {
            nint h = new WindowInteropHelper(this).Handle;
            nint ex = Win32.Native.GetWindowLongPtr(h, Win32.Native.GWL_EXSTYLE);
            // The no-activate, tool-window and transparent extended styles keep the pill from
            // taking focus, keep it out of the taskbar and let mouse clicks pass through.
            Win32.Native.SetWindowLongPtr(h, Win32.Native.GWL_EXSTYLE,
                ex | Win32.Native.WS_EX_NOACTIVATE | Win32.Native.WS_EX_TOOLWINDOW | Win32.Native.WS_EX_TRANSPARENT);
        };
        // The size changes when the visible content switches, so the window is centred again.
        SizeChanged += (_, _) => Place();
    }

    public void Listening() => Show(State.Listening);
    public void Thinking() => Show(State.Thinking);

    public void Idle()
    {
        state = State.Idle;
        tick.Stop();
        Hide();
    }

    public void Finish()
    {
        if (state != State.Problem) Idle();
    }

    public void ProblemLine(string text)
    {
        ProblemText.Text = text;
        Show(State.Problem);
        hideProblem.Stop();
        // Stop then Start restarts the 4-second countdown for each new problem.
        hideProblem.Start();
    }

    /// <summary>
    /// Keeps the louder of the decayed value and the scaled input, capped at 1. For example, voice
    /// 0.5 and level 0.05 give max(0.3, 0.3) = 0.3.
    /// </summary>
    public void Level(float level) => voice = Math.Max(voice * 0.6f, Math.Min(1f, level * 6f));

    private void Show(State s)
    {
        state = s;
        Bars.Visibility = s == State.Listening ? Visibility.Visible : Visibility.Collapsed;
        Dots.Visibility = s == State.Thinking ? Visibility.Visible : Visibility.Collapsed;
        Problem.Visibility = s == State.Problem ? Visibility.Visible : Visibility.Collapsed;

        if (!IsVisible) Show();
        Place();
        tick.Start();
    }

    private void Place()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Bottom - ActualHeight - 6;
    }

    private void Animate()
    {
        frame++;
        if (state == State.Listening)
        {
            // Shifts the history one slot per tick so the newest voice value sits at index 0.
            for (int i = BarCount - 1; i > 0; i--) levels[i] = levels[i - 1];
            levels[0] = voice;
            voice *= 0.85f;
            for (int i = 0; i < BarCount; i++)
            {
                // The bars mirror around the centre. With 9 bars, depth runs 4 down to 0 and back
                // to 4, so the middle bar shows the newest level and the ends show the oldest. A
                // level of 1 gives 16.5, which is capped at 16.
                int depth = Math.Abs(i - BarCount / 2);
                bars[i].Height = Math.Min(16, 2.5 + levels[depth] * 14);
            }
        }
        else if (state == State.Thinking)
        {
            for (int i = 0; i < Dots.Children.Count; i++)
            {
                // Each dot lags the previous one by 0.9 radians, and its opacity ranges from 0.35
                // to 0.95.
                double wave = (Math.Sin(frame * 0.25 - i * 0.9) + 1) / 2;
                ((System.Windows.Shapes.Ellipse)Dots.Children[i]).Opacity = 0.35 + 0.6 * wave;
            }
        }
    }
}
