/*
 * Shows short status messages in a borderless, topmost WPF window that runs on its own background
 * STA thread with its own dispatcher. The first show call starts that thread, which builds the
 * window, text block and timer once and then pumps messages; later calls only queue work onto that
 * dispatcher. Each show resets the opacity, places the window at the bottom-right of the work
 * area, fades it in and restarts the dismiss timer, whose tick fades the window out and hides it.
 * A mouse click hides it at once. Exceptions are caught and discarded at each level so the
 * caller's thread is not disturbed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SoldaNex
{
    /// <summary>
    /// Shows a small dark toast in the bottom-right of the primary display.
    /// Used to surface SoldaNex progress / status while the UI is busy (e.g.
    /// while the AI is analysing a model and Revit is tied up).
    ///
    /// Runs on its own STA top-level WPF window so it does not need (and
    /// could not be hosted on) the WPF parent window -- the Revit main
    /// window is a Win32 window.
    /// </summary>
    internal static class StatusToast
    {
        /// <summary>
        /// Serializes EnsureThread so that concurrent first calls start at most one toast thread.
        /// </summary>
        private static readonly object gate = new object();
        private static System.Threading.Thread uiThread;
        /// <summary>
        /// Set by the toast thread only after BuildWindow succeeds; while it is null, ShowMessage
        /// drops the message.
        /// </summary>
        private static Dispatcher dispatcher;
        /// <summary>
        /// Created by BuildWindow on the toast thread and touched only through that thread's
        /// dispatcher, because WPF objects belong to the thread that created them.
        /// </summary>
        private static Window window;
        private static TextBlock messageText;
        /// <summary>
        /// Restarted on every show, so each new message gets the full hold time counted from the
        /// latest call.
        /// </summary>
        private static DispatcherTimer autoDismissTimer;

        // The message appears, stays for AutoDismissAfter, then fades out
        // over FadeOutDuration.
        private static readonly TimeSpan AutoDismissAfter = TimeSpan.FromSeconds(9);
        private static readonly Duration FadeInDuration = new Duration(TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// Timeline of one show: the 0.25 s fade-in overlaps the 9 s countdown, then the 1.4 s
        /// fade-out runs, so a message stays on screen about 10.4 s in all.
        /// </summary>
        private static readonly Duration FadeOutDuration = new Duration(TimeSpan.FromMilliseconds(1400));

        /// <summary>
        /// Both entry points run the same path, so they look and time out the same way.
        /// </summary>
        public static void ShowBusy(string message) { ShowMessage(message); }
        public static void ShowNotice(string message) { ShowMessage(message); }

        /// <summary>
        /// Callable from any thread: it only makes sure the toast thread exists and posts the
        /// update asynchronously, so it returns without waiting for the window to appear.
        /// </summary>
        private static void ShowMessage(string message)
        {
            try
            {
                EnsureThread();
                var d = dispatcher;
                // Still null if the toast thread failed to build its window or did not finish
                // within EnsureThread's two-second wait.
                if (d == null) return;
                d.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (messageText != null) messageText.Text = message;
                        if (window != null)
                        {
                            // An active fade would keep overriding the local Opacity value, so any
                            // running animation is removed before the opacity is reset.
                            window.BeginAnimation(UIElement.OpacityProperty, null);
                            // Zero before Show so the window does not appear at full opacity
                            // before the fade-in starts.
                            window.Opacity = 0;
                            window.Show();
                            window.Topmost = true;
                            // Positioned after Show because the size-to-content layout yields real
                            // dimensions only once the window is shown.
                            PositionBottomRight(window);

                            // Fade in, hold, then fade out via autoDismissTimer.
                            var fadeIn = new DoubleAnimation(0, 1, FadeInDuration);
                            // The animation's final value holds the opacity at 1 until a later
                            // animation replaces it.
                            window.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                        }
                        if (autoDismissTimer != null)
                        {
                            // Stop then Start restarts the interval, so the countdown runs from
                            // this message rather than an earlier one.
                            autoDismissTimer.Stop();
                            autoDismissTimer.Start();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Immediate dismissal used by the click handler; Opacity is left at 1, and the next show
        /// sets it back to 0 before fading in.
        /// </summary>
        private static void HideInternal()
        {
            try
            {
                if (autoDismissTimer != null) autoDismissTimer.Stop();
                if (window != null)
                {
                    window.BeginAnimation(UIElement.OpacityProperty, null);
                    window.Opacity = 1;
                    window.Hide();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Tick handler: stopping the timer makes the tick act once per show, and the fade starts
        /// from the current opacity so a window still fading in does not jump.
        /// </summary>
        private static void BeginFadeOut()
        {
            try
            {
                if (autoDismissTimer != null) autoDismissTimer.Stop();
                if (window == null) return;
                var fadeOut = new DoubleAnimation(window.Opacity, 0, FadeOutDuration);
                fadeOut.Completed += (s, e) =>
                {
                    try
                    {
                        // Hides only when the opacity actually reached about zero, so a window
                        // whose opacity a newer show is driving back up stays visible.
                        if (window != null && window.Opacity <= 0.01)
                        {
                            // Clear the animation so the next show fully resets.
                            window.BeginAnimation(UIElement.OpacityProperty, null);
                            window.Opacity = 1;
                            window.Hide();
                        }
                    }
                    catch (Exception)
                    {
                    }
                };
                window.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts the toast thread at most once and blocks the caller up to 2000 ms until the
        /// window is built; after a timeout the caller continues with dispatcher still null.
        /// </summary>
        private static void EnsureThread()
        {
            lock (gate)
            {
                // A non-null dispatcher means the thread is already running. It is published only
                // after BuildWindow, so readers never see a dispatcher whose window is missing. A
                // live thread without one is still building it: no second thread is started.
                if (dispatcher != null || (uiThread != null && uiThread.IsAlive)) return;
                using (var ready = new System.Threading.ManualResetEventSlim(false))
                {
                    uiThread = new System.Threading.Thread(() =>
                    {
                        try
                        {
                            BuildWindow();
                            dispatcher = Dispatcher.CurrentDispatcher;
                            // Signalled only after dispatcher is assigned, so a caller released by
                            // this signal sees a usable dispatcher.
                            ready.Set();
                            // Blocks here pumping messages, which keeps the window, animations and
                            // timer working.
                            Dispatcher.Run();
                        }
                        catch (Exception)
                        {
                            // Toast UI thread errors must not propagate to the Revit host thread.
                            ready.Set();
                        }
                    });
                    // A background thread does not keep the host process alive on exit.
                    uiThread.IsBackground = true;
                    // WPF windows need an STA thread, and the apartment must be set before Start.
                    uiThread.SetApartmentState(System.Threading.ApartmentState.STA);
                    uiThread.Start();
                    ready.Wait(2000);
                }
            }
        }

        /// <summary>
        /// Runs on the toast thread, so every element and the DispatcherTimer belong to its
        /// dispatcher; the timer therefore ticks on that thread too.
        /// </summary>
        private static void BuildWindow()
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(242, 30, 30, 36)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 16, 12),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 245, 166, 35)),
                BorderThickness = new Thickness(1),
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 10,
                Height = 10,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Fill = new SolidColorBrush(Color.FromArgb(255, 245, 166, 35)),
            };
            // Placeholder text replaced by the first message; wrapping with MaxWidth 320 makes
            // long messages grow taller rather than wider.
            messageText = new TextBlock
            {
                Text = "Revit is busy…",
                Foreground = Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 320,
            };
            row.Children.Add(dot);
            row.Children.Add(messageText);
            card.Child = row;

            // No window style, transparency and a transparent background leave only the rounded
            // card visible; ShowActivated false keeps keyboard focus in the host window.
            window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                Title = "SoldaNex",
                Content = card,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // Click toast to dismiss early.
            window.MouseDown += (s, e) => HideInternal();

            autoDismissTimer = new DispatcherTimer { Interval = AutoDismissAfter };
            autoDismissTimer.Tick += (s, e) => BeginFadeOut();
        }

        /// <summary>
        /// Uses the work area of the primary display and a 24-unit margin. Example: a work area
        /// with right edge 1920 and bottom 1040 and a 300 x 50 toast give Left 1596 and Top 966.
        /// </summary>
        private static void PositionBottomRight(Window w)
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                // Forces a layout pass so the size reflects the new message; 260 x 48 is used if
                // layout still reports zero.
                w.UpdateLayout();
                double width = w.ActualWidth > 0 ? w.ActualWidth : 260;
                double height = w.ActualHeight > 0 ? w.ActualHeight : 48;
                w.Left = wa.Right - width - 24;
                w.Top = wa.Bottom - height - 24;
            }
            catch (Exception)
            {
            }
        }
    }
}
