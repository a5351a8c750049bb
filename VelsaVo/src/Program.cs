using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal class SingleFileLauncher
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            byte[] package;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                package = buffer.ToArray();
            }

            string hash;
            using (var sha = SHA256.Create())
            {
                // This gives 64 uppercase hex characters. Any change to the package yields a new
                // folder, so different packages never share files.
                hash = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "");
            }

            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelsaVo",
                "Packages",
                hash);
            Directory.CreateDirectory(root);

            using (var archive = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Only flat entries are accepted. A name with any folder part, like
                    // "lib/a.dll", aborts the whole start, so every file lands directly in root.
                    if (entry.FullName != Path.GetFileName(entry.FullName))
                    {
                        throw new InvalidDataException("Invalid package entry");
                    }
                    string destination = Path.Combine(root, entry.FullName);
                    byte[] bytes;
                    using (var source = entry.Open())
                    using (var target = new MemoryStream())
                    {
                        source.CopyTo(target);
                        bytes = target.ToArray();
                    }

                    // Files whose bytes already match are left untouched. A missing file, or one
                    // differing in length or in any byte, is overwritten.
                    bool unchanged = File.Exists(destination);
                    if (unchanged)
                    {
                        byte[] existing = File.ReadAllBytes(destination);
                        unchanged = existing.Length == bytes.Length;
                        for (int index = 0; unchanged && index < bytes.Length; index++)
                        {
                            unchanged = existing[index] == bytes[index];
                        }
                    }
                    if (!unchanged)
                    {
                        File.WriteAllBytes(destination, bytes);
                    }
                }
            }

            // Checked after unpacking, so verifying also extracts. Exit code 2 means the program
            // is missing, distinct from 1 for any exception.
            if (args.Length == 1 && args[0] == "--verify-package")
            {
                return File.Exists(Path.Combine(root, "RalriVo.exe")) ? 0 : 2;
            }

            var startInfo = new ProcessStartInfo(Path.Combine(root, "RalriVo.exe"));
            startInfo.WorkingDirectory = root;
            startInfo.UseShellExecute = false;
            if (args.Length == 1 && args[0] == "--qa-camera-design")
            {
                startInfo.Arguments = "--qa-camera-design";
                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }

            // Not awaited, so 0 only means the process started.
            Process.Start(startInfo);
            return 0;
        }
        catch (Exception failure)
        {
            // Every failure ends here with exit code 1, including a missing "payload.zip"
            // resource, whose null stream fails at CopyTo.
            MessageBox.Show("VelsaVo could not start: " + failure.Message, "VelsaVo Beta",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
