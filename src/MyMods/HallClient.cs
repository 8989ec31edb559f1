// Client side of the shared-window contract.
//
// The hub is a soft dependency, so it is resolved by name through
// reflection. Without the hub installed every call here is a silent
// no-op and the mod keeps its own window.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MyMods
{
    public static class HallClient
    {
        /// <summary>
        /// Each reflection handle is cached after the first successful lookup. A lookup that finds
        /// nothing stays null and is retried on the next call.
        /// </summary>
        private static Type s_type;
        private static bool s_miss;
        private static MethodInfo s_register, s_open, s_close, s_hosting, s_yield, s_hold;
        private static PropertyInfo s_ready, s_openProp;

        private static Type HallType
        {
            get
            {
                // s_miss makes a failed lookup final, so the hub type is resolved at most once. A
                // hub assembly loaded after the first access is never seen.
                if (s_type != null || s_miss)
                {
                    return s_type;
                }
                // Type.GetType returns null rather than throwing when the assembly or the type is
                // absent.
                s_type = Type.GetType("ELVOTIAHub.HallBoard, ELVOTIAHub");
                s_miss = s_type == null;
                return s_type;
            }
        }

        /// <summary>True once the Hub's Setup() has run.</summary>
        public static bool Ready
        {
            get
            {
                if (s_ready == null && HallType != null)
                {
                    s_ready = HallType.GetProperty("Ready", BindingFlags.Public | BindingFlags.Static);
                }
                // Anything other than a boxed true reads as not ready, including a missing
                // property.
                return s_ready != null && s_ready.GetValue(null, null) is bool b && b;
            }
        }

        /// <summary>True while the shared window is on screen.</summary>
        public static bool IsOpen
        {
            get
            {
                if (s_openProp == null && HallType != null)
                {
                    s_openProp = HallType.GetProperty("IsOpen", BindingFlags.Public | BindingFlags.Static);
                }
                return s_openProp != null && s_openProp.GetValue(null, null) is bool b && b;
            }
        }

        private static readonly List<Pending> s_pending = new List<Pending>();

        // registration may come before the Hub is ready - it is held until then
        private struct Pending
        {
            public string Id;
            public string Title;
            public int Order;
            public Action<Rect> Draw;
        }

        /// <summary>Bind a tab, replacing any queued tab with the same id.</summary>
        public static void Bind(string id, string title, int order, Action<Rect> draw)
        {
            if (string.IsNullOrEmpty(id) || draw == null)
            {
                return;
            }
            // Runs backwards so RemoveAt does not skip the entry that slides into the freed slot.
            // Ids match ignoring case, and only tabs still queued are replaced, because Flush
            // empties the list.
            for (int i = s_pending.Count - 1; i >= 0; i--)
            {
                if (string.Equals(s_pending[i].Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    s_pending.RemoveAt(i);
                }
            }
            s_pending.Add(new Pending { Id = id, Title = title, Order = order, Draw = draw });
            // Registers at once if the hub is already ready; otherwise the tab waits for a later
            // Flush.
            Flush();
        }

        /// <summary>Register queued tabs once the Hub is ready.</summary>
        public static void Flush()
        {
            // Ready being true also means HallType is non-null, which TryRegister relies on.
            if (s_pending.Count == 0 || !Ready)
            {
                return;
            }
            // Tabs reach the hub in the order they were bound. Order is passed through and is not
            // used for sorting here.
            for (int i = 0; i < s_pending.Count; i++)
            {
                var p = s_pending[i];
                TryRegister(p.Id, p.Title, p.Order, p.Draw);
            }
            s_pending.Clear();
        }

        /// <summary>Open the shared window on a tab. Returns false if not installed.</summary>
        public static bool TryOpen(string tabId)
        {
            // The Ready check also covers a missing hub type before HallType is dereferenced.
            if (!Ready)
            {
                return false;
            }
            if (s_open == null)
            {
                s_open = HallType.GetMethod("Open", BindingFlags.Public | BindingFlags.Static);
            }
            if (s_open == null)
            {
                return false;
            }
            // Invoke wraps exceptions thrown inside the hub, and any exception is reported as
            // false.
            try
            {
                return s_open.Invoke(null, new object[] { tabId }) is bool b && b;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Close the shared window.</summary>
        public static void Close()
        {
            // Unlike TryOpen, this does not wait for Ready; only the hub type has to exist.
            if (HallType == null)
            {
                return;
            }
            if (s_close == null)
            {
                s_close = HallType.GetMethod("Close", BindingFlags.Public | BindingFlags.Static);
            }
            try
            {
                // A missing Close method makes this a no-op, and the lookup is retried on the next
                // call.
                s_close?.Invoke(null, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>True if the Hub is present and this tab is registered.</summary>
        public static bool IsHosting(string id)
        {
            if (HallType == null || string.IsNullOrEmpty(id))
            {
                return false;
            }
            if (s_hosting == null)
            {
                s_hosting = HallType.GetMethod("IsHosting", BindingFlags.Public | BindingFlags.Static);
            }
            if (s_hosting == null)
            {
                return false;
            }
            try
            {
                return s_hosting.Invoke(null, new object[] { id }) is bool b && b;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Let another mod's screen take keyboard and mouse.</summary>
        public static void SetYield(bool yieldScreen)
        {
            if (HallType == null)
            {
                return;
            }
            if (s_yield == null)
            {
                s_yield = HallType.GetMethod("SetYield", BindingFlags.Public | BindingFlags.Static);
            }
            try
            {
                s_yield?.Invoke(null, new object[] { yieldScreen });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stop the shared window consuming the escape key this frame - for a
        /// game screen opening on a key press (such as the builder menu).
        /// </summary>
        public static void HoldEscape()
        {
            if (HallType == null)
            {
                return;
            }
            if (s_hold == null)
            {
                s_hold = HallType.GetMethod("HoldEscape", BindingFlags.Public | BindingFlags.Static);
            }
            try
            {
                s_hold?.Invoke(null, null);
            }
            catch (Exception)
            {
            }
        }

        private static void TryRegister(string id, string title, int order, Action<Rect> draw)
        {
            if (s_register == null)
            {
                s_register = HallType.GetMethod("Register", BindingFlags.Public | BindingFlags.Static);
            }
            // There is no try/catch here, so an exception from the hub's Register reaches the Bind
            // or Flush caller.
            s_register?.Invoke(null, new object[] { id, title, order, draw });
        }
    }
}
