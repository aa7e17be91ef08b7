/*
 * Looks up one key in one section of an INI file by reading the whole file again on every Read
 * call. Only the path is kept, so edits to the file show on the next read. Lines starting with ";"
 * are skipped.
 */
namespace eu.nets.AgnesHost {
	using System;
	using System.IO;

	// reads as Windows' GetPrivateProfileString: names case-insensitive, values trimmed, "" where missing
	public class IniFile {
		private String path;

		public IniFile(String path) {
			this.path = path.Replace('\\', Path.DirectorySeparatorChar);
		}

		public String Read(String key, String section) {
			if (!File.Exists(path)) {
				return "";
			}
			String current = null;
			foreach (String raw in File.ReadAllLines(path)) {
				String line = raw.Trim();
				int eq = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]")) {
					current = line.Substring(1, line.Length - 2).Trim();
				} else if (eq > 0 && !line.StartsWith(";")
					&& String.Equals(current, section, StringComparison.OrdinalIgnoreCase)
					&& String.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) {
					// The first match wins, so a later duplicate of the key in the same section is
					// never seen.
					return line.Substring(eq + 1).Trim();
				}
			}
			return "";
		}
	}
}
