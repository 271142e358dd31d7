/*
 * String utilities for group naming and folder paths: extension methods that fill {{...}}
 * placeholders in templates, a path-segment sanitizer, a directory creator and a masking routine.
 * The placeholder functions are independent and can be chained. The caller sets their order, which
 * matters because a value put in by one step can contain tags that a later step replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalmeNo
{
    public static class Helper
    {
        /// <summary>
        /// Replaces each {{...LOOP...}} tag, keeping the text before and after LOOP around the
        /// number. With loop 2, {{_LOOP}} becomes _2; with a loop of 0 or below, the whole tag is
        /// removed. The match is case-sensitive, so only upper-case LOOP is recognised.
        /// </summary>
        public static string ReplaceLoopTag(this string str, int loop)
        {
            return Regex.Replace(
                str,
                @"(?<loopTag>{{(?<prefix>[^}]*)(?<loop>LOOP)(?<postfix>[^{]*)}})",
                loop <= 0 ? "" : @"${prefix}" + loop + @"${postfix}");
        }

        public static string ReplaceTags(this string str, IDictionary<string, string> dict)
        {
            // Null or empty input, or a null or empty dictionary, returns the string as is.
            // Otherwise each {{KEY}} is replaced in the dictionary's enumeration order, with exact
            // case.
            if (str == null || str.Equals(string.Empty) || dict == null || dict.Count == 0) return str;
            return dict.Aggregate(str, (current, value) => current.Replace("{{" + value.Key + "}}", value.Value));
        }

        public static string ApplyTemplatePlaceholders(string templateValue, bool allowRelativePath, string defaultRelativePath, string[] sanitizedSegments, string folderName)
        {
            if (templateValue == null)
            {
                return string.Empty;
            }

            string result = Regex.Replace(templateValue, @"{{\s*NAME\s*}}", folderName ?? string.Empty, RegexOptions.IgnoreCase);

            if (allowRelativePath)
            {
                // RELATIVEPATH is expanded only when allowed; otherwise the tag stays in the text.
                // With no segments it becomes empty. With segments Sales_Team, Q_Reports and
                // Archive, {{RELATIVEPATH(1)}} keeps the last two, giving Q_Reports_Archive, while
                // a plain {{RELATIVEPATH}} gives defaultRelativePath.
                result = Regex.Replace(result, @"{{\s*RELATIVEPATH(?:\s*\(\s*(\d+)\s*\))?\s*}}", match =>
                {
                    if (sanitizedSegments == null || sanitizedSegments.Length == 0)
                    {
                        return string.Empty;
                    }

                    if (!match.Groups[1].Success)
                    {
                        return defaultRelativePath;
                    }

                    int levels;
                    // A number too large for int fails to parse and falls back to the full default
                    // path.
                    if (!int.TryParse(match.Groups[1].Value, out levels) || levels < 0)
                    {
                        return defaultRelativePath;
                    }

                    int take = Math.Min(sanitizedSegments.Length, levels + 1);
                    int skip = sanitizedSegments.Length - take;
                    return string.Join("_", sanitizedSegments.Skip(skip));
                }, RegexOptions.IgnoreCase);
            }

            return result;
        }

        public static string SanitizePathSegment(string segment)
        {
            if (string.IsNullOrEmpty(segment))
            {
                return string.Empty;
            }

            // Whitespace and hyphens become underscores, so My Docs-A becomes My_Docs_A; null or
            // empty input gives an empty string.
            return Regex.Replace(segment, @"[\s\-]", "_");
        }

        /// <summary>
        /// Expands environment variables such as %TEMP% and creates the directory along with any
        /// missing parents. Any exception is swallowed, so the caller gets no signal of failure.
        /// </summary>
        public static void CreatePathWithWriteAccess(string FilePath)
        {
            try
            {
                String thePath = System.Environment.ExpandEnvironmentVariables(FilePath);
                System.IO.Directory.CreateDirectory(thePath);
            }
            catch
            {
            }
        }


        /// <summary>
        /// When the input is longer than three characters, keeps the first and last character and
        /// masks the rest, so secret gives s****t. Shorter strings are masked completely, and a
        /// null input throws when its Length is read.
        /// </summary>
        public static string MaskAllButLastAndFirst(this string input, char maskingChar = '*')
        {
            if (input.Length > 3)
            {
                const string pattern = @"^(.{1})(.+)(.{1})$";
                var match = Regex.Match(input, pattern);

                var masked = new string(maskingChar, match.Groups[2].Length);

                return $"{match.Groups[1]}{masked}{match.Groups[3]}";
            } else
            {
                return new string(maskingChar, input.Length);
            }            
        }
    }
}
