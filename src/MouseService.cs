using System;
using System.Windows;
using System.Windows.Input;
using System.Threading;

namespace SdaWindowsClient
{
    /// <summary>
    /// Use the returned objects in a using block, so Dispose restores the cursor that was active
    /// before.
    /// </summary>
    public class MouseService
    {
        public static MouseCursorWait GetWaitCursor()
        {
            return new MouseCursorWait();
        }

        public static MouseCursorArrow GetArrowCursor()
        {
            return new MouseCursorArrow();
        }

    }

    /// <summary>
    /// Construction order matters. This base constructor runs before the derived one, so it
    /// captures the override that was in place before the new cursor is set.
    /// </summary>
    public class MouseCursorBase : IDisposable
    {
        private readonly Cursor _cursor;

        /// <summary>
        /// On non-STA threads nothing is captured or changed, and Dispose does nothing either.
        /// </summary>
        public MouseCursorBase()
        {
            // only STA threads allow mouse setting at all
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                // remember the current cursor
                _cursor = Mouse.OverrideCursor;
            }
        }

        public void Dispose()
        {
            // only STA threads allow mouse setting at all
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                // reset cursor
                Mouse.OverrideCursor = _cursor;

                // after finishing all layouts or things changing cursor, remove the override completely (i.e. show the mouse at the new location at once)
                // Runs after pending layout work. It clears any override completely, including one
                // just restored for an enclosing scope.
                Application.Current?.Dispatcher.BeginInvoke(
                    new Action(() => Mouse.OverrideCursor = null),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle
                );
            }
        }
    }

    public class MouseCursorArrow : MouseCursorBase
    {
        public MouseCursorArrow()
        {
            // only STA threads allow mouse setting at all
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }
    }

    public class MouseCursorWait : MouseCursorBase
    {
        public MouseCursorWait()
        {
            // only STA threads allow mouse setting at all
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }
        }
    }
}
