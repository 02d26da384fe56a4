/*
 * Runs opacity fades and a margin shake on WPF elements. Every call goes through
 * Dispatcher.Invoke, which blocks the calling thread until the UI thread has set the animation up.
 * Show, hide and show-then-hide all go through Animate, which builds a key-frame opacity timeline
 * and records it in Running, so that only the latest animation started on an element decides its
 * final visibility. The frame-switch methods hide one element and show the other after a 0.3 s
 * delay, so the fade-out ends before the fade-in begins.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CyneNex.Sources
{
    /// <summary>
    /// Анимации окна; каждый вызов проходит через Dispatcher окна, поэтому их можно вызывать из любого потока
    /// </summary>
    class Animator
    {
        private readonly Dispatcher Dispatcher;
        /// <summary>
        /// Holds the latest animation started for each element; entries are overwritten and never
        /// removed.
        /// </summary>
        private readonly Dictionary<UIElement, AnimationTimeline> Running = new Dictionary<UIElement, AnimationTimeline>();

        public Animator(Dispatcher dispatcher) => Dispatcher = dispatcher;

        public void ShowAnimation(UIElement element, float duration = 0.3f, float delay = 0f) => Animate(element, Visibility.Visible, delay, duration, 1);

        public void HideAnimation(UIElement element, float duration = 0.3f, float delay = 0f) => Animate(element, Visibility.Hidden, delay, duration, 0);

        /// <summary>
        /// Fades in, holds, fades out, then hides. For example, duration 0.3 and time 2 give
        /// opacity 1 at 0.3 s, still 1 at 2.3 s, and 0 at 2.6 s.
        /// </summary>
        public void ShowHideAnimation(UIElement element, float duration, float time) => Animate(element, Visibility.Hidden, 0, duration, 1, time, 1, duration, 0);

        public void ChangeAuthToGeneralFrame(UIElement auth, UIElement general)
        {
            HideAnimation(auth);
            ShowAnimation(general, 0.3f, 0.3f);
        }

        public void ChangeGeneralToAuthFrame(UIElement general, UIElement auth)
        {
            HideAnimation(general);
            ShowAnimation(auth, 0.3f, 0.3f);
        }

        public void AddErrorEffectToTextBox(FrameworkElement element, Thickness margin)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // FillBehavior.Stop returns the margin to its base value when the shake ends
                // instead of holding the last frame, so margin should equal the element's current
                // margin or it jumps at the end.
                ThicknessAnimationUsingKeyFrames shake = new ThicknessAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
                for (int i = 1; i <= 4; i++)
                {
                    // Odd i shifts right by 6 and even i shifts left by 6, at 0.06, 0.12, 0.18 and
                    // 0.24 s. Right moves opposite to Left, so the element's width is unchanged.
                    double shift = i % 2 == 0 ? -6 : 6;
                    shake.KeyFrames.Add(new LinearThicknessKeyFrame(new Thickness(margin.Left + shift, margin.Top, margin.Right - shift, margin.Bottom), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(i * 0.06))));
                }
                shake.KeyFrames.Add(new LinearThicknessKeyFrame(margin, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3))));
                element.BeginAnimation(FrameworkElement.MarginProperty, shake);
            }));
        }

        /// <summary>
        /// Ждёт delay секунд, затем меняет прозрачность по шагам (длительность, прозрачность);
        /// в конце элементу ставится видимость end
        /// </summary>
        private void Animate(UIElement element, Visibility end, double delay, params double[] steps)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // A hidden element starts from opacity 0 even if its Opacity is still 1, so
                // showing it fades in rather than flashing.
                double start = element.Visibility == Visibility.Visible ? element.Opacity : 0;
                TimeSpan time = TimeSpan.FromSeconds(delay);
                DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames();
                // These two discrete frames hold the start opacity from 0 until delay, which is
                // how the delay is made.
                animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(start, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(start, KeyTime.FromTimeSpan(time)));
                // Each (duration, opacity) pair adds a linear frame at the running total time; a
                // trailing single value is ignored.
                for (int i = 0; i + 1 < steps.Length; i += 2)
                {
                    time += TimeSpan.FromSeconds(steps[i]);
                    animation.KeyFrames.Add(new LinearDoubleKeyFrame(steps[i + 1], KeyTime.FromTimeSpan(time)));
                }
                animation.Completed += (sender, e) =>
                {
                    // Only the element's latest animation sets the end visibility. For example, a
                    // hide followed within 0.3 s by a show leaves the element visible.
                    if (Running[element] == animation)
                        element.Visibility = end;
                };
                Running[element] = animation;
                // The element is made visible first so that even a hide is seen fading.
                // BeginAnimation replaces any opacity animation still running on the element.
                element.Visibility = Visibility.Visible;
                element.BeginAnimation(UIElement.OpacityProperty, animation);
            }));
        }
    }
}
