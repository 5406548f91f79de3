/*
 * Re-indents a JSON text in one left-to-right pass. It tracks whether it is inside a quoted string
 * and how deeply brackets are nested. Outside strings, it puts line breaks after openers and
 * commas, drops existing whitespace, and spaces out colons. Inside strings, every character is
 * copied unchanged.
 */
using System;
using System.Linq;
using System.Text;

namespace fastJSON
{
    static class Formatter
    {
        /// <summary>
        /// One static indent string is shared by every call, so changing it affects all later
        /// output.
        /// </summary>
        public static string Indent = "    ";

        public static void AppendIndent(StringBuilder sb, int count)
        {
            // A count of zero or less appends nothing.
            for (; count > 0; --count) sb.Append(Indent);
        }

        public static bool IsEscaped(StringBuilder sb, int index)
        {
            bool escaped = false;
            // Counts the consecutive backslashes just before index. An odd count means escaped: in
            // text ending \" the quote is escaped, while in \\" it is not.
            while (index > 0 && sb[--index] == '\\')
                escaped = !escaped;
            return escaped;
        }
        public static string PrettyPrint(string input)
        {
            // The capacity is only an initial size guess. A null input throws on Length.
            StringBuilder output = new StringBuilder(input.Length * 2);
            // Holds the opening quote character, single or double. Only the same character closes
            // the string, so a " inside a '...' string is copied as plain text.
            char? quote = null;
            int depth = 0;

            for (int i = 0; i < input.Length; ++i)
            {
                char ch = input[i];

                switch (ch)
                {
                    case '{':
                    case '[':
                        output.Append(ch);
                        if (!quote.HasValue)
                        {
                            output.AppendLine();
                            AppendIndent(output, ++depth);
                        }
                        break;
                    case '}':
                    case ']':
                        if (quote.HasValue)
                            output.Append(ch);
                        else
                        {
                            output.AppendLine();
                            // The depth is decreased before indenting, so the closer lines up with
                            // its opener. For example, "{}" becomes "{", a line holding one
                            // indent, then "}".
                            AppendIndent(output, --depth);
                            output.Append(ch);
                        }
                        break;
                    case '"':
                    case '\'':
                        output.Append(ch);
                        if (quote.HasValue)
                        {
                            // The check runs on output, where string contents have been copied
                            // verbatim. So the backslashes before this quote are exactly those in
                            // the input.
                            if (ch == quote.Value && !IsEscaped(output, output.Length - 1))
                                quote = null;
                        }
                        else
                            quote = ch;
                        break;
                    case ',':
                        output.Append(ch);
                        if (!quote.HasValue)
                        {
                            output.AppendLine();
                            AppendIndent(output, depth);
                        }
                        break;
                    case ':':
                        if (quote.HasValue)
                            output.Append(ch);
                        else
                            output.Append(" : ");
                        break;
                    default:
                        // Whitespace is dropped only outside strings. The formatter supplies its
                        // own line breaks and indentation instead.
                        if (quote.HasValue || !char.IsWhiteSpace(ch))
                            output.Append(ch);
                        break;
                }
            }

            return output.ToString();
        }
    }
}
