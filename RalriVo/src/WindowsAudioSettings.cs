/*
 * Starts control.exe from the system folder with mmsys.cpl, going through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace RalriVo {
  // Standard Windows playback-device page.
  public static class WindowsAudioSettings {
    public static void Open() {
      Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "control.exe"), "mmsys.cpl") { UseShellExecute = true });
    }
  }
}
