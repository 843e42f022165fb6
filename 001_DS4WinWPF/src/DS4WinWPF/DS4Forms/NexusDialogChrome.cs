/*
 * Attached property that, once set to true on a Window, hooks that window a single time so it
 * stays inside the working area of its monitor. On Loaded, and again after each DPI change, Fit
 * converts that working area from device pixels into WPF units. It then caps the window's size
 * limits, shrinks an overflowing size through NexusLayoutPolicy.FitDimension, and moves the native
 * window back inside the area. The move keeps the window's size, z-order and activation unchanged.
 * A private Hooked flag on the window keeps the close binding and event handlers from being added
 * twice.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace DS4WinWPF.DS4Forms
{
    public static class NexusDialogChrome
    {
        /// <summary>
        /// Win32 SetWindowPos flags that keep the current size, z-order and activation, so the call
        /// below changes only the position.
        /// </summary>
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;

        /// <summary>
        /// Defaults to false; Changed runs on every value change but only acts on a Window whose
        /// new value is true.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached(
                "Enabled",
                typeof(bool),
                typeof(NexusDialogChrome),
                new PropertyMetadata(false, Changed));

        /// <summary>
        /// Private marker stored on the window itself; without it, setting Enabled false and then
        /// true would add a second command binding and second Loaded and DpiChanged handlers.
        /// </summary>
        private static readonly DependencyProperty HookedProperty =
            DependencyProperty.RegisterAttached(
                "Hooked",
                typeof(bool),
                typeof(NexusDialogChrome));

        public static bool GetEnabled(DependencyObject value) =>
            (bool)value.GetValue(EnabledProperty);

        public static void SetEnabled(DependencyObject value, bool enabled) =>
            value.SetValue(EnabledProperty, enabled);

        private static void Changed(
            DependencyObject value,
            DependencyPropertyChangedEventArgs args)
        {
            // Non-window targets, false values and windows that are already hooked are ignored, so
            // setting Enabled back to false leaves the existing handlers in place.
            if (value is not Window window ||
                args.NewValue is not true ||
                (bool)window.GetValue(HookedProperty))
            {
                return;
            }

            window.SetValue(HookedProperty, true);
            // Lets any element bound to SystemCommands.CloseWindowCommand close this window;
            // marking the command handled stops further routing.
            window.CommandBindings.Add(
                new CommandBinding(
                    SystemCommands.CloseWindowCommand,
                    (_, e) =>
                    {
                        SystemCommands.CloseWindow(window);
                        e.Handled = true;
                    }));
            window.Loaded += (_, _) => Fit(window);
            // Fit is queued on the dispatcher instead of running inside the DpiChanged handler
            // itself.
            window.DpiChanged += (_, _) =>
                window.Dispatcher.BeginInvoke(new Action(() => Fit(window)));
        }

        private static void Fit(Window window)
        {
            // An unloaded window has no native handle or presentation source to measure against.
            if (!window.IsLoaded)
            {
                return;
            }

            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // Working area of the monitor holding the window, in device pixels and without the
            // taskbar.
            var area = Screen.FromHandle(handle).WorkingArea;
            // TransformFromDevice turns device pixels into device-independent units, falling back
            // to identity without a composition target; at 150% scale a 1920x1040 area becomes
            // 1280x693.33.
            var transform = PresentationSource
                .FromVisual(window)?
                .CompositionTarget?
                .TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
            var scaled = transform.Transform(
                new System.Windows.Vector(area.Width, area.Height));

            // Min limits are only lowered, never raised, because WPF gives MinWidth precedence
            // over MaxWidth, so an oversized minimum would defeat the new maximum.
            window.MinWidth = Math.Min(window.MinWidth, scaled.X);
            window.MinHeight = Math.Min(window.MinHeight, scaled.Y);
            window.MaxWidth = scaled.X;
            window.MaxHeight = scaled.Y;

            // Only a window already larger than the area is resized, and FitDimension picks the
            // new size from the current and the available size.
            if (window.ActualWidth > scaled.X)
            {
                window.Width = DS4Windows.NexusLayoutPolicy.FitDimension(
                    window.ActualWidth,
                    scaled.X);
            }

            if (window.ActualHeight > scaled.Y)
            {
                window.Height = DS4Windows.NexusLayoutPolicy.FitDimension(
                    window.ActualHeight,
                    scaled.Y);
            }

            // Back in device pixels here, since GetWindowRect returns screen coordinates; nothing
            // is moved if the call fails.
            if (GetWindowRect(handle, out var bounds))
            {
                var width = Math.Min(bounds.Right - bounds.Left, area.Width);
                var height = Math.Min(bounds.Bottom - bounds.Top, area.Height);
                // Width and height are first capped to the area so that area.Right - width never
                // falls below area.Left, which Math.Clamp would reject; for example, an area from
                // 0 to 1920 and a 400-wide window at 1800 gives left 1520.
                var left = Math.Clamp(bounds.Left, area.Left, area.Right - width);
                var top = Math.Clamp(bounds.Top, area.Top, area.Bottom - height);

                // The native move is skipped when the window already lies inside the area.
                if (left != bounds.Left || top != bounds.Top)
                {
                    SetWindowPos(
                        handle,
                        IntPtr.Zero,
                        left,
                        top,
                        0,
                        0,
                        SwpNoSize | SwpNoZOrder | SwpNoActivate);
                }
            }
        }

        /// <summary>
        /// Laid out like a Win32 RECT: left, top, right and bottom screen coordinates as four ints,
        /// in that order.
        /// </summary>
        private struct Bounds
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr handle, out Bounds bounds);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr handle,
            IntPtr insertAfter,
            int x,
            int y,
            int width,
            int height,
            uint flags);
    }
}
