/*
 * Reads a C++ header under the plugin folder and turns each struct definition into a flat field
 * layout that managed code can use to read native memory. The pipeline runs ParseHeaderFile, then
 * RemoveComments, then ExtractStructDefinitions, then BuildLayout per struct. Each struct body
 * passes through RemoveNestedBlocks, statement splitting, SplitTypeAndName and a fixed size table.
 * Fields sit one after another from offset 0, with base fields first, each starting where the
 * previous one ends. The singleton's dictionary is filled once under a shared lock, either in the
 * background by StartPreParseAsync or on demand by EnsureParsed and GetLayout, until ClearCache
 * resets it. The static Read helpers take a field's offset and read from a native pointer through
 * Marshal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
	public class CppStructParser
	{
		public class CppFieldInfo
		{
			public string Name { get; set; }

			public string RawType { get; set; }

			public int Offset { get; set; }

			public int Size { get; set; }

			public bool IsPointer { get; set; }

			/// <summary>
			/// 1 for a scalar; Size already includes this count.
			/// </summary>
			public int ArrayCount { get; set; } = 1;

			/// <summary>
			/// GetStringEncoding sets this to "utf8", "utf16", "raw" or "none"; ReadStringFieldAuto
			/// reads only the first two.
			/// </summary>
			public string StringEncoding { get; set; } = "none";
		}

		public class CppStructLayout
		{
			public string Name { get; set; }

			/// <summary>
			/// Sum of all field sizes, including inherited ones; derived fields start here.
			/// </summary>
			public int TotalSize { get; set; }

			public string BaseName { get; set; }

			public List<CppFieldInfo> Fields { get; set; } = new List<CppFieldInfo>();

			public CppFieldInfo FindField(string fieldName)
			{
				// Returns the first match, so for duplicate names (such as two "__anon_union"
				// members) the earlier field wins.
				return Fields.FirstOrDefault((CppFieldInfo f) => f.Name == fieldName);
			}

			public int GetFieldOffset(string fieldName)
			{
				// -1 when the field is not found.
				return FindField(fieldName)?.Offset ?? -1;
			}
		}

		private class RawStructDef
		{
			public string Name;

			public string BaseName;

			/// <summary>
			/// Text strictly between the struct's braces, with the braces excluded.
			/// </summary>
			public string Body;
		}

		private struct RawField
		{
			public string type;

			public string name;

			public int arrayCount;
		}

		private static CppStructParser _instance;
		/// <summary>
		/// Shared by the Instance getter, DoParseInternal and ClearCache, so Instance waits while a
		/// parse holds it.
		/// </summary>
		private static readonly object _lock = new object();
		private Dictionary<string, CppStructLayout> _cachedLayouts;
		/// <summary>
		/// Volatile so the unlocked checks in StartPreParseAsync and EnsureParsed see the flag set
		/// by a parse on another thread.
		/// </summary>
		private volatile bool _parsed;
		private string _parsedFilePath;

		public static CppStructParser Instance
		{
			get
			{
				lock (_lock)
				{
					if (_instance == null)
					{
						_instance = new CppStructParser();
					}
					return _instance;
				}
			}
		}

		/// <summary>
		/// Fire-and-forget warm-up: exceptions are swallowed and a false result is ignored, so a
		/// failed attempt leaves _parsed false and the next EnsureParsed tries again.
		/// </summary>
		public static void StartPreParseAsync()
		{
			var instance = Instance;
			if (instance._parsed)
			{
				return;
			}

			Task.Run(delegate
			{
				try
				{
					instance.DoParseInternal();
				}
				catch (Exception)
				{
				}
			});
		}

		public bool EnsureParsed()
		{
			// Fast path without the lock once a parse has completed.
			if (_parsed && _cachedLayouts != null)
			{
				return true;
			}
			return DoParseInternal();
		}

		private bool DoParseInternal()
		{
			lock (_lock)
			{
				// Rechecked inside the lock so a caller that waited behind another parse does not
				// parse twice.
				if (_parsed && _cachedLayouts != null)
				{
					return true;
				}

				string vsDllSDKHeaderPath = GetVSDllSDKHeaderPath();
				if (string.IsNullOrEmpty(vsDllSDKHeaderPath) || !File.Exists(vsDllSDKHeaderPath))
				{
					// Leaves _parsed false, so every later call retries the lookup.
					return false;
				}

				// ParseHeaderFile catches its own errors. A header that fails to read therefore
				// still marks the cache parsed, with an empty or partial dictionary, until
				// ClearCache runs.
				_cachedLayouts = ParseHeaderFile(vsDllSDKHeaderPath);
				_parsedFilePath = vsDllSDKHeaderPath;
				_parsed = true;

				return true;
			}
		}

		public CppStructLayout GetLayout(string structName)
		{
			// Null both when no header could be parsed and when the name is unknown; lookup uses
			// the default case-sensitive comparer.
			if (!EnsureParsed())
			{
				return null;
			}
			_cachedLayouts.TryGetValue(structName, out var value);
			return value;
		}

		/// <summary>
		/// The next EnsureParsed or GetLayout reparses the header from disk.
		/// </summary>
		public void ClearCache()
		{
			lock (_lock)
			{
				_cachedLayouts = null;
				_parsed = false;
				_parsedFilePath = null;
			}
		}

		private string GetVSDllSDKHeaderPath()
		{
			try
			{
				string pluginPath = GlobalConfig.PluginPath;
				if (string.IsNullOrEmpty(pluginPath))
				{
					return null;
				}
				// The plugin path followed by BEModG, BEWin32UI and VSDllSDK.hpp; any exception on
				// the way yields null, which is treated as a missing header.
				return Path.Combine(pluginPath, "BEModG", "BEWin32UI", "VSDllSDK.hpp");
			}
			catch (Exception)
			{
				return null;
			}
		}

		private Dictionary<string, CppStructLayout> ParseHeaderFile(string filePath)
		{
			Dictionary<string, CppStructLayout> layouts = new Dictionary<string, CppStructLayout>();
			try
			{
				string content = File.ReadAllText(filePath, Encoding.UTF8);
				content = RemoveComments(content);
				List<RawStructDef> structDefs = ExtractStructDefinitions(content);
				// 4 in a 32-bit process and 8 in a 64-bit one, so pointer-sized fields match the
				// running process.
				int ptrSize = IntPtr.Size;
				foreach (RawStructDef sdef in structDefs)
				{
					CppStructLayout layout = BuildLayout(sdef, structDefs, ptrSize);
					if (layout != null)
					{
						// A struct name defined twice keeps the later definition.
						layouts[layout.Name] = layout;
					}
				}
				return layouts;
			}
			catch (Exception)
			{
				return layouts;
			}
		}

		private string RemoveComments(string source)
		{
			// Block comments go first and become a space so tokens on either side do not merge;
			// the lazy match spans lines because of Singleline.
			source = Regex.Replace(source, "/\\*.*?\\*/", " ", RegexOptions.Singleline);
			source = Regex.Replace(source, "//[^\\r\\n]*", " ");
			return source;
		}

		private List<RawStructDef> ExtractStructDefinitions(string content)
		{
			List<RawStructDef> structDefs = new List<RawStructDef>();
			// Matches "struct Name {" or "struct Name : [access] Base {", for example "struct Foo
			// : public Bar {" gives Foo and Bar. A struct with several bases does not match and is
			// not extracted. Nested struct definitions match too and become entries of their own.
			Regex regex = new Regex("struct\\s+(\\w+)\\s*(?::\\s*(?:(?:public|protected|private)\\s+)?(\\w+))?\\s*\\{", RegexOptions.Singleline);
			foreach (Match match in regex.Matches(content))
			{
				string name = match.Groups[1].Value;
				string baseName = (match.Groups[2].Success ? match.Groups[2].Value : null);
				// The match always ends on the opening brace.
				int openBraceIndex = match.Index + match.Length - 1;
				int closeBraceIndex = FindMatchingBrace(content, openBraceIndex);
				// An unbalanced body returns -1 and the struct is skipped.
				if (closeBraceIndex >= 0)
				{
					structDefs.Add(new RawStructDef
					{
						Name = name,
						BaseName = baseName,
						Body = content.Substring(openBraceIndex + 1, closeBraceIndex - openBraceIndex - 1)
					});
				}
			}
			return structDefs;
		}

		/// <summary>
		/// Starts on the opening brace so depth becomes 1 immediately; for "{a{b}c}" at index 0 it
		/// returns 6, the brace that brings depth back to 0.
		/// </summary>
		private int FindMatchingBrace(string content, int openBraceIndex)
		{
			int depth = 0;
			for (int i = openBraceIndex; i < content.Length; i++)
			{
				if (content[i] == '{')
				{
					depth++;
				}
				else
				{
					if (content[i] != '}')
					{
						continue;
					}
					depth--;
					if (depth == 0)
					{
						return i;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// The base is rebuilt recursively and its fields are copied into new objects, so the
		/// derived list shares nothing with it. A base name not found among the definitions leaves
		/// the derived fields starting at 0.
		/// </summary>
		private CppStructLayout BuildLayout(RawStructDef sd, List<RawStructDef> allStructs, int ptrSize)
		{
			CppStructLayout layout = new CppStructLayout
			{
				Name = sd.Name,
				BaseName = sd.BaseName
			};
			int offset = 0;
			if (!string.IsNullOrEmpty(sd.BaseName))
			{
				RawStructDef baseDef = allStructs.FirstOrDefault((RawStructDef s) => s.Name == sd.BaseName);
				if (baseDef != null)
				{
					CppStructLayout baseLayout = BuildLayout(baseDef, allStructs, ptrSize);
					if (baseLayout != null)
					{
						foreach (CppFieldInfo field in baseLayout.Fields)
						{
							layout.Fields.Add(new CppFieldInfo
							{
								Name = field.Name,
								RawType = field.RawType,
								Offset = field.Offset,
								Size = field.Size,
								ArrayCount = field.ArrayCount,
								IsPointer = field.IsPointer,
								StringEncoding = field.StringEncoding
							});
						}
						offset = baseLayout.TotalSize;
					}
				}
			}
			foreach (RawField item in ParseStructBody(sd.Body))
			{
				// Worked offsets on 64-bit for "DWORD a; char b; LPWSTR c;": a at 0 (4 bytes), b
				// at 4 (1), c at 5 (8), TotalSize 13.
				int fieldSize = CalculateFieldSize(item.type, item.arrayCount, ptrSize);
				layout.Fields.Add(new CppFieldInfo
				{
					Name = item.name,
					RawType = item.type,
					Offset = offset,
					Size = fieldSize,
					ArrayCount = item.arrayCount,
					IsPointer = IsPointerType(item.type),
					StringEncoding = GetStringEncoding(item.type)
				});
				offset += fieldSize;
			}
			layout.TotalSize = offset;
			return layout;
		}

		private List<RawField> ParseStructBody(string body)
		{
			List<RawField> fields = new List<RawField>();
			// Blocks go before the split on ';' so semicolons inside method bodies or nested types
			// do not cut statements apart.
			body = RemoveNestedBlocks(body);
			foreach (string rawStatement in body.Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// An access label ahead of a member is dropped, and static members take no room in
				// the layout.
				string statement = Regex.Replace(rawStatement.Trim(), "^(?:(?:public|protected|private)\\s*:\\s*)+", "");
				// Preprocessor text, enums and constexpr declarations are skipped along with
				// blanks.
				if (string.IsNullOrWhiteSpace(statement) || statement.StartsWith("#") || statement.StartsWith("enum") || statement.StartsWith("constexpr") || Regex.IsMatch(statement, "^static\\b"))
				{
					continue;
				}
				// Drops const and volatile, so "const short s" is sized as a short and
				// "int Get() const" keeps its parentheses in the name.
				statement = Regex.Replace(statement, "\\b(?:const|volatile)\\b", " ").Trim();
				// Cuts a default member initializer, so "int x = 5" becomes "int x"; '=' inside
				// parentheses, braces or angle brackets is left alone.
				int equalsIndex = FindTopLevelEquals(statement);
				if (equalsIndex >= 0)
				{
					statement = statement.Substring(0, equalsIndex).TrimEnd();
				}
				int arrayCount = 1;
				// Only a trailing "[n]" is taken: "char name[32]" gives arrayCount 32 and
				// statement "char name".
				Match match = Regex.Match(statement, "\\[(\\d+)\\]\\s*$");
				if (match.Success)
				{
					arrayCount = int.Parse(match.Groups[1].Value);
					statement = statement.Substring(0, match.Index).TrimEnd();
				}
				(string, string)? typeAndName = SplitTypeAndName(statement);
				// Null for method declarations and text with no type/name split; such statements
				// add no field.
				if (typeAndName.HasValue)
				{
					fields.Add(new RawField
					{
						type = typeAndName.Value.Item1,
						name = typeAndName.Value.Item2,
						arrayCount = arrayCount
					});
				}
			}
			return fields;
		}

		/// <summary>
		/// Drops every top-level brace block. A block preceded by "union" or "union Name" is
		/// replaced with the placeholder type __union_8bytes so the member after it keeps an 8-byte
		/// slot; other blocks vanish with only the text before them kept, and a method body's
		/// header is ended with ';'.
		/// </summary>
		private string RemoveNestedBlocks(string body)
		{
			StringBuilder output = new StringBuilder();
			int depth = 0;
			string textBeforeBlock = "";
			for (int i = 0; i < body.Length; i++)
			{
				char c = body[i];
				if (c == '{')
				{
					if (depth == 0)
					{
						// Snapshot taken only at depth 0, so braces nested inside the block do not
						// replace it.
						textBeforeBlock = output.ToString();
					}
					depth++;
					continue;
				}
				if (c == '}')
				{
					depth--;
					if (depth == 0)
					{
						// textBeforeBlock holds the output as it was at the matching opening brace,
						// so the block's contents never reach the output.
						string trimmed = textBeforeBlock.TrimEnd();
						if (trimmed.EndsWith("union") || Regex.IsMatch(trimmed, "union\\s+\\w+\\s*$"))
						{
							// trimmed is a prefix of textBeforeBlock, so this index is valid
							// there. "int a; union { int x; } u;" becomes "int a; __union_8bytes
							// u;", and a named union's tag is dropped the same way.
							int unionIndex = trimmed.LastIndexOf("union", StringComparison.Ordinal);
							output.Clear();
							output.Append(textBeforeBlock.Substring(0, unionIndex));
							output.Append("__union_8bytes ");
						}
						else
						{
							output.Clear();
							output.Append(textBeforeBlock);
							// A body after a ')' is a method's, so its header is ended here and
							// does not run into the next member.
							if (trimmed.Substring(trimmed.LastIndexOf(';') + 1).Contains(")"))
							{
								output.Append(';');
							}
						}
					}
				}
				else if (depth == 0)
				{
					output.Append(c);
				}
			}
			return output.ToString();
		}

		/// <summary>
		/// Returns the index of the first '=' outside (), {} and &lt;&gt;, or -1; for "int x = 5"
		/// that is 6.
		/// </summary>
		private int FindTopLevelEquals(string stmt)
		{
			int depth = 0;
			for (int i = 0; i < stmt.Length; i++)
			{
				char c = stmt[i];
				switch (c)
				{
				case '(':
				case '{':
				case '<':
					depth++;
					continue;
				case ')':
				case '}':
				case '>':
					depth--;
					continue;
				}
				if (c == '=' && depth == 0)
				{
					if (i + 1 >= stmt.Length || stmt[i + 1] != '=')
					{
						return i;
					}
				}
			}
			return -1;
		}

		private (string type, string name)? SplitTypeAndName(string stmt)
		{
			stmt = stmt.Trim();
			if (string.IsNullOrWhiteSpace(stmt))
			{
				return null;
			}
			if (stmt.StartsWith("__union_8bytes"))
			{
				// The text after the placeholder is the member name; an unnamed union becomes
				// "__anon_union".
				string unionName = stmt.Substring("__union_8bytes".Length).Trim();
				if (string.IsNullOrEmpty(unionName))
				{
					unionName = "__anon_union";
				}
				return ("__union_8bytes", unionName);
			}
			stmt = Regex.Replace(stmt, "\\s+", " ");
			// Stars attach to the type, so "char *p" becomes "char* p", giving type "char*" and
			// name "p".
			stmt = Regex.Replace(stmt, "\\s*\\*\\s*", "* ");
			int lastSpace = stmt.LastIndexOf(' ');
			// A single token such as "int" has no space and is rejected.
			if (lastSpace <= 0)
			{
				return null;
			}
			string type = stmt.Substring(0, lastSpace).Trim();
			string name = stmt.Substring(lastSpace + 1).Trim();
			if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(name))
			{
				return null;
			}
			// Rejects method declarations: "void Run()" leaves name "Run()", and "void Run(int a)"
			// leaves "a)".
			if (name.Contains("(") || name.Contains(")"))
			{
				return null;
			}
			return (type, name);
		}

		private bool IsPointerType(string type)
		{
			type = type.Trim();
			// The four Win32 string typedefs count as pointers alongside any type ending in '*'.
			return type.EndsWith("*") || type == "LPSTR" || type == "LPWSTR" || type == "LPCSTR" || type == "LPCWSTR";
		}

		private string GetStringEncoding(string type)
		{
			type = type.Trim();
			if (type == "LPSTR" || type == "LPCSTR")
			{
				return "utf8";
			}
			if (type == "LPWSTR" || type == "LPCWSTR")
			{
				return "utf16";
			}
			// Any other pointer is marked "raw", which ReadStringFieldAuto does not decode.
			if (type.EndsWith("*"))
			{
				return "raw";
			}
			return "none";
		}

		private int CalculateFieldSize(string type, int arrayCount, int ptrSize)
		{
			return GetTypeSize(type, ptrSize) * arrayCount;
		}

		private int GetTypeSize(string type, int ptrSize)
		{
			type = type.Trim();
			// Checked before the table, so "char*" gets ptrSize rather than 1.
			if (type.EndsWith("*") || type == "LPSTR" || type == "LPWSTR" || type == "LPCSTR" || type == "LPCWSTR")
			{
				return ptrSize;
			}
			switch (type)
			{
			case "DWORD":
			case "UINT":
			case "uint":
			case "int":
			case "INT":
			case "LONG":
			case "ULONG":
			case "BOOL":
			case "COLORREF":
			case "HRESULT":
			case "float":
			case "unsigned int":
			case "unsigned":
				return 4;
			case "double":
			case "long long":
			case "LONGLONG":
			case "ULONGLONG":
			case "__int64":
			case "uint64_t":
			case "int64_t":
			case "unsigned long long":
				return 8;
			case "short":
			case "SHORT":
			case "WORD":
			case "USHORT":
			case "wchar_t":
			case "WCHAR":
			case "unsigned short":
				return 2;
			case "char":
			case "CHAR":
			case "BYTE":
			case "byte":
			case "UCHAR":
			case "bool":
			case "BOOLEAN":
			case "unsigned char":
				return 1;
			// Fixed at 8 whatever the union's members are.
			case "__union_8bytes":
				return 8;
			case "HWND":
			case "HANDLE":
			case "HINSTANCE":
			case "HMODULE":
			case "WPARAM":
			case "LPARAM":
			case "LRESULT":
			case "SIZE_T":
			case "size_t":
			case "UINT_PTR":
			case "INT_PTR":
			case "LONG_PTR":
			case "ULONG_PTR":
			case "IntPtr":
				return ptrSize;
			default:
				// Any type not listed, such as a nested struct type or plain "long", is sized as a
				// pointer.
				return ptrSize;
			}
		}

		/// <summary>
		/// basePtr must point at a native struct with this layout; exactly 4 bytes are read,
		/// whatever field.Size says.
		/// </summary>
		public static int ReadInt32Field(IntPtr basePtr, CppFieldInfo field)
		{
			return Marshal.ReadInt32(basePtr, field.Offset);
		}

		public static IntPtr ReadIntPtrField(IntPtr basePtr, CppFieldInfo field)
		{
			return Marshal.ReadIntPtr(basePtr, field.Offset);
		}

		/// <summary>
		/// Reads the pointer stored in the field and then follows it; a null pointer gives null.
		/// </summary>
		public static string ReadUtf8StringField(IntPtr basePtr, CppFieldInfo field)
		{
			IntPtr ptr = Marshal.ReadIntPtr(basePtr, field.Offset);
			if (ptr == IntPtr.Zero)
			{
				return null;
			}
			return Utf8PtrToString(ptr);
		}

		public static string ReadUtf16StringField(IntPtr basePtr, CppFieldInfo field)
		{
			IntPtr ptr = Marshal.ReadIntPtr(basePtr, field.Offset);
			if (ptr == IntPtr.Zero)
			{
				return null;
			}
			return Marshal.PtrToStringUni(ptr);
		}

		private static string Utf8PtrToString(IntPtr ptr)
		{
			if (ptr == IntPtr.Zero)
			{
				return null;
			}
			int length = 0;
			// The target must be NUL-terminated, because the scan only stops at a zero byte.
			while (Marshal.ReadByte(ptr, length) != 0)
			{
				length++;
			}
			// An empty native string gives "" rather than null.
			if (length == 0)
			{
				return string.Empty;
			}
			byte[] bytes = new byte[length];
			Marshal.Copy(ptr, bytes, 0, length);
			return Encoding.UTF8.GetString(bytes);
		}

		public static string ReadStringFieldAuto(IntPtr basePtr, CppFieldInfo field)
		{
			// Fields marked "raw" or "none" give null.
			return field.StringEncoding switch
			{
				"utf8" => ReadUtf8StringField(basePtr, field), 
				"utf16" => ReadUtf16StringField(basePtr, field), 
				_ => null, 
			};
		}
	}
}
