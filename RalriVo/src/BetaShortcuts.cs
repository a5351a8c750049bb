/*
 * Repoints the icon of an existing Windows shortcut, but only when the shortcut targets
 * RalriVo.exe in the given install folder. It drives the WScript.Shell COM object through
 * late-bound reflection calls, then writes a version-named icon file into the install folder and
 * saves the shortcut. It returns false for a missing link, a different target, an unreadable
 * version or any exception.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RalriVo {
    internal static class BetaShortcuts {
        internal static bool RefreshExisting(string install, string link) {
            if (!File.Exists(link)) return false;
            object shell = null, sc = null;
            try {
                string exe = Path.GetFullPath(Path.Combine(install, "RalriVo.exe"));
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                sc = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                string target = (string)sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null);
                // Both paths are made full and compared case-insensitively, so a shortcut pointing
                // anywhere else is left untouched.
                if (!string.Equals(Path.GetFullPath(target), exe, StringComparison.OrdinalIgnoreCase)) return false;
                string fv = FileVersionInfo.GetVersionInfo(exe).FileVersion;
                Version ver;
                if (!Version.TryParse(fv, out ver)) return false;
                string dest = Path.Combine(install, "VelsaVo-" + ver + ".ico");
                string src = Path.Combine(install, "VelsaVo.ico");
                if (File.Exists(src)) File.Copy(src, dest, true);
                else using (Icon ic = Icon.ExtractAssociatedIcon(exe))
                         using (FileStream fs = File.Create(dest)) ic.Save(fs);
                // The ",0" suffix selects the first icon in that file.
                sc.GetType().InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { dest + ",0" });
                sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                return true;
            } catch { return false; } finally {
                // This runs on every exit, including early returns and swallowed exceptions.
                if (sc != null) Marshal.ReleaseComObject(sc);
                if (shell != null) Marshal.ReleaseComObject(shell);
            }
        }
    }
}
