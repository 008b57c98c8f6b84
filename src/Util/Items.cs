/*
 * Gathers shared helpers: facts about item drops, a small JSON tree with typed readers, a writer
 * and a parser, logging that renders diagnostics and rate-limits repeats, and cleanup of player
 * names. The parts lean on one another: the static initialiser of Items logs through Log.Debug,
 * and JNode.Parse reports any failure through Log.WarnSeldom, which keeps per-topic state in one
 * locked dictionary. Log writes nothing until Log.Init has supplied a log source, so anything
 * logged before then, including the item-format line if Items is touched first, is dropped without
 * error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ClanWars.I18n;
using UnityEngine;

namespace ClanWars.Util
{
  /// <summary>
  /// Facts about concrete item drops, shared because manifests record what an item means.
  /// </summary>
  public static class Items
  {
    /// <summary>
    /// The newest item format the client accepts: at least 108, raised by every value
    /// of the item version enum.
    /// </summary>
    public static readonly int NewestItemVersion = FindNewestItemVersion();

    private static int FindNewestItemVersion()
    {
      // The floor of 108 holds even if every enum value is smaller; an enum whose largest value is
      // 112 raises the result to 112.
      var newest = 108;
      foreach (var v in Enum.GetValues(typeof(Version.Item)))
        newest = Math.Max(newest, (int)v);
      // Runs once, when Items is first used, and shows only when verbose logging is switched on
      // and Log has been initialised.
      Log.Debug("Item records up to format " + newest.ToString() + " are accepted.");
      return newest;
    }

    /// <summary>The prefab name behind an item, or null if the item has no shared data.</summary>
    public static string PrefabNameOf(ItemDrop.ItemData item)
    {
      // A null item or an item without shared data gives null rather than throwing.
      if (item?.m_shared == null) return null;
      // The drop prefab's name is preferred whenever one is attached.
      if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
      // Without a drop prefab, look the prefab up by its shared data; fall back to the item's own name.
      var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item.m_shared) : null;
      // Without an object database or a matching prefab, the shared data's own name is returned
      // instead.
      return prefab != null ? prefab.name : item.m_shared.m_name;
    }

    /// <summary>Resolve an item prefab by name, falling back to a case-insensitive match.</summary>
    public static GameObject Prefab(string name)
    {
      var db = ObjectDB.instance;
      if (db == null || string.IsNullOrEmpty(name)) return null;
      // The exact lookup comes first; the scan below runs only when it fails.
      var found = db.GetItemPrefab(name);
      if (found != null) return found;
      // Linear scan in list order, so when several prefabs differ only in case, the first one
      // listed wins; null entries are skipped.
      foreach (var obj in db.m_items)
      {
        if (obj != null && string.Equals(obj.name, name, StringComparison.OrdinalIgnoreCase)) return obj;
      }
      return null;
    }

    /// <summary>
    /// Whether an item prefab stacks at all. Quantity decorations on a wager or a payment
    /// only make sense for a stackable item.
    /// </summary>
    public static bool Tradable(GameObject prefab)
    {
      // A prefab without an ItemDrop component, item data or shared data counts as not stackable.
      var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      var shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
      // A maximum stack size of exactly 1 gives false; only values of 2 or more pass.
      return shared != null && shared.m_maxStackSize > 1;
    }

    /// <summary>As Tradable, but for a concrete drop, which carries its own quality.</summary>
    public static bool Tradable(ItemDrop.ItemData item)
      => item?.m_shared != null && item.m_shared.m_maxStackSize > 1 && item.m_quality <= 1
         && (item.m_customData == null || item.m_customData.Count == 0);
  }

  /// <summary>
  /// Minimal JSON model. Every key reads with a default, so unknown or wrongly typed keys
  /// never cause an exception. Unknown keys are ignored rather than thrown on.
  ///
  /// Parse bounds its recursion, so a deeply nested document cannot overflow the stack.
  /// </summary>
  public class JNode
  {
    /// <summary>
    /// The root value parses at depth 0 and each nested value one deeper; passing this limit
    /// throws, and Parse turns that into a null result.
    /// </summary>
    private const int MaxParseDepth = 128;

    /// <summary>
    /// Returned by Items and Properties for nodes of the other kind, so a string node enumerates as
    /// empty instead of yielding null.
    /// </summary>
    private static readonly List<JNode> EmptyList = new List<JNode>();
    private static readonly Dictionary<string, JNode> EmptyObject = new Dictionary<string, JNode>();

    private enum Kind { Object, Array, String, Number, Bool, Null }
    private Kind _kind;
    private Dictionary<string, JNode> _obj;
    private List<JNode> _arr;
    /// <summary>
    /// Parsed numbers keep their literal text, so "1.50" is written back as "1.50" rather than
    /// reformatted.
    /// </summary>
    private string _text;     // strings, and number literals kept verbatim
    private bool _bool;

    public static JNode Object() { return new JNode { _kind = Kind.Object, _obj = new Dictionary<string, JNode>() }; }
    public static JNode Array()  { return new JNode { _kind = Kind.Array, _arr = new List<JNode>() }; }
    /// <summary>
    /// A null string becomes a Null node, so Set(key, (string)null) writes null and never an empty
    /// string.
    /// </summary>
    public static JNode Str(string v) { return v == null ? Null() : new JNode { _kind = Kind.String, _text = v }; }
    public static JNode Num(long v)  { return new JNode { _kind = Kind.Number, _text = v.ToString(CultureInfo.InvariantCulture) }; }
    public static JNode Num(int v)   { return new JNode { _kind = Kind.Number, _text = v.ToString(CultureInfo.InvariantCulture) }; }
    /// <summary>
    /// NaN and infinities have no JSON form and are stored as 0; "R" keeps enough digits to read
    /// the same float back.
    /// </summary>
    public static JNode Num(float v) { return new JNode { _kind = Kind.Number, _text = (float.IsNaN(v) || float.IsInfinity(v) ? 0f : v).ToString("R", CultureInfo.InvariantCulture) }; }
    public static JNode Bool(bool v) { return new JNode { _kind = Kind.Bool, _bool = v }; }
    public static JNode Null()       { return new JNode { _kind = Kind.Null }; }

    /// <summary>
    /// Building throws on the wrong kind, unlike reading, which never does; a repeated key
    /// overwrites the earlier value, a null value becomes a Null node, and returning this lets
    /// calls chain.
    /// </summary>
    public JNode Set(string key, JNode value) { if (_kind != Kind.Object) throw new InvalidOperationException("not an object"); _obj[key] = value ?? Null(); return this; }
    public JNode Set(string key, string value) { return Set(key, Str(value)); }
    public JNode Set(string key, long value)  { return Set(key, Num(value)); }
    public JNode Set(string key, int value)   { return Set(key, Num(value)); }
    public JNode Set(string key, float value) { return Set(key, Num(value)); }
    public JNode Set(string key, bool value)  { return Set(key, Bool(value)); }
    /// <summary>
    /// Same rules for arrays: only array nodes accept Add, and null is stored as a Null node.
    /// </summary>
    public JNode Add(JNode value) { if (_kind != Kind.Array) throw new InvalidOperationException("not an array"); _arr.Add(value ?? Null()); return this; }

    public bool IsObject { get { return _kind == Kind.Object; } }
    public bool IsArray  { get { return _kind == Kind.Array; } }
    public bool IsString { get { return _kind == Kind.String; } }
    public bool IsNumber { get { return _kind == Kind.Number; } }
    public bool IsBoolean { get { return _kind == Kind.Bool; } }
    public System.Collections.Generic.IEnumerable<JNode> Items { get { return _arr ?? EmptyList; } }
    public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, JNode>> Properties { get { return _obj ?? EmptyObject; } }

    /// <summary>
    /// Null for a missing key or a node that is not an object, so callers must check before
    /// dereferencing.
    /// </summary>
    public JNode Get(string key) { return (_kind == Kind.Object && _obj != null && _obj.TryGetValue(key, out var v)) ? v : null; }
    /// <summary>
    /// A missing or non-array value gives a fresh detached empty array; adding to it does not
    /// change this node.
    /// </summary>
    public JNode GetArray(string key) { var v = Get(key); return v != null && v.IsArray ? v : Array(); }

    /// <summary>
    /// Numbers return their literal text and booleans "true" or "false"; null, object and array
    /// nodes return the fallback.
    /// </summary>
    public string AsString(string fallback = "")
    {
      if (_kind == Kind.String) return _text;
      if (_kind == Kind.Number) return _text;
      if (_kind == Kind.Bool) return _bool ? "true" : "false";
      return fallback;
    }

    /// <summary>
    /// Strings are accepted too, so "42" reads as 42; "12.5" and "1e3" fail the integer parse and
    /// give the fallback.
    /// </summary>
    public long AsLong(long fallback = 0)
    {
      if (_kind != Kind.Number && _kind != Kind.String) return fallback;
      return long.TryParse(_text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }

    /// <summary>
    /// The fallback is passed down, so unparsable text also yields it; 3000000000 parses as a long
    /// but is out of range here.
    /// </summary>
    public int AsInt(int fallback = 0)
    {
      var v = AsLong(fallback);
      // Out of range yields the fallback rather than a wrapped value.
      return v < int.MinValue || v > int.MaxValue ? fallback : (int)v;
    }

    /// <summary>
    /// Like AsLong, but accepts decimals and exponents such as "2.5e3".
    /// </summary>
    public float AsFloat(float fallback = 0)
    {
      if (_kind != Kind.Number && _kind != Kind.String) return fallback;
      return float.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }

    /// <summary>Accepts true/false and integers, as booleans, numbers or strings.</summary>
    public bool AsBool(bool fallback = false)
    {
      // A number node goes through AsLong with fallback 0, so "2.5" reads as false and "3" as
      // true; a string takes bool.TryParse first ("True" is accepted), then an integer ("0" is
      // false), and "yes" gives the fallback.
      if (_kind == Kind.Bool) return _bool;
      if (_kind == Kind.Number) return AsLong() != 0;
      if (_kind == Kind.String) { if (bool.TryParse(_text, out var b)) return b; if (long.TryParse(_text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return v != 0; }
      return fallback;
    }

    /// <summary>
    /// Keyed readers give the fallback both for a missing key and for a value that does not
    /// convert.
    /// </summary>
    public string Str(string key, string fallback = "") { var v = Get(key); return v != null ? v.AsString(fallback) : fallback; }
    public long Long(string key, long fallback = 0)     { var v = Get(key); return v != null ? v.AsLong(fallback) : fallback; }
    public int Int(string key, int fallback = 0)        { var v = Get(key); return v != null ? v.AsInt(fallback) : fallback; }
    public float Float(string key, float fallback = 0f) { var v = Get(key); return v != null ? v.AsFloat(fallback) : fallback; }
    public bool Bool(string key, bool fallback = false) { var v = Get(key); return v != null ? v.AsBool(fallback) : fallback; }

    /// <summary>
    /// Pretty output puts each member on its own line with two spaces per nesting level; compact
    /// output has no whitespace at all.
    /// </summary>
    public string ToJson(bool pretty = false)
    {
      var sb = new System.Text.StringBuilder(256);
      Write(sb, pretty, 0);
      return sb.ToString();
    }

    private void Write(System.Text.StringBuilder sb, bool pretty, int depth)
    {
      switch (_kind)
      {
        case Kind.Null:   sb.Append("null"); break;
        case Kind.Bool:   sb.Append(_bool ? "true" : "false"); break;
        // Writes the stored text unchanged, whether it came from a Num builder or a parsed
        // literal.
        case Kind.Number: sb.Append(_text); break;  // already a valid JSON number
        case Kind.String: WriteString(sb, _text); break;
        case Kind.Array:
          // Empty containers stay on one line even in pretty mode.
          if (_arr.Count == 0) { sb.Append("[]"); break; }
          sb.Append('[');
          for (var i = 0; i < _arr.Count; i++)
          {
            if (i > 0) sb.Append(',');
            NewLine(sb, pretty, depth + 1);
            _arr[i].Write(sb, pretty, depth + 1);
          }
          // The closing bracket goes back to the parent's indentation.
          NewLine(sb, pretty, depth);
          sb.Append(']');
          break;
        case Kind.Object:
          if (_obj.Count == 0) { sb.Append("{}"); break; }
          sb.Append('{');
          var first = true;
          // Keys are written in the dictionary's enumeration order.
          foreach (var kv in _obj)
          {
            if (!first) sb.Append(',');
            first = false;
            NewLine(sb, pretty, depth + 1);
            WriteString(sb, kv.Key);
            sb.Append(':');
            if (pretty) sb.Append(' ');
            kv.Value.Write(sb, pretty, depth + 1);
          }
          NewLine(sb, pretty, depth);
          sb.Append('}');
          break;
      }
    }

    private static void NewLine(System.Text.StringBuilder sb, bool pretty, int depth)
    {
      // Compact mode adds nothing, which keeps ToJson() on a single line.
      if (!pretty) return;
      sb.Append('\n');
      sb.Append(' ', depth * 2);
    }

    private static void WriteString(System.Text.StringBuilder sb, string s)
    {
      sb.Append('"');
      // A null string is written as "" rather than null.
      if (s != null)
        foreach (var c in s)
        {
          switch (c)
          {
            case '"': sb.Append("\\\""); break;
            case '\\': sb.Append("\\\\"); break;
            case '\n': sb.Append("\\n"); break;
            case '\r': sb.Append("\\r"); break;
            case '\t': sb.Append("\\t"); break;
            case '\b': sb.Append("\\b"); break;
            case '\f': sb.Append("\\f"); break;
            default:
              // Other control characters become lowercase four-digit escapes; '/' and all
              // non-ASCII characters are written as they are.
              if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
              else sb.Append(c);
              break;
          }
        }
      sb.Append('"');
    }

    // -------- parsing --------

    /// <summary>Parses a JSON document; returns null if malformed. Never throws.</summary>
    public static JNode Parse(string json)
    {
      // Null or empty input returns null without logging a warning.
      if (string.IsNullOrEmpty(json)) return null;
      try
      {
        var i = 0;
        var root = ParseValue(json, ref i, 0);
        SkipWhite(json, ref i);
        // Text after the root value is rejected, so "{} x" returns null, while trailing whitespace
        // is allowed.
        return i < json.Length ? throw new FormatException("unexpected text after the value at " + i) : root;
      }
      catch (Exception ex)
      {
        // Rate-limited so a malformed document read repeatedly does not flood the log.
        Log.WarnSeldom(
          "json",
          I18n.LocalizationRuntime.Diagnostic(
            "diagnostic.json.parse_failed",
            new Dictionary<string, string> { ["detail"] = ex.Message }),
          TimeSpan.FromMinutes(1));
        return null;
      }
    }

    private static JNode ParseValue(string s, ref int i, int depth)
    {
      // Checked before anything is read, so the depth limit applies to scalars and containers
      // alike.
      if (depth > MaxParseDepth) throw new FormatException("JSON is nested too deeply");
      SkipWhite(s, ref i);
      if (i >= s.Length) throw new FormatException("unexpected end of input");
      var c = s[i];
      if (c == '{') return ParseObject(s, ref i, depth);
      if (c == '[') return ParseArray(s, ref i, depth);
      if (c == '"') return Str(ParseString(s, ref i));
      if (c == 't') { Expect(s, ref i, "true"); return Bool(true); }
      if (c == 'f') { Expect(s, ref i, "false"); return Bool(false); }
      if (c == 'n') { Expect(s, ref i, "null"); return Null(); }

      // NaN/Infinity are not valid JSON, but are accepted and read as 0.
      if (c == 'N') { Expect(s, ref i, "NaN"); return Num(0); }
      if (c == 'I') { Expect(s, ref i, "Infinity"); return Num(0); }
      // Anything unrecognised falls through to ParseNumber, which throws when no number starts
      // here.
      return ParseNumber(s, ref i);
    }

    private static JNode ParseObject(string s, ref int i, int depth)
    {
      // Entered with i on the opening brace; the brace is consumed here.
      var o = Object(); i++;  // {
      SkipWhite(s, ref i);
      if (i < s.Length && s[i] == '}') { i++; return o; }
      while (i < s.Length)
      {
        SkipWhite(s, ref i);
        // Keys must be quoted strings, so a trailing comma as in {"a":1,} throws at the closing
        // brace.
        var key = ParseString(s, ref i);
        SkipWhite(s, ref i);
        if (i >= s.Length || s[i] != ':') throw new FormatException("expected ':'");
        i++;
        // A key repeated in one object keeps its last value.
        o._obj[key] = ParseValue(s, ref i, depth + 1);
        SkipWhite(s, ref i);
        // Input ending after a value leaves the loop and reports an unterminated object.
        if (i >= s.Length) break;
        if (s[i] == ',') { i++; continue; }
        if (s[i] == '}') { i++; return o; }
        throw new FormatException("expected ',' or '}'");
      }
      throw new FormatException("unterminated object");
    }

    private static JNode ParseArray(string s, ref int i, int depth)
    {
      var a = Array(); i++;  // [
      SkipWhite(s, ref i);
      if (i < s.Length && s[i] == ']') { i++; return a; }
      while (i < s.Length)
      {
        // A trailing comma as in [1,] reaches ParseValue at ']' and fails there as a missing
        // number.
        a._arr.Add(ParseValue(s, ref i, depth + 1));
        SkipWhite(s, ref i);
        if (i >= s.Length) break;
        if (s[i] == ',') { i++; continue; }
        if (s[i] == ']') { i++; return a; }
        throw new FormatException("expected ',' or ']'");
      }
      throw new FormatException("unterminated array");
    }

    private static string ParseString(string s, ref int i)
    {
      // Expects i on the opening quote and returns the text with escapes resolved.
      if (s[i] != '"') throw new FormatException("expected string");
      i++;
      var sb = new System.Text.StringBuilder();
      while (i < s.Length)
      {
        var c = s[i++];
        if (c == '"') return sb.ToString();
        if (c != '\\') { sb.Append(c); continue; }
        // A backslash as the last character ends in the unterminated-string error.
        if (i >= s.Length) break;
        switch (c = s[i++])
        {
          case '"':  sb.Append('"'); break;
          case '\\': sb.Append('\\'); break;
          case '/':  sb.Append('/'); break;
          case 'n':  sb.Append('\n'); break;
          case 'r':  sb.Append('\r'); break;
          case 't':  sb.Append('\t'); break;
          case 'b':  sb.Append('\b'); break;
          case 'f':  sb.Append('\f'); break;
          case 'u':
            if (i + 4 > s.Length) throw new FormatException("bad \\u escape");
            // Non-hex digits make Convert throw, which Parse catches; each escape yields one
            // UTF-16 unit, so a surrogate pair arrives as two escapes.
            sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
            i += 4;
            break;
          // An unknown escape keeps just the character after the backslash, so "\q" reads as "q".
          default: sb.Append(c); break;
        }
      }
      throw new FormatException("unterminated string");
    }

    private static JNode ParseNumber(string s, ref int i)
    {
      // Read as 0, like NaN and Infinity in ParseValue.
      if (string.CompareOrdinal(s, i, "-Infinity", 0, 9) == 0) { i += 9; return Num(0); }
      var start = i;
      if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
      while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '-' || s[i] == '+')) i++;
      if (i == start) throw new FormatException("expected number at " + start);
      var literal = s.Substring(start, i - start);
      return double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
        ? new JNode { _kind = Kind.Number, _text = literal }
        : throw new FormatException("not a number: " + literal);
    }

    private static void Expect(string s, ref int i, string literal)
    {
      // Case-sensitive exact match, so "True" or "nul" throws.
      if (i + literal.Length > s.Length || s.Substring(i, literal.Length) != literal) throw new FormatException("expected " + literal);
      i += literal.Length;
    }

    private static void SkipWhite(string s, ref int i)
    {
      while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
    }
  }

  /// <summary>
  /// Logging with rendered diagnostics, plus rate-limited warnings and errors.
  /// </summary>
  public static class Log
  {
    /// <summary>
    /// Null until Init runs; until then every write is dropped.
    /// </summary>
    private static BepInEx.Logging.ManualLogSource _log;
    /// <summary>
    /// Maps each topic to the time it was last written and how many calls were swallowed since
    /// then.
    /// </summary>
    private static readonly Dictionary<string, KeyValuePair<DateTime, int>> Seldom =
      new Dictionary<string, KeyValuePair<DateTime, int>>();

    public static void Init(BepInEx.Logging.ManualLogSource log)
    {
      _log = log;
      // A restart in an already-running process must be able to log the same topics again.
      lock (Seldom) Seldom.Clear();
    }

    public static void Info(string msg) => _log?.LogInfo(I18n.LocalizationRuntime.RenderDiagnostic(msg));
    public static void Warn(string msg) => _log?.LogWarning(I18n.LocalizationRuntime.RenderDiagnostic(msg));
    public static void Error(string msg) => _log?.LogError(I18n.LocalizationRuntime.RenderDiagnostic(msg));

    public static void Debug(string msg)
    {
      // A missing setting counts as off.
      if (ModConfig.VerboseLogging?.Value == true)
        _log?.LogInfo("[dbg] " + I18n.LocalizationRuntime.RenderDiagnostic(msg));
    }

    /// <summary>Logs <paramref name="msg"/> at most once per <paramref name="every"/> per topic,
    /// and says how many repeats were swallowed so a flood stays visible without being one.</summary>
    public static void WarnSeldom(string topic, string msg, TimeSpan every) => Seldomly(topic, msg, every, Warn);

    /// <inheritdoc cref="WarnSeldom(string, string, TimeSpan)"/>
    public static void ErrorSeldom(string topic, string msg, TimeSpan every) => Seldomly(topic, msg, every, Error);

    /// <summary>
    /// With every = 1 minute: written at 0 s, swallowed at 10 s and 20 s (count 2), then at 70 s
    /// written with a note of 2 repeats and the count reset to 0.
    /// </summary>
    private static void Seldomly(string topic, string msg, TimeSpan every, Action<string> tell)
    {
      var now = DateTime.UtcNow;
      int swallowed;

      lock (Seldom)
      {
        // Swallowed calls keep the old time, so the window runs from the last write, not from the
        // latest call.
        if (Seldom.TryGetValue(topic, out var last) && now - last.Key < every)
        {
          Seldom[topic] = new KeyValuePair<DateTime, int>(last.Key, last.Value + 1);
          return;
        }
        // For a first-time topic TryGetValue leaves last at its default, so swallowed is 0 and no
        // note is added.
        swallowed = last.Value;
        Seldom[topic] = new KeyValuePair<DateTime, int>(now, 0);
      }

      // Rendering and writing happen after the lock is released; only the dictionary update runs
      // under it.
      var rendered = I18n.LocalizationRuntime.RenderDiagnostic(msg);
      // If localisation is not ready, the count is left out and only the message appears.
      if (swallowed > 0 && I18n.LocalizationRuntime.Ready)
        rendered = I18n.LocalizationRuntime.Diagnostic("diagnostic.log.suppressed", new Dictionary<string, string>
        {
          ["message"] = rendered,
          ["count"] = swallowed.ToString(CultureInfo.InvariantCulture)
        });

      tell(rendered);
    }
  }

  /// <summary>
  /// Helpers for showing player names safely.
  /// </summary>
  public static class Names
  {
    /// <summary>Renders a name in upper case.</summary>
    public static string Caps(this string name)
    {
      // Null and empty pass through unchanged, so null stays null, unlike Plain.
      return string.IsNullOrEmpty(name) ? name : name.ToUpperInvariant();
    }

    public static string Plain(string name)
    {
      if (string.IsNullOrEmpty(name)) return "";
      var sb = new System.Text.StringBuilder(name.Length);
      foreach (var c in name)
      {
        // Only the angle brackets are dropped, so " <b>Al</b>\n" becomes "bAl/b" after the trim.
        if (c == '<' || c == '>') continue;          // no tags in a rich-text label
        // Removes newline, tab and every other character that char.IsControl reports.
        if (char.IsControl(c)) continue;             // the delimiter & friends
        sb.Append(c);
      }
      // Trimming follows the stripping, so spaces that were next to removed characters at either
      // end go too.
      return sb.ToString().Trim();
    }
  }
}
