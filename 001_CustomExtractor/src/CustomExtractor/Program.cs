/*
 * Command-line tool that extracts an RPF archive named by -i into the folder named by -o,
 * mirroring the archive's directory tree. Main loads keys, scans the archive, then passes the root
 * directory to ExtractDirectory. ExtractDirectory recurses into subdirectories and checks each
 * target path with IsInside before writing anything. The process exits with 0 on success, 1 on
 * missing arguments and 3 on any failure outside per-file extraction.
 */
using System;
using System.IO;
using CodeWalker.GameFiles;

namespace CustomRpfExtractor {
	class Program {
		static void Main(string[] args) {
			string rpfPath = "";
			string outPath = "";

			// A later occurrence of a flag overrides an earlier one, and a flag given as the last
			// argument is ignored.
			for (int i = 0; i < args.Length; i++) {
				if (args[i] == "-i" && i + 1 < args.Length) rpfPath = args[i + 1];
				if (args[i] == "-o" && i + 1 < args.Length) outPath = args[i + 1];
			}

			if (string.IsNullOrEmpty(rpfPath) || string.IsNullOrEmpty(outPath)) {
				Console.WriteLine("ERROR: Missing arguments. Usage: -i <rpf> -o <out>");
				Environment.Exit(1);
			}

			try {
				// A key file next to the executable takes precedence; otherwise keys are loaded
				// from the current directory, and a failure there is only a warning.
				string keyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gtav_aes_key.dat");
				if (File.Exists(keyPath)) {
					GTA5Keys.PC_AES_KEY = File.ReadAllBytes(keyPath);
				} else {
					try { GTA5Keys.LoadFromPath(".", null); } catch (Exception ex) { Console.WriteLine($"[WARN] Keys not loaded, only unencrypted archives can be read: {ex.Message}"); }
				}

				RpfFile rpf = new RpfFile(rpfPath, rpfPath);
				rpf.ScanStructure(null, null);
				// An exception left in LastException after the scan is rethrown so that it reaches
				// the exit-code-3 handler.
				if (rpf.LastException != null) throw rpf.LastException;

				Console.WriteLine($"[INFO] Extracting {rpfPath}...");
				ExtractDirectory(rpf.Root, outPath);

				Console.WriteLine("SUCCESS");
				Environment.Exit(0);
			} catch (Exception ex) {
				Console.WriteLine($"ERROR: {ex.Message}");
				Console.WriteLine(ex.StackTrace);
				Environment.Exit(3);
			}
		}

		static void ExtractDirectory(RpfDirectoryEntry dir, string basePath) {
			string currentPath = Path.Combine(basePath, dir.Name);
			// The root (no parent), unnamed directories and names starting with "integrity" write
			// into basePath itself instead of a subfolder.
			if (string.IsNullOrEmpty(dir.Name) || dir.Name.StartsWith("integrity") || dir.Parent == null) {
				currentPath = basePath;
			} else if (!IsInside(basePath, currentPath)) {
				Console.WriteLine($"[WARN] Skipping directory {dir.Name}: path is outside the output folder");
				return;
			}

			if (!Directory.Exists(currentPath)) Directory.CreateDirectory(currentPath);

			foreach (var file in dir.Files) {
				try {
					string filePath = Path.Combine(currentPath, file.Name);
					if (!IsInside(currentPath, filePath)) {
						Console.WriteLine($"[WARN] Skipping {file.Name}: path is outside the output folder");
						continue;
					}
					byte[] data = null;
					if (file.File != null) {
						// Dynamic binding tries ExtractFile first, then Extract; if both fail,
						// data stays null and the file is reported and skipped.
						dynamic rpfFile = file.File;
						try { data = rpfFile.ExtractFile(file); } catch {
							try { data = rpfFile.Extract(file); } catch { }
						}
					}
					if (data != null) {
						File.WriteAllBytes(filePath, data);
					} else {
						Console.WriteLine($"[WARN] Could not get data for {file.Name}");
					}
				} catch (Exception ex) {
					Console.WriteLine($"[WARN] Error extracting {file.Name}: {ex.Message}");
				}
			}

			foreach (var subDir in dir.Directories) {
				ExtractDirectory(subDir, currentPath);
			}
		}

		private static bool IsInside(string baseDir, string path) {
			// The trailing separator keeps a sibling such as "out2" from matching base "out"; the
			// comparison ignores case.
			string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path);
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
	}
}
