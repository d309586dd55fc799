/*
 * Forwards Rhino's mouse down, up and double-click callbacks to assignable delegate fields, so
 * handlers attach without subclassing. Each override calls its delegate only when one is set; a
 * null field makes the callback a no-op.
 */
using Rhino.UI;

namespace CollabFab
{
    public class RhinoMouse : MouseCallback
    {
        // Add your handler names to these Events
        public System.Action<MouseCallbackEventArgs>? OnMousePointerDown;
        public System.Action<MouseCallbackEventArgs>? OnMousePointerUp;
        public System.Action<MouseCallbackEventArgs>? OnMousePointerDoubleClick;

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            OnMousePointerDown?.Invoke(e);
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            OnMousePointerUp?.Invoke(e);
        }

        protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
        {
            OnMousePointerDoubleClick?.Invoke(e);
        }
    }
}
