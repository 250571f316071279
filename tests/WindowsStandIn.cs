/*
 * Test helper: Mono applies the dllmap config beside Eltero.Desktop.exe only while the host is the
 * main program, so in the test process its mappings are inserted once, globally, before the first
 * test class that derives from WindowsStandIn runs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace Eltero.Desktop.Tests {
    public abstract class WindowsStandIn {
        [DllImport("__Internal")] static extern void mono_dllmap_insert(IntPtr assembly, string dll, string function, string target, string targetFunction);

        static WindowsStandIn() {
            string folder = AppDomain.CurrentDomain.BaseDirectory, config = Path.Combine(folder, "Eltero.Desktop.exe.config");
            if (Type.GetType("Mono.Runtime") == null || !File.Exists(config)) return;
            var document = new XmlDocument();
            document.Load(config);
            foreach (XmlElement map in document.SelectNodes("//dllmap"))
                mono_dllmap_insert(IntPtr.Zero, map.GetAttribute("dll"), null, Path.Combine(folder, map.GetAttribute("target")), null);
        }
    }
}
