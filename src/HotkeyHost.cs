using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TextSnap
{
    // Registers global hotkeys on a hidden message window and raises Pressed when one fires.
    public class HotkeyHost : NativeWindow, IDisposable
    {
        /// <summary>
        /// Shared across all instances and cleared on every RegisterAll, so it only lists the ids
        /// that failed in the latest registration.
        /// </summary>
        public static List<string> Failed = new List<string>();
        private Dictionary<int, string> ids = new Dictionary<int, string>();
        public event Action<string> Pressed;

        public HotkeyHost()
        {
            CreateHandle(new CreateParams { Caption = string.Empty });   // Mono cannot title a window with null
        }

        public string RegisterAll(List<Hotkey> keys)
        {
            // Releases the previous registration first so its ids can be reused from 1 without
            // colliding.
            UnregisterAll();
            string firstFailed = null;
            Failed.Clear();
            int next = 1;
            foreach (Hotkey k in keys)
            {
                // A key with no virtual-key code is skipped and never registered, but it is not
                // counted as a failure.
                if (k.Vk == 0) continue;
                if (Native.RegisterHotKey(Handle, next, k.Mods | Native.MOD_NOREPEAT, k.Vk))
                    ids[next] = k.Id;
                else
                {
                    Failed.Add(k.Id);
                    Native.Log("Shortcut not available: " + k.Text + " (" + k.Id + ")");
                    // Only the first failure is returned; the rest are only logged and listed in
                    // Failed.
                    if (firstFailed == null) firstFailed = k.Id;
                }
                // Ids advance even when registration fails, so each id maps to a key by its
                // position among the non-skipped keys.
                next++;
            }
            return firstFailed;
        }

        public void UnregisterAll()
        {
            foreach (int id in ids.Keys) Native.UnregisterHotKey(Handle, id);
            ids.Clear();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_HOTKEY)
            {
                string id;
                // WParam carries the registered id; ids not in the map, such as those from a
                // failed registration, are ignored.
                if (ids.TryGetValue(m.WParam.ToInt32(), out id) && Pressed != null) Pressed(id);
                return;
            }
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            UnregisterAll();
            // Mono's X11 driver throws destroying a window that isn't a control's own; the handle is
            // let go instead, and the window goes with the program's display connection.
            if (Handle != IntPtr.Zero) try { DestroyHandle(); } catch (InvalidCastException) { ReleaseHandle(); }
        }
    }
}
