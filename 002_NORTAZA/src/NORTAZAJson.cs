/*
 * Parses JSON text into dictionaries, lists, doubles, strings, bools and nulls, and escapes
 * strings for writing JSON back out. ParseObject starts a recursive-descent reader. All helpers
 * share one index passed by ref, and each one moves it past what it consumed. ParseValue calls
 * itself for nested members, calls ParseString for keys and strings, and uses a regex for numbers.
 * The typed getters read a parsed object by key and return false, 0 or an empty string instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NORTAZA
{
    /// <summary>
    /// The small JSON surface the bridge files use: one object per file, read by key. Objects
    /// become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, numbers double.
    /// </summary>
    public static class NORTAZAJson
    {
        /// <summary>
        /// Anchored with \G, so a match must begin exactly at the index given to Match and not
        /// further on. It follows JSON's number grammar: an optional minus, no leading zeros, and
        /// an optional fraction and exponent. So "-1.5e3" matches whole, while "+1" and ".5" fail.
        /// </summary>
        private static readonly Regex Number = new Regex(@"\G-?(0|[1-9]\d*)(\.\d+)?([eE][+-]?\d+)?");

        /// <summary>Throws FormatException when the text is not one whole JSON object.</summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            int i = 0;
            // A null text is parsed as empty, which makes ParseValue throw at its end-of-text
            // check, so null never reaches the Length test below. The as-cast turns a top-level
            // array or scalar into null.
            var data = ParseValue(text ?? "", ref i) as Dictionary<string, object>;
            SkipSpace(text, ref i);
            // Trailing text after the object, as in "{}x", leaves i short of the length and is
            // rejected here, as is a top-level value that is not an object.
            if (data == null || i != text.Length)
                throw new FormatException("Not a JSON object");
            return data;
        }

        public static bool GetBool(Dictionary<string, object> data, string key)
        {
            object value;
            // Only a parsed JSON true counts. A missing key, a null, or the string "true" all give
            // false.
            return data.TryGetValue(key, out value) && value is bool && (bool)value;
        }

        /// <summary>0 when the key is missing or not a number.</summary>
        public static double GetNumber(Dictionary<string, object> data, string key)
        {
            object value;
            // ParseValue stores every number as a double, so this test catches every parsed
            // number; an integer such as 3 comes back as 3.0.
            return data.TryGetValue(key, out value) && value is double ? (double)value : 0;
        }

        /// <summary>"" when the key is missing or null.</summary>
        public static string GetString(Dictionary<string, object> data, string key)
        {
            object value;
            // Non-string values are turned into text with the invariant culture, so a bool gives
            // "True" and the number 2.5 gives "2.5" on any machine.
            return data.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>A JSON string literal.</summary>
        public static string Quote(string value)
        {
            var sb = new StringBuilder("\"");
            // A null value is written as the empty literal "".
            foreach (char c in value ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Skips whitespace before checking, so callers need not. On success the index points just
        /// past c.
        /// </summary>
        private static void Expect(string s, ref int i, char c)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length || s[i] != c)
                throw new FormatException("Expected '" + c + "' at " + i);
            i++;
        }

        /// <summary>
        /// Reads one value starting at i, with leading whitespace allowed, and leaves i just past
        /// that value.
        /// </summary>
        private static object ParseValue(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length)
                throw new FormatException("Unexpected end of JSON");
            char c = s[i];
            if (c == '{' || c == '[')
            {
                bool isObject = c == '{';
                // Both containers are created, but only the one that matches the opening bracket
                // is filled and returned, so one loop serves both objects and arrays.
                var obj = new Dictionary<string, object>();
                var list = new List<object>();
                i++;
                SkipSpace(s, ref i);
                // An empty {} or [] closes at once here. Without this check, the loop would try to
                // read a key or value at the closing bracket and throw.
                if (i < s.Length && s[i] == (isObject ? '}' : ']'))
                {
                    i++;
                }
                else
                {
                    // Repeats once per comma. The ++i in the loop condition is always true and
                    // only steps past the comma. A trailing comma, as in [1,], makes the next
                    // ParseValue throw at the bracket.
                    do
                    {
                        if (isObject)
                        {
                            SkipSpace(s, ref i);
                            // Keys must be quoted strings, since ParseString throws on anything
                            // else. A repeated key keeps its last value because the indexer
                            // overwrites.
                            string key = ParseString(s, ref i);
                            Expect(s, ref i, ':');
                            obj[key] = ParseValue(s, ref i);
                        }
                        else list.Add(ParseValue(s, ref i));
                        SkipSpace(s, ref i);
                    } while (i < s.Length && s[i] == ',' && ++i > 0);
                    // Any separator other than a comma ends the loop, and Expect then demands the
                    // matching closer, so [1 2] fails here at the 2.
                    Expect(s, ref i, isObject ? '}' : ']');
                }
                return isObject ? (object)obj : list;
            }
            if (c == '"')
                return ParseString(s, ref i);
            // Literals are matched case-sensitively as a prefix only, so "truex" reads as true and
            // leaves "x" for the caller to reject. Text shorter than the literal never compares
            // equal.
            foreach (var literal in new[] { new KeyValuePair<string, object>("true", true), new KeyValuePair<string, object>("false", false), new KeyValuePair<string, object>("null", null) })
            {
                if (string.CompareOrdinal(s, i, literal.Key, 0, literal.Key.Length) == 0)
                {
                    i += literal.Key.Length;
                    return literal.Value;
                }
            }
            // Anything else must be a number starting exactly at i. At "12.5," the match is "12.5"
            // and i moves on by 4. Parsing with the invariant culture gives 12.5 whatever the
            // machine's decimal separator is.
            Match m = Number.Match(s, i);
            if (!m.Success)
                throw new FormatException("Unexpected character at " + i);
            i += m.Length;
            return double.Parse(m.Value, CultureInfo.InvariantCulture);
        }

        private static string ParseString(string s, ref int i)
        {
            // Must be called with i on the opening quote, and returns with i just past the closing
            // quote.
            if (i >= s.Length || s[i] != '"')
                throw new FormatException("Expected a string at " + i);
            var sb = new StringBuilder();
            for (i++; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"')
                {
                    i++;
                    return sb.ToString();
                }
                // The ++i inside the condition steps past a backslash to its escape letter. A
                // plain character is appended as it is. A backslash at the very end is also
                // appended, and the loop then ends in the unterminated-string error.
                if (c != '\\' || ++i >= s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                // The two strings line up by position: an escape letter's index in the first picks
                // the character at the same index in the second. So \n maps to a newline and \/
                // maps to a slash.
                int at = "\"\\/bfnrt".IndexOf(s[i]);
                if (at >= 0)
                    sb.Append("\"\\/\b\f\n\r\t"[at]);
                else if (s[i] == 'u' && i + 4 < s.Length)
                {
                    sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber));
                    i += 4;
                }
                else
                    throw new FormatException("Bad escape at " + i);
            }
            // Reached when the text ends before a closing quote.
            throw new FormatException("Unterminated string");
        }
    }
}
