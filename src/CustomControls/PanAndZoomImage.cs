using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RedDead2UnofficialGuide.CustomControls
{
    /// <summary>
    /// An image that pans the ScrollViewer holding it while it is dragged with the left mouse
    /// button. The views do the zooming themselves and keep ZoomScale in step with it.
    /// </summary>
    public class PanAndZoomImage : Image
    {
        /// <summary>
        /// The point of the image that was grabbed, in the image's own unzoomed units.
        /// </summary>
        private Point dragStart;

        public double ZoomScale { get; set; } = 1;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            dragStart = e.GetPosition(this);
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!IsMouseCaptured)
            {
                return;
            }

            DependencyObject scrollViewer = VisualTreeHelper.GetParent(this);
            while (scrollViewer != null && !(scrollViewer is ScrollViewer))
            {
                scrollViewer = VisualTreeHelper.GetParent(scrollViewer);
            }

            if (scrollViewer is ScrollViewer viewer)
            {
                // The drag in image units times the zoom is the drag on screen, e.g. 10 units at
                // 2.0 scrolls back 20 pixels, which brings the grabbed point under the pointer.
                Vector drag = e.GetPosition(this) - dragStart;
                viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - drag.X * ZoomScale);
                viewer.ScrollToVerticalOffset(viewer.VerticalOffset - drag.Y * ZoomScale);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
        }
    }
}
