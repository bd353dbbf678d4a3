// Stand-in for Microsoft SQL Server: turns the T-SQL that the project sends into PostgreSQL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class TSql
    {
        private static readonly string[] TypeNames = { "int", "bigint", "varchar", "nvarchar", "char", "nchar", "decimal", "numeric", "datetime", "text" };

        /// <summary>
        /// Splits a batch into its statements at the semicolons outside literals, leaving out comments.
        /// </summary>
        public static List<string> Statements(string batch)
        {
            var statements = new List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < batch.Length; i++)
            {
                char c = batch[i];
                if (c == '\'')
                {
                    int end = batch.IndexOf('\'', i + 1);
                    while (end >= 0 && end + 1 < batch.Length && batch[end + 1] == '\'')
                    {
                        end = batch.IndexOf('\'', end + 2);
                    }
                    end = end < 0 ? batch.Length - 1 : end;
                    current.Append(batch, i, end - i + 1);
                    i = end;
                }
                else if (c == '-' && i + 1 < batch.Length && batch[i + 1] == '-')
                {
                    int end = batch.IndexOf('\n', i);
                    i = end < 0 ? batch.Length : end;
                }
                else if (c == ';')
                {
                    // A batch is split only at semicolons; statements separated by line breaks
                    // alone, which SQL Server runs one by one, stay one statement here.
                    statements.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            statements.Add(current.ToString());
            return statements.Where(s => s.Trim().Length > 0).ToList();
        }

        /// <summary>
        /// One T-SQL statement as PostgreSQL: bracketed names, select-list aliases, TOP, national
        /// character types, AS aliases (whose case is kept), IDENTITY columns, and @parameters as
        /// $1, $2... in the order of <paramref name="parameters"/>.
        /// </summary>
        public static string ToPostgres(string statement, IList<string> parameters)
        {
            var literals = new List<string>();
            string code = Regex.Replace(statement, @"(?<!\w)N?'(?:[^']|'')*'", m =>
            {
                literals.Add(m.Value.TrimStart('N'));
                return "\u0001" + (literals.Count - 1) + "\u0002";
            });

            code = SelectListAliases(code);
            // Bracketed names are folded to lower case to match PostgreSQL's unquoted names; SQL
            // Server keeps their case and matches them through its collation.
            code = Regex.Replace(code, @"\[([^\]]+)\]", m => "\"" + m.Groups[1].Value.ToLowerInvariant() + "\"");

            Match top = Regex.Match(code, @"\bTOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                code = code.Remove(top.Index, top.Length).TrimEnd() + " LIMIT " + top.Groups[1].Value;
            }

            code = Regex.Replace(code, @"\bn(varchar|char)\b", "$1", RegexOptions.IgnoreCase);

            var aliases = Regex.Matches(code, @"\bAS\s+([A-Za-z_]\w*)", RegexOptions.IgnoreCase)
                               .Select(m => m.Groups[1].Value)
                               .Where(name => !TypeNames.Contains(name.ToLowerInvariant()))
                               .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string alias in aliases)
            {
                code = Regex.Replace(code, @"(?<![\w.""@])" + alias + @"(?![\w""])", "\"" + alias + "\"", RegexOptions.IgnoreCase);
            }

            code = Regex.Replace(code, @"\bIDENTITY\s*\(\s*(\d+)\s*,\s*(\d+)\s*\)", "GENERATED ALWAYS AS IDENTITY (START WITH $1 INCREMENT BY $2)", RegexOptions.IgnoreCase);

            var names = parameters.Select(p => p.TrimStart('@')).ToList();
            code = Regex.Replace(code, @"@(\w+)", m =>
            {
                int index = names.FindIndex(n => string.Equals(n, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                // An @name that is not among the parameters stays as written; SQL Server would
                // report an undeclared variable.
                return index < 0 ? m.Value : "$" + (index + 1);
            });

            return Regex.Replace(code, "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>
        /// "SELECT [alias] = expr, ..." becomes "SELECT expr AS "alias", ...".
        /// </summary>
        private static string SelectListAliases(string code)
        {
            var item = new Regex(@"(\bSELECT\s+|,\s*)\[([^\]]+)\]\s*=\s*", RegexOptions.IgnoreCase);
            Match m = item.Match(code);
            while (m.Success)
            {
                int start = m.Index + m.Length;
                int end = start;
                int depth = 0;
                while (end < code.Length)
                {
                    char c = code[end];
                    if (c == '(') depth++;
                    if (c == ')') depth--;
                    if (depth == 0 && (c == ',' || Regex.IsMatch(code.Substring(end), @"^\s+FROM\b", RegexOptions.IgnoreCase)))
                    {
                        break;
                    }
                    end++;
                }
                string replaced = m.Groups[1].Value + code.Substring(start, end - start).Trim() + " AS \"" + m.Groups[2].Value + "\"";
                code = code.Substring(0, m.Index) + replaced + code.Substring(end);
                m = item.Match(code, m.Index + replaced.Length);
            }
            return code;
        }
    }
}
