/*
 * Turns strings that mix a file path with quotes, arguments, environment variables or icon indexes
 * into plain file paths, and checks whether those files, folders or icons exist. GetCorrectPath
 * expands variables and then relies on ExtractFileNameWithoutArguments, which strips quotes, cuts
 * at invalid characters, drops colon-style arguments and finally splits on dots or spaces.
 * FileExists and ParseFileNameExclude build on that result and fall back to
 * FileSearcher.SearchPath for relative names; isFileExists also tries ".exe" and 64-bit folder
 * variants. Every method shares the static CancelRequested flag: Stop sets it, and most methods
 * then return early with null or true, so callers must call Reset before a new run.
 */
namespace ValleMex.Utils
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text.RegularExpressions;
	using System.Runtime.InteropServices.ComTypes;
	
	public class FileUtils
	{
		/// <summary>
		/// Filled on the first read of InvalidPathChars and reused after that.
		/// </summary>
		static List<char> invalidPathChars;
		
		/// <summary>
		/// Shlwapi rewrites the buffer in place, removing a trailing ",index", and returns the
		/// parsed index.
		/// </summary>
		[DllImport("Shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int PathParseIconLocation([In, Out] System.Text.StringBuilder path);
		
		public static bool CancelRequested { get; private set; }
		
		/// <summary>
		/// The platform's invalid path characters plus a comma. Because of the comma,
		/// RemoveInvalidCharacters also cuts off an icon index, so "C:\Windows\shell32.dll,3"
		/// becomes "C:\Windows\shell32.dll". If building the list throws, an empty list is returned
		/// for that call.
		/// </summary>
		static List<char> InvalidPathChars {
			get {
				if (invalidPathChars != null)
					return invalidPathChars;
				
				try {
					invalidPathChars = new List<char>();
					invalidPathChars.AddRange(System.IO.Path.GetInvalidPathChars());
					invalidPathChars.Add(',');
					return invalidPathChars;
				} catch {
					return new List<char>();
				}
			}
		}

		#region Public Methods		
		
		/// <summary>
		/// Returns null when cancelled, when the input is empty, when extraction yields nothing, or
		/// when the result holds characters that are illegal in a folder or file name. Example:
		/// "%SystemRoot%\notepad.exe /p file.txt" expands to "C:\Windows\notepad.exe /p file.txt"
		/// and is reduced to "C:\Windows\notepad.exe".
		/// </summary>
		public static string GetCorrectPath(string fPath)
		{
			if (CancelRequested)
				return null;
			
			if (string.IsNullOrEmpty(fPath))
				return null;
			
			string strUsableData;
				
			string resPath = ExpandEnvironmentVariables(fPath);
			if (string.IsNullOrEmpty(resPath))
				return null;
			
			ExtractFileNameWithoutArguments(resPath, out strUsableData);
			if (strUsableData == null || strUsableData.Length < 1)
				return null;
			
			// Text starting with a brace is returned before the illegal-character check runs.
			if (strUsableData[0] == '{')
				return strUsableData;
			
			if (HasAnyIllegalCharacters(strUsableData))
				return null;
			
			return strUsableData;
		}
		
		/// <summary>
		/// Each piece from ExtractPaths is normalised separately, and pieces that come back null or
		/// empty are dropped. A cancel during the loop returns the pieces gathered so far.
		/// </summary>
		static List<string> GetCorrectPaths(string fPath)
		{
			List<string> files = new List<string>();
			
			if (CancelRequested)
				return files;
			
			if (string.IsNullOrEmpty(fPath))
				return files;
			
			string[] paths = ExtractPaths(fPath);
			if (paths == null || paths.Length < 1)
				return files;
			
			for(int i=0; i<paths.Length; i++)
			{
				if (CancelRequested)
					break;
				
				string corrPath = GetCorrectPath(paths[i]);
				if (!string.IsNullOrEmpty(corrPath)) {
					files.Add(corrPath);
				}
			}
			
			return files;
		}
		
		/// <summary>
		/// When the input contains a quote, only the quoted runs are kept, each with its quotes,
		/// and text outside quotes is dropped. Example: "\"a.exe\" -x \"b.txt\"" gives two entries.
		/// Text without quotes yields one entry from ExtractPath, which can be null. On an
		/// exception the entries found so far are returned.
		/// </summary>
		public static string[] ExtractPaths(string complexPath)
		{
			if (string.IsNullOrEmpty(complexPath))
				return null;
			
			List<string> paths = new List<string>();
			try {
				if (complexPath.Contains("\"")) {
					// The non-greedy pattern pairs each quote with the next one, so an unpaired
					// last quote matches nothing.
					Regex reg = new Regex("\".*?\"");
					var matches = reg.Matches(complexPath);
					foreach(Match match in matches) {
						paths.Add(match.Value.Trim());
					}
				} else
					paths.Add(ExtractPath(complexPath));
			} catch (Exception ex) {
				Notifier.DebugError(ex);
			}
			return paths.ToArray();
		}
		
		public static string ExtractPath(string complexPath)
		{
			string path;
			ExtractFileNameWithoutArguments(ExpandEnvironmentVariables(complexPath), out path);
			return path;
		}
		
		/// <summary>
		/// Returns true when cancelled, for empty input, for drives that DriveUtils marks Skip, and
		/// for folders listed as exclusions, so callers treat all of these as present. It returns
		/// false for illegal characters, invalid drives and any exception.
		/// </summary>
		public static bool DirectoryExists(string complexPath)
		{
			if (CancelRequested)
				return true;
			
			if (string.IsNullOrEmpty(complexPath))
				return true;
			
			try {
				// Uri turns file: URIs into local paths, once environment variables are expanded.
				// Text that is not a valid absolute URI throws, is logged, and the method returns false.
				Uri uri = new Uri(Environment.ExpandEnvironmentVariables(complexPath));
				// GetFullPath normalises relative segments; malformed text makes it throw, which
				// is logged and leads to false.
				string fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(uri.LocalPath.Replace("\"", "").Trim()));
				
				if (HasAnyIllegalCharacters(fullPath))
					return false;
				
				DriveUtils.ValidDriveType drType = DriveUtils.GetValidDriveType(fullPath);
				if (drType == DriveUtils.ValidDriveType.Invalid)
					return false;
				if (drType == DriveUtils.ValidDriveType.Skip)
					return true;
				
				if (System.IO.Directory.Exists(fullPath)) {
					return true;
				}
				
				// A folder that does not exist still counts as present when Exclusions lists it.
				if (Exclusions.IsExclusion_Folder(fullPath))
					return true;
				
			} catch (System.NotSupportedException ex) {
				Logger.Report_Error(ex, "FileUtils\nDirectoryExists", complexPath);
			} catch (Exception ex) {
				Logger.Report_Error(ex, "FileUtils\nDirectoryExists", complexPath);
			}
			
			return false;
		}
		
		public static bool IconExists(string complexPath)
		{
			if (string.IsNullOrEmpty(complexPath))
				return true;
			
			try {
				string iconPath = complexPath.Replace("\"", "").Trim();
				if (iconPath.StartsWith("@"))
					iconPath = iconPath.Substring(1);
				
				if (iconPath == "%1")
					return true;
				
				int commaIndex = iconPath.IndexOf(',');
				if (commaIndex >= 0) {
					string iconFilePath = iconPath.Substring(0, commaIndex).Trim();
					if (string.IsNullOrEmpty(iconFilePath))
						return true;
					return FileExists(iconFilePath);
				} else {
					// Only a non-negative return from PathParseIconLocation leads to a file check;
					// any other result falls through to false.
					var iconLocation = new System.Text.StringBuilder(iconPath);
					if (PathParseIconLocation(iconLocation) >= 0) {
						iconPath = iconLocation.ToString();
						if (!string.IsNullOrEmpty(iconPath)) {
							return FileExists(iconPath);
						}
					}
				}
			} catch (Exception ex) {
				Logger.Report_Error(ex, "FileUtils\nIconExists");
			}
			return false;
		}
		
		/// <summary>
		/// A direct File.Exists hit wins first. Next, any text that contains a system-excluded
		/// item, compared case-insensitively, counts as present. Otherwise the first non-empty
		/// candidate from GetCorrectPaths decides the result, because every branch inside the loop
		/// returns; later candidates are reached only after an exception in the inner try.
		/// </summary>
		public static bool FileExists(string complexPath)
		{
			if (CancelRequested)
				return true;
			
			if (string.IsNullOrEmpty(complexPath))
				return false;
			
			if (System.IO.File.Exists(complexPath))
				return true;
			
			foreach(string excludedItem in Exclusions.SystemExcludedItems) {
				if (complexPath.ToLower().Contains(excludedItem.ToLower()))
					return true;
			}
			
			try{
				foreach(string cPath in GetCorrectPaths(complexPath)) {
					if (CancelRequested)
						return true;
					if (!string.IsNullOrEmpty(cPath)) {
						try {
							string pathData = cPath.Trim();
							if (!IsAbsolutePath(pathData)) {
								// A relative name wrapped in braces counts as present; any other
								// relative name is present only if FileSearcher.SearchPath finds
								// it.
								if (pathData[0] == '{' &&
								    pathData[pathData.Length - 1] == '}') {
									return true;
								}
								
								return !string.IsNullOrEmpty(FileSearcher.SearchPath(pathData, true));
							}
							
							DriveUtils.ValidDriveType drType = DriveUtils.GetValidDriveType(pathData);
							if (drType == DriveUtils.ValidDriveType.Invalid)
								return false;
							if (drType == DriveUtils.ValidDriveType.Skip)
								return true;
							
							// isFileExists may rewrite pathData to the candidate it found, but
							// that local value goes no further.
							return isFileExists(ref pathData);
						} catch (Exception ex) {
							Logger.Report_Error(ex, "FileUtils\nFileExists");
						}
					}
				}
			} catch (Exception ex) {
				Logger.Report_Error(ex, "FileUtils\nFileExistsOut");
			}
			
			return false;
		}
		
		/// <summary>
		/// Tries variants in this order: the path as given, a search when the path is relative, its
		/// full path, the path with ".exe" appended, then the full path with ".exe". On a 64-bit OS
		/// it then tries the System32-to-sysnative and Program Files (x86)-to-Program Files swaps.
		/// The ref argument is updated to the matching candidate, except for the two 64-bit swaps.
		/// Example: "C:\Tools\run" can match "C:\Tools\run.exe". Empty input, "%1" and a cancelled
		/// run all count as present.
		/// </summary>
		static bool isFileExists(ref string path)
		{
			if (CancelRequested)
				return true;
			if (string.IsNullOrEmpty(path))
				return true;
			
			if (path.Trim() == "%1")
				return true;
			
			if (System.IO.File.Exists(path))
				return true;
			
			if (!IsAbsolutePath(path)) {
				path = FileSearcher.SearchPath(path, true);
				return System.IO.File.Exists(path);
			}
			
			string candidate = "";
			
			try {
				candidate = Path.GetFullPath(path);
				if (System.IO.File.Exists(candidate))
				{
					path = candidate;
					return true;
				}
			} catch {}
			
			// This is a substring test, so a path such as "C:\App\app.exe.bak" does not get a
			// second ".exe".
			if (path.ToLower().Contains(".exe"))
				return false;
			
			candidate = path + ".exe";
			if (System.IO.File.Exists(candidate))
			{
				path = candidate;
				return true;
			}

			try {
				candidate = Path.GetFullPath(path + ".exe");
				if (System.IO.File.Exists(candidate))
				{
					path = candidate;
					return true;
				}
			} catch {}
			
			try{
				// Both substitutions work on the lower-cased path. "sysnative" lets a 32-bit
				// process reach the real 64-bit system folder instead of the redirected one.
				if (path.ToLower().Contains("system32") && Reg64Utils.Is64BitOS) {
					candidate = path.ToLower().Replace("system32", "sysnative");
					if (System.IO.File.Exists(candidate)) {
						return true;
					}
				} else if (path.ToLower().Contains("\\program files (x86)\\") && Reg64Utils.Is64BitOS) {
					candidate = path.ToLower().Replace("\\program files (x86)\\", "\\program files\\");
					if (System.IO.File.Exists(candidate)) {
						return true;
					}
				}
			} catch {
			}
			
			return false;
		}		
		
		/// <summary>
		/// If the cleaned path1 already ends with path2 as its last segment, case-insensitively, it
		/// is returned unchanged to avoid a doubled segment. Example: "C:\\App\\bin" with "bin" gives
		/// "C:\\App\\bin".
		/// </summary>
		public static string PathCombine(string path1, string path2)
		{
			// Both parts are cut at their first invalid character or comma, and their quotes are
			// removed. Example: "\"C:\\App\"" with "tools" gives "C:\App\tools". The result is
			// null for an empty path1 or on any exception.
			if (string.IsNullOrEmpty(path1))
				return null;

			try {
				string resPath = RemoveInvalidCharactersAndQuotes(path1);
				
				if (!string.IsNullOrEmpty(path2)) {
					// The suffix test uses the raw path2, while the combine step uses the cleaned
					// path2.
					if (resPath.ToLower().EndsWith("\\" + path2.ToLower())) {
						return resPath;
					} else {
						resPath = Path.Combine(resPath, RemoveInvalidCharactersAndQuotes(path2));
					}
				}
				
				return resPath;
				
			} catch (Exception ex) {
				Logger.Report_Error(ex, "FileUtils\nPathCombine", String.Format("p1 = {0} ; p2 = {1}", path1, (string.IsNullOrEmpty(path2) ? "" : path2)));
			}
		
			return null;
		}
		
		/// <summary>
		/// Returns null when cancelled. Empty input is returned unchanged.
		/// </summary>
		static string RemoveInvalidCharactersAndQuotes(string path)
		{
			if (CancelRequested)
				return null;
			
			if (string.IsNullOrEmpty(path))
				return path;
			
			string result = RemoveInvalidCharacters(path);
			if (string.IsNullOrEmpty(result))
				return result;
			
			return result.Replace("\"", "");
		}
		
		/// <summary>
		/// Truncates rather than removes: for each character, in list order, the path is cut just
		/// before its first occurrence. If that character sits at index 0, the result is "".
		/// Example: "C:\a.dll,2" becomes "C:\a.dll", and "|x" becomes "".
		/// </summary>
		static string RemoveInvalidCharacters(string path)
		{
			if (CancelRequested)
				return null;
			
			if (string.IsNullOrEmpty(path))
				return path;
			
			int indx;
			
			foreach(char ch in InvalidPathChars) {
				if (string.IsNullOrEmpty(path))
					return path;
				
				if (path.IndexOf(ch) != -1) {
					indx = path.IndexOf(ch);
					if (indx > 0) {
						path = path.Substring(0, indx);
					} else {
						return "";
					}
				}
			}
			
			return path;
		}
		
		#endregion Public Methods
		
		#region Static Methods
		
		/// <summary>
		/// Repeatedly drops the last space-separated word until it finds a slash and then keeps the
		/// text up to the first space after that slash. Example: "C:\My App\tool -x y" becomes
		/// "C:\My App\tool". A slash preceded by a space, as in " /a", is treated as the start of
		/// an argument and the loop goes on before it. When cancelled, the method returns true and
		/// leaves path null.
		/// </summary>
		public static bool _extractFileNameWithoutExtension(string srcpath, out string path)
		{
			path = null;
			if (string.IsNullOrEmpty(srcpath))
				return false;
			
			if (CancelRequested)
				return true;

			path = srcpath.Trim();
			
			try {
				while (true) {
					if (string.IsNullOrEmpty(path))
						return false;
					
					int indxspace = path.LastIndexOf(' ');
					// No space beyond index 0 means nothing is left to trim, so the current path
					// is accepted.
					if (indxspace < 1) {
						return true;
					}
					
					string beforeSpace = path.Substring(0, indxspace);
					int indxslash = beforeSpace.LastIndexOfAny(new char[] { '\\', '/' });
					path = beforeSpace;
					if (indxslash >= 0) {
						if (indxslash <= 1)
						{
							path = beforeSpace.Substring(1);
							int sp3 = path.IndexOf(' ', path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
							if (sp3 > 0) {
								path = path.Substring(0, sp3);
							}
							return true;
						}
						if (beforeSpace[indxslash - 1] == ' ') {
							path = beforeSpace.Substring(0, indxslash - 1);
							continue;
						}
						int sp2 = path.IndexOf(' ', indxslash + 1);
						if (sp2 > 0) {
							path = path.Substring(0, sp2);
						}
					}
					break;
				}
				
			} catch {
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Searches backwards for a dot whose extension contains no slash and whose name part has
		/// no dotted word followed by a space. Example: "C:\Windows\notepad.exe /p file.txt" first
		/// splits at ".txt", sees the slash of "/p" preceded by a space, and retries with
		/// "C:\Windows\notepad.exe", which gives that path. It returns false when no dot lies past
		/// index 0.
		/// </summary>
		static bool _extractFileNameWithExtension(string srcpath, out string path)
		{
			path = srcpath;
			if (CancelRequested)
				return true;
			
			string extension;
			string beforeDot;
			
			while (true) {
				if (string.IsNullOrEmpty(path))
					return false;
				
				int indxdot = path.LastIndexOf('.');
				if (indxdot < 1) {
					return false;
				}
				string namePart = path.Substring(0, indxdot);
				extension = path.Substring(indxdot + 1);
				
				beforeDot = namePart;
				path = beforeDot;
				
				int indxslash = namePart.LastIndexOfAny(new char[] { '\\', '/' });
				if (indxslash > 0) {
					namePart = namePart.Substring(indxslash + 1);
					if (indxslash > 1) {
						if (beforeDot[indxslash - 1] == ' ') {
							path = beforeDot.Substring(0, indxslash - 1);
							continue;
						}
					}
				}
				
				int firstdot = namePart.IndexOf('.');
				if (firstdot >= 0) {
					// A dotted name with a later space, such as "my.file x", is still mixed with
					// arguments, so the search retries on the shortened path.
					if (namePart.IndexOf(' ', firstdot + 1) >= 0)
						continue;	
				}
				
				int indxend = extension.IndexOf(' ');
				if (indxend > 0) {
					extension = extension.Substring(0, indxend);
				}
				
				if (extension.IndexOfAny(new char[] { '\\', '/' }) < 0) {					
					break;
				}
			}
			
			path = beforeDot + '.' + extension;
			
			return true;
		}
		
		/// <summary>
		/// Only acts when the text has a colon. A space before the first colon cuts there, so
		/// "run.exe C:\x" becomes "run.exe". A second colon removes its whole word and everything
		/// after it: in "C:\a.exe D:\b.txt" the walk back from index 10 counts 2 characters, which
		/// leaves "C:\a.exe".
		/// </summary>
		public static string RemoveFilePathArguments(string path)
		{
			if (CancelRequested)
				return null;
			
			if (string.IsNullOrEmpty(path))
				return null;
			
			string result = path.Trim();
			
			try {
				int firstColon = result.IndexOf(':');
				
				if (firstColon >= 0) {
					int firstSpace = result.IndexOf(' ');
					if (firstSpace >= 0 && firstSpace < firstColon) {
						return result.Substring(0, firstSpace);
					}
				
					int secondColon = result.IndexOf(':', firstColon + 1);
					if (secondColon >= 0) {
						int wordLength = 0;
						for(int i = secondColon; i > 0; i--) {
							if (result[i] == ' ')
								break;
							wordLength++;
						}
						result = result.Substring(0, secondColon - wordLength);
					}
				}
				
			} catch (Exception ex) {
				Logger.Report_Error(ex, "FileUtils\nRemoveFilePathArguments");
			}
			
			return result;
		}
		
		/// <summary>
		/// The arguments are the source text with every occurrence of path removed, plus quotes
		/// removed and trimmed. If path ends up null, the Replace call throws inside the inner
		/// catch and args stays "".
		/// </summary>
		public static void ExtractFileNameAndArguments(string srcpath, out string path, out string args)
		{
			path = null;
			args = "";
			
			try {
				ExtractFileNameWithoutArguments(srcpath, out path);
			} catch {
				
			} finally {
				try {
					args = srcpath.Replace(path, "").Replace("\"", "").Trim();
				} catch {
				}
			}
		}
		
		/// <summary>
		/// Takes the text between the first quote and the next one only when a colon lies inside
		/// it. A quoted drive path with spaces is therefore kept whole, while a quoted argument
		/// without a colon is ignored. closeQuote counts from openQuote + 1, so it is also the
		/// length of the inner text.
		/// </summary>
		static bool IsFilePathInQuotes (string srcpath, ref string path)
		{
			int openQuote = srcpath.IndexOf("\"");
			bool found = false;
			
			if (openQuote >= 0) {
				int colon = srcpath.Substring(openQuote + 1).IndexOf(":");
				int closeQuote = srcpath.Substring(openQuote + 1).IndexOf("\"");
				if (closeQuote >= 0 && colon >= 0 && colon < closeQuote) {
					path = srcpath.Substring(openQuote + 1, closeQuote);
					found = true;
				}
			}
			
			return found;
		}
		
		/// <summary>
		/// The steps run in order: take the quoted part, accept an existing file, cut at invalid
		/// characters (including a comma), and strip colon-style arguments. A relative path then
		/// loses everything from its last slash on and is final if it has no space. The extension
		/// split runs next, and the space split after it. If both fail, path holds whatever the
		/// last split set; any exception leaves it null.
		/// </summary>
		static void ExtractFileNameWithoutArguments(string srcpath, out string path)
		{
			path = null;
			
			if (CancelRequested)
				return;
			
			if (string.IsNullOrEmpty(srcpath))
				return;
			
			try {
				
				if (!IsFilePathInQuotes(srcpath, ref path)) {
					path = srcpath.Replace("\"", "").Trim();
				}
				
				if (System.IO.File.Exists(path)) {
					return;
				}
				
				path = RemoveInvalidCharacters(path);
				if (string.IsNullOrEmpty(path))
					return;
				
				path = RemoveFilePathArguments(path);

				if (!IsAbsolutePath(path)) {
					int indxslash = path.LastIndexOfAny(new char[] { '\\', '/' });
					if (indxslash >= 0) {
						path = path.Substring(0, indxslash).Trim();
					}
					
					if (path.IndexOf(' ') < 0) {
						return;
					}
				} else {
					if (System.IO.File.Exists(path)) {
						return;
					}
				}
				
				string pathToSplit = path;
				if (_extractFileNameWithExtension(pathToSplit, out path)) {
					return;
				}
				
				if (_extractFileNameWithoutExtension(pathToSplit, out path)) {
					return;
				}
				
			} catch {
				path = null;
			}
		}
		
		/// <summary>
		/// Only the drive-letter forms "X:\" and "X:/" count, checked after quotes are removed; UNC
		/// paths such as "\\server\share" return false.
		/// </summary>
		public static bool IsAbsolutePath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;

			string strUsablePath = path.Replace("\"", "").Trim();
			if (strUsablePath.Length < 3)
				return false;
			
			if(Char.IsLetter(strUsablePath[0]) && strUsablePath[1] == ':'){
				if(strUsablePath[2] == '\\' || strUsablePath[2] == '/') {
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Sets the shared flag so running loops and later calls return early until Reset is
		/// called.
		/// </summary>
		public static void Stop()
		{
			CancelRequested = true;
		}
		
		public static void Reset()
		{
			CancelRequested = false;
		}
		
		/// <summary>
		/// File.Open with only a mode asks for read/write access with no sharing. Any IOException
		/// therefore counts as locked, and that includes a missing file. Empty names and other
		/// exceptions also return true.
		/// </summary>
		public static bool IsFileLocked(string filePath)
		{
			if (string.IsNullOrEmpty(filePath))
				return true;
			
			try {
				System.IO.File.Open(filePath, FileMode.Open).Close();
			} catch (IOException) {
				return true;
			} catch (Exception ex) {
				Logger.Report_Error(ex, "FileUtils\nIsFileLocked");
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// The directory part is checked against invalid path characters and the last segment
		/// against invalid file-name characters. A drive colon therefore passes, but "C:\dir\a:b"
		/// is rejected because of the ':' in "a:b".
		/// </summary>
		static bool HasAnyIllegalCharacters(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;
			
			string directoryName = path;
			string fileName = "";

			int slashIndex = 0;
			
			{
				slashIndex = path.LastIndexOfAny(new char[] { '\\', '/' });
				
				if (slashIndex >= 0) {
					directoryName = path.Substring(0, slashIndex);
					if (slashIndex >= 0 && slashIndex + 1 < path.Length)
						fileName = path.Substring(slashIndex + 1);
				}
			}

			if ((directoryName.Length > 0) && (directoryName.IndexOfAny(Path.GetInvalidPathChars()) != -1))
				return true;

			if (!string.IsNullOrEmpty(fileName) && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
				return true;

			return false;
		}
		
		/// <summary>
		/// Absolute results are returned without a search. Relative ones that contain a
		/// system-excluded item give null, and the rest are resolved through
		/// FileSearcher.SearchPath.
		/// </summary>
		public static string ParseFileNameExclude(string containsFileName)
		{
			if (CancelRequested)
				return null;

			if (string.IsNullOrEmpty(containsFileName))
				return null;

			try {
				string fileName = GetCorrectPath(containsFileName);
				if (string.IsNullOrEmpty(fileName))
					return null;
				
				if (!IsAbsolutePath(fileName)) {
					
					foreach(string excludedItem in Exclusions.SystemExcludedItems) {
						if (fileName.ToLower().Contains(excludedItem.ToLower()))
							return null;
					}

					fileName = FileSearcher.SearchPath(fileName, true);
				}
				
				return fileName;
			} catch (Exception ex) {
				Logger.Report_Error(ex, "FileUtils\nParseFileName");
			}
			return null;
		}
		
		#endregion Static Methods
		
		#region Private Methods
		
		/// <summary>
		/// After the standard expansion, a "%VsInstallDir%" that is still literal is filled from
		/// VS100COMNTOOLS, or else from VsInstallDir. The trailing slash is removed and "Tools"
		/// becomes "IDE". Example: "D:\VS\Tools\" becomes "D:\VS\IDE". The detection ignores case,
		/// but both Replace calls are case-sensitive.
		/// </summary>
		static string ExpandEnvironmentVariables(string path)
		{
			if (CancelRequested)
				return null;

			if (string.IsNullOrEmpty(path))
				return null;
			
			string resPath = Environment.ExpandEnvironmentVariables(path);
			if (string.IsNullOrEmpty(resPath))
				return null;
			
			if (resPath.ToLower().Contains("%VsInstallDir%".ToLower())) {
				
				string VS_INSTALL_DIR = Environment.GetEnvironmentVariable("VS100COMNTOOLS");
				if (string.IsNullOrEmpty(VS_INSTALL_DIR)) {
					VS_INSTALL_DIR = Environment.GetEnvironmentVariable("VsInstallDir");
				}
				
				if (string.IsNullOrEmpty(VS_INSTALL_DIR)) {
					return resPath;
				}
				
				if (VS_INSTALL_DIR[VS_INSTALL_DIR.Length - 1] == '\\' ||
				    VS_INSTALL_DIR[VS_INSTALL_DIR.Length - 1] == '/') {
					VS_INSTALL_DIR = VS_INSTALL_DIR.Remove(VS_INSTALL_DIR.Length - 1);
				}
				resPath = resPath.Replace("%VsInstallDir%",
				                                         VS_INSTALL_DIR.Replace("Tools", "IDE"));
			}
			
			return resPath;
		}
		
		public static DateTime FileTime2DateTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
		{
			DateTime dt = DateTime.MinValue;

			try {
				// The low half is cast to uint so a negative int adds as unsigned. Example: high 1
				// and low -1 give 4294967296 + 4294967295 = 8589934591 ticks of 100 ns after 1601
				// UTC. Values out of range leave DateTime.MinValue.
				dt = DateTime.FromFileTimeUtc(((long)fileTime.dwHighDateTime << 32) + (uint)fileTime.dwLowDateTime);
			} catch {
			}
			
			return dt;
		}
		
		#endregion Private Methods
	}
}
