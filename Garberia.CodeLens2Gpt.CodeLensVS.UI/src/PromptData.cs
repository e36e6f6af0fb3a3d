/*
 * Stores the saved prompts as one CSV text in VSSettings and reads them back as rows of three
 * fields: label, kind and prompt text. Save quotes each field only where needed and joins the rows
 * with CRLF. GetRows parses that text with a small state machine and keeps only the rows that have
 * exactly three fields.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garberia.UnityCodeAssist.ProjectData;

namespace Garberia.CodeLens2Gpt.CodeLensVS.UI
{
    /// <summary>
    /// One saved prompt as the Edit Prompts window shows it: title, kind and prompt.
    /// </summary>
    public class PromptListViewData
    {
        public string Col1 { get; set; }
        public string Col2 { get; set; }
        public string Col3 { get; set; }

        public PromptListViewData(string col1, string col2, string col3)
        {
            Col1 = col1;
            Col2 = col2;
            Col3 = col3;
        }
    }

    /// <summary>
    /// The saved prompts, kept in VSSettings as CSV: one row a prompt, fields quoted when they
    /// hold a comma, a quote or a line break.
    /// </summary>
    public class PromptData
    {
        public string Save(IEnumerable items)
        {
            // Items that are not PromptListViewData are skipped; the CSV is both stored and
            // returned.
            var csv = string.Join("\r\n", items.OfType<PromptListViewData>().Select(r => string.Join(",", Quote(r.Col1), Quote(r.Col2), Quote(r.Col3))));
            VSSettings.Instance.CodeLens2GptPrompts = csv;
            return csv;
        }

        public IEnumerable<PromptListViewData> GetRows()
        {
            // A null setting reads as empty text; rows with more or fewer than three fields are
            // dropped, such as the one-field row that a trailing line break leaves.
            return Parse(VSSettings.Instance.CodeLens2GptPrompts ?? string.Empty)
                .Where(fields => fields.Count == 3)
                .Select(fields => new PromptListViewData(fields[0], fields[1], fields[2]))
                .ToList();
        }

        static string Quote(string field)
        {
            field ??= string.Empty;
            // For example, the field a,"b is written as "a,""b", while text with none of these
            // characters is written unquoted.
            return field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        static List<List<string>> Parse(string csv)
        {
            var rows = new List<List<string>>();
            // Empty text gives no rows at all, rather than one row holding a single empty field.
            if (csv.Length == 0)
                return rows;

            var row = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < csv.Length; i++)
            {
                var c = csv[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote adds one quote and a single quote ends the
                    // quoting; commas and line breaks are kept as text.
                    if (c != '"')
                        field.Append(c);
                    else if (i + 1 < csv.Length && csv[i + 1] == '"')
                        field.Append(csv[++i]);
                    else
                        quoted = false;
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\r' || c == '\n')
                {
                    // CRLF counts as one break, and a lone CR or LF also ends the row.
                    if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n')
                        i++;
                    row.Add(field.ToString());
                    field.Clear();
                    rows.Add(row);
                    row = new List<string>();
                }
                else
                    field.Append(c);
            }
            // The last row is added even when the text ends with a line break.
            row.Add(field.ToString());
            rows.Add(row);
            return rows;
        }
    }
}
