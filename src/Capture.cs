using System;
using System.Collections.Generic;
using System.Drawing;

namespace TextSnap
{
    // One capture run, shared by the overlays on every screen.
    public class CaptureState
    {
        public string Mode = "text";
        public string CaseKey = string.Empty;
        public bool Collecting;
        public int CollectCount;
        public bool Recording;     // the run chooses an area to record
        public bool AreaOnly;      // the run draws the page area for Pages to PDF
        public readonly List<Overlay> Overlays = new List<Overlay>();

        // Every screen's bar shows the same mode, case and count, so a change on one is drawn on all.
        public void Redraw() { foreach (Overlay o in Overlays) if (!o.IsDisposed) o.Invalidate(); }
    }

    public class CaptureEventArgs : EventArgs
    {
        public Bitmap Image;
        public Rectangle ScreenRect;
        public bool Cancelled;
    }
}
