/*
 * Replaces the default mouse-wheel handling of every ScrollViewer with a short animated vertical
 * scroll. Install registers class handlers once; Wheel walks up from the wheel's source to the
 * nearest viewer, then tries that viewer and each enclosing viewer until one can still move in the
 * wheel's direction. Each viewer keeps its own Motion in an attached property, created on the
 * first wheel notch it handles. A Motion asks NexusScrollMotion for a target, then either jumps
 * there or steps toward it on a 16 ms timer. Pointer, key and touch input, unloading and hiding
 * stop a running Motion.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DS4Windows;

namespace DS4WinWPF.DS4Forms
{
    /// <summary>
    /// Gives every native WPF scroller a small, bounded animation for the
    /// mouse wheel. Each wheel event has an explicit motion target, so
    /// scrolling which is already in progress continues from the previous
    /// target instead of restarting from stale timing. An exhausted interior
    /// viewer passes the wheel on to the enclosing scroller.
    /// </summary>
    static class NexusSmoothScroll
    {
        /// <summary>
        /// Per-viewer animation state: start is the offset when the latest notch arrived, and
        /// target is where that notch should end.
        /// </summary>
        sealed class Motion
        {
            readonly ScrollViewer viewer;
            readonly DispatcherTimer timer;
            readonly Stopwatch clock = new();
            double start;
            double target;

            internal Motion(ScrollViewer viewer)
            {
                this.viewer = viewer;
                // The timer runs on the viewer's own dispatcher at Input priority and fires about
                // 60 times a second.
                timer = new DispatcherTimer(DispatcherPriority.Input, viewer.Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(16)
                };
                timer.Tick += (_, _) => Tick();
                // Stopping on unload or hide keeps the timer from scrolling a viewer that is no
                // longer shown.
                viewer.Unloaded += (_, _) => Stop();
                viewer.IsVisibleChanged += (_, _) =>
                {
                    if (!viewer.IsVisible) Stop();
                };
            }

            internal void Move(int delta)
            {
                // While the timer is running, the previous target becomes the base, so quick
                // notches add up. Otherwise the base is the current offset, and an earlier stopped
                // target is ignored.
                start = viewer.VerticalOffset;
                target = NexusScrollMotion.Target(start,
                    timer.IsEnabled ? target : start, delta,
                    SystemParameters.WheelScrollLines, viewer.ViewportHeight,
                    viewer.ScrollableHeight);
                // If the system turns client-area animation off, the viewer jumps straight to the
                // target.
                if (!SystemParameters.ClientAreaAnimation)
                {
                    Stop();
                    viewer.ScrollToVerticalOffset(target);
                }
                else
                {
                    // Restarting the clock makes Position measure elapsed time from this notch,
                    // with the current offset as start.
                    clock.Restart();
                    timer.Start();
                }
            }

            void Tick()
            {
                if (!viewer.IsLoaded || !viewer.IsVisible)
                {
                    Stop();
                    return;
                }
                // The content can shrink during an animation, so the target is clamped again on
                // each tick. For example, a target of 800 becomes 600 if ScrollableHeight drops to
                // 600.
                target = Math.Clamp(target, 0, viewer.ScrollableHeight);
                viewer.ScrollToVerticalOffset(NexusScrollMotion.Position(start, target,
                    clock.Elapsed.TotalMilliseconds));
                if (clock.Elapsed.TotalMilliseconds >= NexusScrollMotion.DurationMilliseconds)
                    Stop();
            }

            internal void Stop()
            {
                timer.Stop();
                clock.Stop();
            }
        }

        /// <summary>
        /// Holds each viewer's Motion. Wheel creates it lazily, and Stop(object) reads it.
        /// </summary>
        static readonly DependencyProperty MotionProperty =
            DependencyProperty.RegisterAttached(
                "Motion",
                typeof(Motion),
                typeof(NexusSmoothScroll));

        /// <summary>
        /// Guards against registering the class handlers a second time, which would run Wheel twice
        /// for each notch.
        /// </summary>
        static bool installed;

        internal static void Install()
        {
            if (installed)
            {
                return;
            }

            installed = true;
            EventManager.RegisterClassHandler(
                typeof(ScrollViewer),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(Loaded));
            EventManager.RegisterClassHandler(
                typeof(ScrollViewer),
                UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(Wheel));
            // These are preview events, so a press anywhere inside the viewer halts its animation
            // before child controls react.
            EventManager.RegisterClassHandler(
                typeof(ScrollViewer),
                UIElement.PreviewMouseDownEvent,
                new MouseButtonEventHandler((sender, _) => Stop(sender)));
            EventManager.RegisterClassHandler(
                typeof(ScrollViewer),
                UIElement.PreviewKeyDownEvent,
                new KeyEventHandler((sender, _) => Stop(sender)));
            EventManager.RegisterClassHandler(
                typeof(ScrollViewer),
                UIElement.PreviewTouchDownEvent,
                new EventHandler<TouchEventArgs>((sender, _) => Stop(sender)));
        }

        /// <summary>
        /// Does nothing for a viewer that has never animated and so has no Motion.
        /// </summary>
        static void Stop(object sender)
        {
            (((DependencyObject)sender).GetValue(MotionProperty) as Motion)
                ?.Stop();
        }

        static void Loaded(object sender, RoutedEventArgs e)
        {
            // Acts only when the viewer that raised Loaded is the sender itself.
            if (!ReferenceEquals(sender, e.OriginalSource))
            {
                return;
            }

            if (((ScrollViewer)sender).TemplatedParent is ItemsControl itemsControl
                && itemsControl is not ComboBox)
            {
                // Switches the owning ItemsControl's virtualizing panel to pixel scrolling.
                // ComboBox drop-downs keep their default unit.
                VirtualizingPanel.SetScrollUnit(itemsControl, ScrollUnit.Pixel);
            }
        }

        static DependencyObject Parent(DependencyObject value)
        {
            // Content elements such as text runs have no visual parent, so they fall back to their
            // logical parent.
            return value is Visual or Visual3D
                ? VisualTreeHelper.GetParent(value)
                : value is FrameworkContentElement content
                    ? content.Parent
                    : LogicalTreeHelper.GetParent(value);
        }

        static bool IsWheelEditor(DependencyObject value)
        {
            // Sliders and other RangeBase controls count as editors, but scrollbars do not. Any
            // element whose type namespace starts with Xceed.Wpf.Toolkit also counts.
            return value is TextBoxBase or ComboBox or (RangeBase and not ScrollBar)
                || value is FrameworkElement element
                && (element.GetType().Namespace
                    ?.StartsWith("Xceed.Wpf.Toolkit") ?? false);
        }

        static void Wheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel events that are already handled, have no delta, or have any modifier key held
            // keep their default behavior.
            if (e.Handled || e.Delta == 0
                || Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }
            DependencyObject candidate = e.OriginalSource as DependencyObject;
            for (; candidate is not null
                && candidate is not ScrollViewer;
                candidate = Parent(candidate))
            {
                // Editing controls own their wheel behavior (ComboBox
                // selection, slider, TextBox, toolkit editors).
                if (IsWheelEditor(candidate))
                {
                    return;
                }
            }
            // Preview events tunnel through outer viewers first. When an outer viewer's handler
            // runs, the walk stops at the inner viewer, which is not the sender, so only the
            // innermost viewer acts.
            if (!ReferenceEquals(candidate, sender))
            {
                return;
            }
            if (sender is not ScrollViewer viewer)
            {
                return;
            }

            // Internal template parts of an editing control must neither
            // animate their own viewer nor spend the wheel past it.
            DependencyObject owner = viewer.TemplatedParent;
            if (owner is TextBoxBase or ComboBox)
            {
                return;
            }

            // A setting of zero wheel lines means the wheel should not scroll, so the event is
            // consumed and nothing moves.
            int linesPerNotch = SystemParameters.WheelScrollLines;
            if (linesPerNotch == 0)
            {
                e.Handled = true;
                return;
            }
            while (viewer is not null)
            {
                // The shared viewer accumulates its own immediate target. An
                // animation that is already in progress becomes the base for
                // the next wheel notch.
                Motion motion = viewer.GetValue(MotionProperty) as Motion;
                // Positive delta means scrolling up. A half-pixel tolerance treats near-edge
                // offsets as being at the edge: an offset of 0.3 with a wheel-up notch cannot move
                // and is passed outward.
                bool canMove = e.Delta > 0
                    ? viewer.VerticalOffset > 0.5
                    : viewer.VerticalOffset
                        < viewer.ScrollableHeight - 0.5;
                if (!canMove || viewer.ScrollableHeight <= 0
                    || viewer.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled)
                {
                    // The viewer handing the wheel on stops its own animation. The search then
                    // climbs to the next enclosing ScrollViewer.
                    motion?.Stop();
                    DependencyObject outer = Parent(viewer);
                    while (outer is not null && outer is not ScrollViewer)
                    {
                        outer = Parent(outer);
                    }
                    // With no outer viewer, this becomes null and the loop ends with e.Handled
                    // still false, so default handling proceeds.
                    viewer = outer as ScrollViewer;
                    continue;
                }

                if (motion is null)
                {
                    motion = new Motion(viewer);
                    viewer.SetValue(MotionProperty, motion);
                }
                motion.Move(e.Delta);
                // Marking the event handled stops the built-in per-line scroll of this viewer and
                // of every viewer around it.
                e.Handled = true;
                return;
            }
        }
    }
}
