/*
 * Adds a 300 ms horizontal scale-in on first load and a matching scale-out on close to popup
 * windows, with virtual hooks around each step. Closing is cancelled once so the shrink animation
 * can play, and its completion calls Close again with the handler already removed, letting the
 * second close go through.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZalreLia.Controls
{
    public class CAnimationPopupWindowBase : CPopupWindowBase
    {
        public CAnimationPopupWindowBase(CWindowBase? parent, bool isTopmost) : base(parent, isTopmost)
        {
            Loaded += new RoutedEventHandler(Window_Loaded);
            Closing += new CancelEventHandler(Window_Closing);
        }

        protected void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the grow run only on the first Loaded; a new delegate for the
            // same method and instance removes the original.
            Loaded -= new RoutedEventHandler(Window_Loaded);
            Storyboard storyboard = new Storyboard();

            ScaleTransform scaleTransform = new ScaleTransform(1, 1);
            // With the origin at the center, ScaleX going from 0 to 1 widens the window outward
            // from its middle.
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = scaleTransform;

            DoubleAnimation animation = new DoubleAnimation();
            animation.Duration = TimeSpan.FromMilliseconds(300);
            animation.From = 0;
            animation.To = 1;
            storyboard.Children.Add(animation);
            Storyboard.SetTargetProperty(animation, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTarget(animation, this);
            storyboard.Begin();

            ResizeMode = ResizeMode.NoResize;
            AfterLoadAction();
        }

        protected virtual void AfterLoadAction() { }

        protected void Window_Closing(object sender, CancelEventArgs e)
        {
            // During app exit or dispatcher shutdown the window closes at once, without animation.
            if (App.IsAppExitRequested || Application.Current?.Dispatcher?.HasShutdownStarted == true)
            {
                return;
            }

            // Removed before cancelling so the Close in GrowAnimation_Completed is not cancelled
            // again.
            Closing -= new CancelEventHandler(Window_Closing);
            e.Cancel = true;
            Storyboard storyboard = new Storyboard();

            ScaleTransform scaleTransform = new ScaleTransform(1, 1);
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = scaleTransform;

            DoubleAnimation animation = new DoubleAnimation();
            animation.Duration = TimeSpan.FromMilliseconds(300);
            animation.From = 1;
            animation.To = 0;
            storyboard.Children.Add(animation);
            Storyboard.SetTargetProperty(animation, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTarget(animation, this);
            animation.Completed += new EventHandler(GrowAnimation_Completed);
            storyboard.Begin();

            ResizeMode = ResizeMode.NoResize;
            AfterClosingAction();
        }

        protected virtual void AfterClosingAction() { }

        /// <summary>
        /// Runs when the shrink finishes; the Before hook runs while the window is still open, the
        /// After hook once Close has been called.
        /// </summary>
        protected void GrowAnimation_Completed(object sender, EventArgs e)
        {
            BeforeGrowAnimationCompletedAction();
            Close();
            AfterGrowAnimationCompletedAction();
        }

        protected virtual void BeforeGrowAnimationCompletedAction() { }

        protected virtual void AfterGrowAnimationCompletedAction() { }
    }
}
