/*
 * Maps a file extension to a language, the language to its line-comment marker and display name,
 * and splits a source line at that marker. A lookup goes through Extension2Language, then uses the
 * Language value as an index into Language2CommentType or Language2DisplayName. GetDisplayName
 * reads the marker from the Description attribute, and IsValidComment uses it to cut a line into
 * indentation, leading text and comment text. Both arrays hold one entry per Language member in
 * declaration order, so adding or reordering a member means editing both arrays at the same place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Garberia.Comment2GPT.GptVS
{
    /// <summary>
    /// The numbers index the arrays of LanguageData.
    /// </summary>
    public enum Language
    {
        /// <summary>
        /// CSharp is 0 and each later member is one more, up to FSharp at 10, matching the 11
        /// entries of each array in LanguageData.
        /// </summary>
        CSharp,
        C,
        Cpp,
        Java,
        JavaScript,
        TypeScript,
        Python,
        PowerShell,
        Sql,
        VisualBasic,
        FSharp,
    }

    public enum CommentType
    {
        /// <summary>
        /// GetDisplayName finds these texts by reflection, so a member without a Description makes
        /// it throw a null reference.
        /// </summary>
        [Description("//")] DoubleSlash,
        [Description("#")] Hash,
        [Description("--")] DoubleDash,
        [Description("'")] Apostrophe,
    }

    public static class CommentTypeExtensions
    {
        /// <summary>
        /// The comment marker written in the source.
        /// </summary>
        public static string GetDisplayName(this CommentType commentType)
        {
            // The value's name leads to its field; DoubleSlash gives "//".
            return typeof(CommentType).GetField(commentType.ToString()).GetCustomAttribute<DescriptionAttribute>().Description;
        }
    }

    public static class LanguageData
    {
        /// <summary>
        /// Keys match without regard to case, so ".CS" finds CSharp; ".h" counts as C++, not C.
        /// </summary>
        public static readonly Dictionary<string, Language> Extension2Language = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase)
        {
            { ".cs", Language.CSharp },
            { ".c", Language.C },
            { ".h", Language.Cpp },
            { ".cpp", Language.Cpp },
            { ".hpp", Language.Cpp },
            { ".java", Language.Java },
            { ".js", Language.JavaScript },
            { ".ts", Language.TypeScript },
            { ".py", Language.Python },
            { ".ps1", Language.PowerShell },
            { ".sql", Language.Sql },
            { ".vb", Language.VisualBasic },
            { ".fs", Language.FSharp },
        };

        /// <summary>
        /// Indexed by (int)Language: Python (6) and PowerShell (7) take Hash, Sql (8) DoubleDash,
        /// VisualBasic (9) Apostrophe, and the rest DoubleSlash.
        /// </summary>
        public static readonly CommentType[] Language2CommentType =
        {
            CommentType.DoubleSlash, CommentType.DoubleSlash, CommentType.DoubleSlash, CommentType.DoubleSlash,
            CommentType.DoubleSlash, CommentType.DoubleSlash, CommentType.Hash, CommentType.Hash,
            CommentType.DoubleDash, CommentType.Apostrophe, CommentType.DoubleSlash,
        };

        /// <summary>
        /// Same index order as Language2CommentType; (int)Language.Cpp, which is 2, gives "C++".
        /// </summary>
        public static readonly string[] Language2DisplayName =
        {
            "C#", "C", "C++", "Java", "JavaScript", "TypeScript", "Python", "PowerShell", "SQL", "Visual Basic", "F#",
        };
    }

    public static class CommentHelper
    {
        /// <summary>
        /// False when the line holds no comment of this type. Otherwise contents is the comment's
        /// text without the marker, leadingText what stands before the marker.
        /// </summary>
        public static bool IsValidComment(CommentType commentType, string line, out string? contents, out string? leadingText, out string? leadingWhitespaceAndCommentType, out string? leadingWhitespace)
        {
            var marker = commentType.GetDisplayName();
            // Only the first occurrence counts: for "x = 1; // a // b" the comment text is "a //
            // b".
            var index = line.IndexOf(marker, StringComparison.Ordinal);
            if (index < 0)
            {
                // Out parameters must all be assigned before returning, so a miss sets all four to
                // null.
                contents = leadingText = leadingWhitespaceAndCommentType = leadingWhitespace = null;
                return false;
            }

            leadingText = line.Substring(0, index);
            // Keeps only the whitespace at the start of leadingText: for "    int x; " before the
            // marker, leadingWhitespace is four spaces.
            leadingWhitespace = leadingText.Substring(0, leadingText.Length - leadingText.TrimStart().Length);
            leadingWhitespaceAndCommentType = leadingWhitespace + marker;
            // Both ends are trimmed: "//  chat: hi " gives "chat: hi".
            contents = line.Substring(index + marker.Length).Trim();
            return true;
        }
    }
}
