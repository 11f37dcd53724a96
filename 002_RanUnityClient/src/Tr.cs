/*
 * Translates Thai text to English whenever the active language is not Thai, and otherwise returns
 * it unchanged. T and F look up whole strings in a table read from the "uitext" overlay resource.
 * Server handles text received from the server using the "servermsg" overlay, trying an exact
 * match, then placeholder templates, then line-by-line recursion, then substring fragment
 * replacement. Both tables load on first use and are dropped on RanLanguage.Changed, so they
 * rebuild for the new language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using RanUnityClient.World;
using RanUnityClient.World.CharEffects;
using UnityEngine;

// Localization for code-authored player-facing text.
public static class Tr
{
	public static bool IsThai { get { return RanLanguage.IsThai; } }
	/// <summary>
	/// Falls back to the Thai input when the table has no entry or only an empty one for it.
	/// </summary>
	public static string T(string thai)
	{
		if (string.IsNullOrEmpty(thai) || RanLanguage.IsThai) return thai;
		var d = Map();
		string e; if (d != null && d.TryGetValue(thai, out e) && !string.IsNullOrEmpty(e)) return e;
		return thai;
	}
	/// <summary>
	/// Formats with the invariant culture outside Thai, then the current culture, then the raw Thai
	/// template, and finally returns the template unformatted instead of throwing.
	/// </summary>
	public static string F(string thaiTemplate, params object[] args)
	{
		string t = T(thaiTemplate);
		if (!RanLanguage.IsThai) { try { return string.Format(EnCulture, t, args); } catch (FormatException) { } }
		try { return string.Format(t, args); }
		catch (FormatException) { try { return string.Format(thaiTemplate, args); } catch (FormatException) { return thaiTemplate; } }
	}
	public static string Pick(string thai, string english) { return RanLanguage.IsThai ? thai : english; }
	static Dictionary<string, string> map; static bool hooked;
	static Dictionary<string, string> Map()
	{
		// Subscribes once; the handler only clears the cache so the next lookup reloads it.
		if (!hooked) { hooked = true; RanLanguage.Changed += () => map = null; }
		if (map != null) return map;
		// An empty table is cached even if the resource is missing, so loading is not retried
		// until the language changes.
		map = new Dictionary<string, string>(4096);
		string p = RanLanguage.OverlayPath("uitext");
		var ta = p == null ? null : Resources.Load<TextAsset>(p);
		if (ta != null)
		{
			var root = RanJson.Obj(RanJson.Parse(ta.text));
			if (root != null) foreach (var kv in root) { var v = kv.Value as string; if (v != null && v.Length > 0) map[kv.Key] = v; }
		}
		return map;
	}

	static readonly CultureInfo EnCulture = CultureInfo.InvariantCulture;
	/// <summary>
	/// Matches placeholders such as {0}, {1,5} or {2:N0}; group 1 is the index.
	/// </summary>
	static readonly Regex Hole = new Regex(@"\{(\d+)(?:[,:][^}]*)?\}", RegexOptions.Compiled);
	static Dictionary<string, string> exactServer;
	static List<Template> serverTemplates;
	static List<KeyValuePair<string, string>> serverFragments;
	static bool serverHooked;

	/// <summary>
	/// LiteralLength counts non-placeholder characters and orders matching; Holes is the highest
	/// index plus one.
	/// </summary>
	sealed class Template
	{
		public Regex Pattern;
		public string English;
		public int Holes;
		public int LiteralLength;
	}

	public static string Server(string text) { return Server(text, 0); }

	static string Server(string text, int depth)
	{
		// Text with no character in U+0E00–U+0E7F is returned as is.
		if (string.IsNullOrEmpty(text) || RanLanguage.IsThai || !HasThai(text)) return text;
		EnsureServer();
		string trimmed = text.Trim(), found;
		if (exactServer.TryGetValue(text, out found) || exactServer.TryGetValue(trimmed, out found)) return found;
		// The first matching template wins; a FormatException ends the template search and falls
		// through to the later strategies.
		if (depth < 3)
			foreach (var template in serverTemplates)
			{
				var m = template.Pattern.Match(text);
				if (!m.Success) continue;
				// An index absent from the pattern leaves its group empty, so that argument
				// becomes "".
				var args = new object[template.Holes];
				for (int i = 0; i < template.Holes; i++) args[i] = Arg(m.Groups["h" + i].Value, depth);
				try { return string.Format(CultureInfo.InvariantCulture, template.English, args); }
				catch (FormatException) { break; }
			}
		// Each line is translated on its own one level deeper, keeping a trailing \r so CRLF text
		// survives.
		if (depth < 3 && text.IndexOf('\n') >= 0)
		{
			var lines = text.Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i];
				bool cr = line.EndsWith("\r");
				if (cr) line = line.Substring(0, line.Length - 1);
				lines[i] = Server(line, depth + 1) + (cr ? "\r" : string.Empty);
			}
			return string.Join("\n", lines);
		}
		string output = text;
		// Keys are tried longest first, stopping as soon as no Thai remains.
		foreach (var fragment in serverFragments)
		{
			if (!HasThai(output)) break;
			if (output.IndexOf(fragment.Key, StringComparison.Ordinal) >= 0)
				output = output.Replace(fragment.Key, fragment.Value);
		}
		return output;
	}

	// Names are handled by their dedicated catalogues, not generic phrases.
	static string Arg(string value, int depth)
	{
		if (!HasThai(value)) return value;
		string mapName = RanMapNames.EnglishOf(value);
		if (mapName != null) return mapName;
		string crow = RanLocaleText.CrowName(value);
		if (!string.IsNullOrEmpty(crow) && crow != value) return crow;
		string found;
		if (exactServer.TryGetValue(value, out found)) return found;
		string key = T(value);
		return key != value ? key : Server(value, depth + 1);
	}

	static bool HasThai(string s)
	{
		for (int i = 0; i < s.Length; i++) if (s[i] >= '\u0E00' && s[i] <= '\u0E7F') return true;
		return false;
	}

	static void EnsureServer()
	{
		if (!serverHooked) { serverHooked = true; RanLanguage.Changed += () => { exactServer = null; serverTemplates = null; serverFragments = null; }; }
		if (exactServer != null) return;
		// Tables are assigned before loading, so a missing or unparsable resource leaves them
		// empty rather than null.
		exactServer = new Dictionary<string, string>(1024);
		serverTemplates = new List<Template>(256);
		serverFragments = new List<KeyValuePair<string, string>>(512);
		string path = RanLanguage.OverlayPath("servermsg");
		var text = path == null ? null : Resources.Load<TextAsset>(path);
		if (text == null) return;
		var root = RanJson.Obj(RanJson.Parse(text.text));
		if (root == null) return;
		foreach (var entry in root)
		{
			string en = entry.Value as string;
			if (en == null || en.Length == 0 || entry.Key.Length == 0) continue;
			string th = entry.Key;
			var holes = Hole.Matches(th);
			if (holes.Count == 0)
			{
				string key = th.Replace("{{", "{").Replace("}}", "}");
				string value = en.Replace("{{", "{").Replace("}}", "}");
				exactServer[key] = value;
				// Only keys with at least four non-blank characters become fragments.
				if (key.Trim().Length >= 4) serverFragments.Add(new KeyValuePair<string, string>(key, value));
				continue;
			}

			// For key "X{0}Y{0}" this builds "^X(?<h0>.*?)Y\k<h0>$": literals are escaped, the
			// first use of an index is a lazy group and repeats are backreferences.
			var pattern = new System.Text.StringBuilder("^");
			var seen = new HashSet<int>();
			int literalLength = 0, cursor = 0, maxHole = -1;
			foreach (Match h in holes)
			{
				string literal = th.Substring(cursor, h.Index - cursor)
					.Replace("{{", "{").Replace("}}", "}");
				literalLength += literal.Length;
				pattern.Append(Regex.Escape(literal));
				int id = int.Parse(h.Groups[1].Value);
				maxHole = Math.Max(maxHole, id);
				pattern.Append(seen.Add(id) ? "(?<h" + id + ">.*?)" : "\\k<h" + id + ">");
				cursor = h.Index + h.Length;
			}
			string tail = th.Substring(cursor).Replace("{{", "{").Replace("}}", "}");
			literalLength += tail.Length;
			pattern.Append(Regex.Escape(tail)).Append('$');
			// Entries with under two literal characters, such as "{0}{1}", are skipped.
			if (literalLength < 2) continue;
			try
			{
				serverTemplates.Add(new Template {
					Pattern = new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
					English = en, Holes = maxHole + 1, LiteralLength = literalLength
				});
			}
			catch (ArgumentException) { }
		}
		// Longer literals and keys come first, so more specific entries win over their substrings.
		serverTemplates.Sort((a, b) => b.LiteralLength.CompareTo(a.LiteralLength));
		serverFragments.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
	}
}
