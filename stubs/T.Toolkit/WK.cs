// Stands in for the host's toolkit (namespace T.Toolkit.Wpf): only the members the control calls.
// The designer's protocols pass values through unchanged and collect nothing.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Xml.Linq;
using T.Toolkit;

namespace T.Toolkit.Wpf
{
    public static class WK
    {
        public static bool IsDesignMode { get; set; }
        public static bool IsUpdatingReport { get; set; }

        /// <summary>The host starts a control's runtime when its display loads, never in the designer.</summary>
        public static void EndInit(object control)
        {
            var pc = control as IPortableControl;
            if (!IsDesignMode && pc != null) pc.StartRuntime();
        }

        public static string UntokenizeObjectName(string name) { return name; }

        public static void ExceptionLog(Exception ex, object source) { Trace.WriteLine(ex); }

        public static void Dispose<T>(ref T obj) where T : class, IDisposable
        {
            if (obj == null) return;
            obj.Dispose();
            obj = null;
        }

        /// <summary>The bytes of a pack resource, or null when there is none.</summary>
        public static byte[] GetImageFromUri(string uri)
        {
            var info = Application.GetResourceStream(new Uri(uri));
            if (info == null) return null;
            using (var s = info.Stream)
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        public static void GetLabel(object symbol, string value, eFieldTypeTk type) { }
        public static void ResolveLabel(object symbol, ref string value, eFieldTypeTk type) { }
        public static void GetTokens(object symbol, string value, eFieldTypeTk type) { }
        public static string ApplyTokens(object symbol, string value, eFieldTypeTk type) { return value; }

        public static string OnStartClipboardCopy(string value) { return value; }
        public static string OnFinishClipboardCopy(string value) { return value; }
        public static string OnFinishClipboardPaste(string value) { return value; }

        public static class SaveHelper
        {
            static object _element;

            public static void SaveStart(int displayId, object element) { _element = element; }

            /// <summary>Writes name="value" on the element that SaveStart named, when it is an XElement.</summary>
            public static void SaveLink(string value, string name)
            {
                var x = _element as XElement;
                if (x != null) x.SetAttributeValue(name, value);
            }
        }
    }
}
