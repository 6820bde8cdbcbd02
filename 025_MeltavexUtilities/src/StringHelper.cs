/*
 * Normalizes, compares, escapes and parses strings. Both escaping schemes share one private
 * EncodeString loop that keeps characters passing a whitelist test and transforms the rest. URL
 * escaping looks characters up in a fixed percent-code table, while disk escaping writes
 * caret-delimited UTF-8 hex that DecodeString reads back. CloseEnough chains fuzzy tests: exact
 * equality, then prefix, then Soundex, then edit distance, each on trimmed, upper-cased text. The
 * static constructor fills the lookup tables before any member runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Meltavex.Utilities
{
    public static class StringHelper
    {
        /// <summary>
        /// Each listed character maps to its percent-escape, and EncodeForURL leaves characters
        /// absent from the map unchanged.
        /// </summary>
        private static readonly Dictionary<char, string> _urlEncodingMap;
        private static readonly HashSet<char> PATH_CHARS;
        private static readonly HashSet<char> URI_CHARS;

        private delegate string CharTransform(char c);

        static StringHelper()
        {
            _urlEncodingMap = new Dictionary<char, string>
                                  {
                                      {';', "%3B"},
                                      {'?', "%3F"},
                                      {'/', "%2F"},
                                      {':', "%3A"},
                                      {'#', "%23"},
                                      {'&', "%26"},
                                      {'=', "%3D"},
                                      {'+', "%2B"},
                                      {'$', "%24"},
                                      {',', "%2C"},
                                      {' ', "%20"},
                                      {'%', "%25"},
                                      {'<', "%3C"},
                                      {'>', "%3E"},
                                      {'~', "%7E"}
                                  };
            // These are the characters the platform forbids in file names; EncodeForDiskIO escapes
            // these and the caret.
            PATH_CHARS = new HashSet<char>(Path.GetInvalidFileNameChars());
            URI_CHARS = new HashSet<char>(new[] { '[', ']', '%', '_' });
        }


        /// <summary>
        /// Compares case-insensitively after trimming and treats null as empty, so two blank
        /// strings give false rather than a match.
        /// </summary>
        public static bool ExactMatchNotEmpty(string a, string b)
        {
            a = (a ?? "").Trim().ToUpper();
            b = (b ?? "").Trim().ToUpper();
            if ((a == b) && !String.IsNullOrWhiteSpace(a))
                return true;
            return false;
        }

        public static bool CloseEnough(string a, string b, int maxDiffs, ref bool matchesExactly)
        {
            matchesExactly = false;
            a = (a ?? "").Trim().ToUpper();
            b = (b ?? "").Trim().ToUpper();
            // A match after normalizing, including when both strings are empty, sets
            // matchesExactly, e.g. " smith" and "SMITH".
            if (a == b)
                return matchesExactly = true;
            // From here on, an empty side fails at once, so the Soundex step never receives an
            // empty string.
            if ((a.Length > 0) && (b.Length > 0))
            {
                if (a.StartsWith(b))    // one of the strings is contained in the other
                    return true;
                if (b.StartsWith(a)) // one of the strings is contained in the other
                    return true;
            }   
            else // one of the strings is empty
                return false;
            // Here the two strings share a four-character phonetic code, e.g. SMITH and SMYTHE
            // both give S530.
            if (GetSoundexCode(a) == GetSoundexCode(b))
                return true;

            // Edit distance counts only when both strings are longer than maxDiffs, and it must be
            // strictly below maxDiffs. With maxDiffs 2, PARKER and BARKER have Soundex codes P626
            // and B626, but their distance is 1, so they match.
            if(a.Length > maxDiffs && b.Length > maxDiffs)
                if(StringDifference(a,b) < maxDiffs) return true;

            return false;
        }

        public static string EncodeForDiskIO(string s)
        {
            // For example, "a?b" becomes "a^3F^b".
            var encoded = EncodeString(s, PATH_CHARS);
            // A leading or trailing dot becomes ^2E^, the caret code for '.', so the result never
            // starts or ends with a bare dot.
            if (encoded.StartsWith("."))
                encoded = "^2E^" + encoded.Substring(1);
            if (encoded.EndsWith("."))
                encoded = encoded.Substring(0, encoded.Length - 1) + "^2E^";
            return encoded;
        }
        
        public static string EncodeForURL(string s)
        {
            return EncodeString(s, _urlEncodingMap);
        }

        public static string EncodeString(string s, Dictionary<char, string> encodingMap)
        {
            // Characters not in the map are kept and mapped ones are replaced, e.g. "a b" with the
            // URL map gives "a%20b".
            return EncodeString(s, (c) => !encodingMap.ContainsKey(c), (c) => encodingMap[c]);
        }

        public static string EncodeString(string s, HashSet<char> badChars)
        {
            // The caret is escaped as well, so every caret in the output belongs to an escape and
            // DecodeString can find the escapes unambiguously.
            return EncodeString(s, (c) => !badChars.Contains(c) && c != '^', (c) => EncodeChar(c));
        }

        public static string DecodeString(string s)
        {
            // The lazy pattern takes the shortest ^...^ run, and its hex body is read as a number
            // and cast to a char, so ^3F^ gives '?'.
            return UTF8_ESCAPE_MATCHER.Replace(s, (match) => Convert.ToChar(Convert.ToUInt32(match.Value.Trim('^'), 16)).ToString());
        }



        private static readonly UTF8Encoding UTF8 = new UTF8Encoding();
        private static readonly Regex UTF8_ESCAPE_MATCHER = new Regex(@"\^.*?\^");


        public static string JoinIgnoringNullsAndWhiteSpace(string seperator, params string[] strings)
        {
            // With separator "-" and inputs "a", null, " " and "b", the result is "a-b".
            return string.Join(seperator, strings.Where((str) => !string.IsNullOrWhiteSpace(str)));
        }

        /// <summary>
        /// Returns null for null or non-numeric text and for values outside the int range, since
        /// TryParse rejects all of these.
        /// </summary>
        public static int? ParseToNullableInt(string s)
        {
            int i;
            if (!int.TryParse(s, out i))
                return null;
            return i;
        }
         public static long? ParseToNullableLong(string s)
        {
            long i;
            if (!long.TryParse(s, out i))
                return null;
            return i;
        }

        private static string EncodeString(string s, Predicate<char> whiteListTest, CharTransform transform)
        {
            var sb = new StringBuilder();
            // Null or empty input gives an empty string, not null.
            if (!String.IsNullOrEmpty(s))
            {
                foreach (var c in s)
                {
                    if (whiteListTest(c))
                        sb.Append(c);
                    else
                        sb.Append(transform(c));
                }
            }
            return sb.ToString();
        }

        private static string EncodeChar(char c)
        {
            var result = UTF8.GetBytes(new [] { c });
            // BitConverter writes each byte as a hex pair and joins the pairs with hyphens. So '?'
            // gives ^3F^, and a two-byte UTF-8 character gives two hyphen-joined pairs between
            // carets.
            return string.Format("{0}{1}{0}", '^', BitConverter.ToString(result));
        }


        public static DateTime? DateFromString(string s)
        {
            // Accepts only these two exact layouts: eight digits for a date alone, or fourteen
            // digits for a date with a time. The null provider means the current culture's rules
            // apply.
            var formats = new[] { "yyyyMMdd", "yyyyMMddHHmmss", };
            var r = new DateTime();

            if (DateTime.TryParseExact(s, formats,null, System.Globalization.DateTimeStyles.None, out r ))
                return r;
            return null;
        }

        public static decimal? MoneyFromString(string s, int decimalPlaces)
        {
            // Inserts a decimal point decimalPlaces from the right, so "12345" with 2 gives
            // "123.45", parsed with invariant culture as 123.45. s must be non-null and at least
            // decimalPlaces long, because the Substring calls need a non-negative split point.
            var intPartLength = s.Length - decimalPlaces;
            var value = 0M;
            var intPart = s.Substring(0, intPartLength);
            var decPart = s.Substring(intPartLength);

            if (Decimal.TryParse($"{intPart}.{decPart}", System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value))
                return value;
            return null;
        }


        /// <summary>
        /// Keeps the first character as it is, then appends digit codes for later letters. Vowels,
        /// H, W, non-letters and any code equal to the last appended character are skipped. Padding
        /// with zeros and cutting to four characters fixes the length. The input must be non-empty.
        /// </summary>
        private static string GetSoundexCode(string text)
        {
            text = text.ToUpper();
            StringBuilder soundexResult = new StringBuilder();
            int textLength = text.Length;
            soundexResult.Append(text.Substring(0, 1));
            for (int i = 1; i < textLength; i++)
            {
                String newCode = GetSoundexLetter(text.Substring(i, 1));
                if (!newCode.Equals(soundexResult.ToString().Substring(soundexResult.Length - 1)) && !newCode.Equals("A") &&
                    !newCode.Equals("S") && !newCode.Equals(" "))
                {
                    soundexResult.Append(newCode);
                }
            }
            soundexResult.Append("0000");

            return (soundexResult.ToString().Substring(0, 4));
        }

        private static String GetSoundexLetter(string letter)
        {

            // "A" marks vowels and "S" marks H and W, and the caller drops both; any other input
            // yields a space, which is also dropped.
            switch (letter)
            {
                case "A":
                case "E":
                case "I":
                case "O":
                case "U":
                case "Y":
                    return "A";
                case "H":
                case "W":
                    return "S";
                case "B":
                case "F":
                case "P":
                case "V":
                    return "1";
                case "C":
                case "G":
                case "J":
                case "K":
                case "Q":
                case "S":
                case "X":
                case "Z":
                    return "2";
                case "D":
                case "T":
                    return "3";
                case "L":
                    return "4";
                case "M":
                case "N":
                    return "5";
                case "R":
                    return "6";
            }

            return " ";
        }

        /// <summary>
        /// Computes the Levenshtein edit distance between the letter-and-digit-only, upper-cased
        /// forms: KITTEN and SITTING give 3, and "a-b" and "AB" give 0.
        /// </summary>
        public static int StringDifference(string a, string b)
        {
            if (a == null)
                a = "";
            if (b == null)
                b = "";

            var source = cleanString(a);
            var target = cleanString(b);
            int n = source.Length;
            int m = target.Length;
            var distance = new int[n+1,m+1];

            // Step 1
            for(int i=0;i<n+1;i++)
            {
                // The first column and row hold a prefix's cost against empty text, which is its
                // length in deletions or insertions.
                distance[i,0] = i;
            }
            for (int j = 0; j < m + 1; j++)
            {
                distance[0,j] = j;
            }

            for(int i = 1; i < n+1;i++)
            {
                for(int j = 1;j < m+1; j++)
                {
                    // Cell [i,j] takes the cheapest of a deletion, an insertion or a diagonal
                    // step, and the diagonal step costs nothing when the characters agree.
                    int above = distance[i-1,j] + 1;
                    int left = distance[i,j-1] + 1;
                    int indicator;
                    if(source[i-1] == target[j-1]) indicator = 
                        distance[i-1, j-1];
                    else
                        indicator = distance[i-1,j-1] + 1;
                
                    distance[i,j] = 
                        above < left ? (above < indicator ? above : indicator) : (left < indicator ? left : indicator);
                }
            }

            return distance[n,m];
        }

        private static string cleanString(string s)
        {
            // Keeps only letters and digits, upper-cased, in their original order.
            char[] result = new char[s.Length];
            int found = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (Char.IsLetterOrDigit(s, i))
                    result[found++] = Char.ToUpper(s[i]);
            }
            return new string(result, 0, found);
        }
    }
}
