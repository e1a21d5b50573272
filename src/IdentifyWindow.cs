/*
 * Shows each selectable display's number in a borderless topmost window laid over that display's
 * desktop area, then closes them either after a timer or when Hide is called. The constructor
 * builds every window up front from the display view models, Show opens them all, and the timer
 * handler calls Hide once before stopping itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace EyefinityPro
{
    class IdentifyWindow
    {
        private List<DisplayIdentifyView> DisplayIdentifyViews_;
        /// <summary>
        /// Default used until Show overwrites it; the timer reads it as milliseconds.
        /// </summary>
        int IdentifyDuration_ = 3;
        public IdentifyWindow(ObservableCollection<DisplayViewModel> displays)
        {
            DisplayIdentifyViews_ = new List<DisplayIdentifyView>();
            foreach (DisplayViewModel oneDisplay in displays)
            {
                if (oneDisplay.Selectable)
                    CreateIdentifyView(oneDisplay);
            }
        }
        public void Show(int Duration, bool KeepOpen)
        {
            IdentifyDuration_ = Duration;

            if (DisplayIdentifyViews_ != null)
            {
                foreach (DisplayIdentifyView oneView in DisplayIdentifyViews_)
                {
                    // In keep-open mode each window is shrunk in place to a quarter of its size
                    // and font, so a second Show call with KeepOpen shrinks it again.
                    if (KeepOpen)
                    {
                        oneView.Width /= 4;
                        oneView.Height /= 4;
                        oneView.DisplayNumber.FontSize /= 4;
                    }

                    oneView.Show();
                }
            }

            // No timer is started when KeepOpen is true, so the windows stay until Hide is called.
            if (!KeepOpen)
            {
                DispatcherTimer dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(TimerEventHandler);
                // The five-argument TimeSpan takes days, hours, minutes, seconds and milliseconds,
                // so a Duration of 3 gives a 3 ms interval.
                dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, IdentifyDuration_);
                dispatcherTimer.Start();
            }
        }

        public void Hide()
        {
            if (DisplayIdentifyViews_ != null)
            {
                foreach (DisplayIdentifyView oneView in DisplayIdentifyViews_)
                {
                    oneView.Close();
                }
            }
        }

        private void CreateIdentifyView(DisplayViewModel oneDisplay)
        {
            if (oneDisplay != null)
            {
                // Displays with a zero or negative width or height get no window.
                if (oneDisplay.DesktopResolution.X > 0)
                {
                    if (oneDisplay.DesktopResolution.Y > 0)
                    {
                        int Width = 0;
                        int Height = 0;

                        // For every rotation other than L and LF the width and height are swapped,
                        // so a 1920 by 1080 desktop rotated to P gives a window 1080 wide and 1920
                        // tall.
                        if (oneDisplay.Rotation == Angle.L || oneDisplay.Rotation == Angle.LF)
                        {
                            Width = oneDisplay.DesktopResolution.X;
                            Height = oneDisplay.DesktopResolution.Y;
                        }
                        else
                        {
                            Width = oneDisplay.DesktopResolution.Y;
                            Height = oneDisplay.DesktopResolution.X;
                        }

                        DisplayIdentifyView displayWindow = new DisplayIdentifyView();
                        displayWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                        displayWindow.WindowStyle = WindowStyle.None;
                        displayWindow.ResizeMode = ResizeMode.NoResize;

                        displayWindow.Topmost = true;
                        displayWindow.ShowInTaskbar = false;

                        // The digit is sized at three fifths of the shorter side after conversion,
                        // so it fits either orientation.
                        displayWindow.DisplayNumber.FontSize = Helper.PixelsToPoints(Math.Min(Width, Height)) * 3 / 5;
                        displayWindow.DisplayNumber.Text = oneDisplay.DisplayNumber.ToString();
                        displayWindow.Title = "Identify" + oneDisplay.DisplayNumber.ToString();
                        displayWindow.Width = Helper.PixelsToPoints(Width);
                        displayWindow.Height = Helper.PixelsToPoints(Height);
                        displayWindow.Top = Helper.PixelsToPoints(oneDisplay.DesktopOffset.Y);
                        displayWindow.Left = Helper.PixelsToPoints(oneDisplay.DesktopOffset.X);
                        DisplayIdentifyViews_.Add(displayWindow);
                    }
                }
            }
        }

        private void TimerEventHandler(object sender, EventArgs e)
        {
            // The handler fires once: it closes the windows and then stops the timer that raised
            // it.
            DispatcherTimer thisTimer = sender as DispatcherTimer;
            Hide();
            thisTimer.Stop();
        }
    }
}
