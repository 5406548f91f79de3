// Part of the SQL Server stand-in: splits T-SQL text into tokens.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlHost
{
    public enum TokKind { Word, Quoted, Str, Num, Var, Op, LParen, RParen, Comma, Semi, Dot }

    public sealed class Token
    {
        public TokKind Kind;
        public string Text;
        public Token(TokKind kind, string text) { Kind = kind; Text = text; }
        /// <summary>True for an unquoted word equal (ignoring case) to one of the given words.</summary>
        public bool Is(params string[] words)
        {
            if (Kind != TokKind.Word)
                return false;
            foreach (string w in words)
                if (string.Equals(Text, w, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
        public bool IsOp(string op) { return Kind == TokKind.Op && Text == op; }
        /// <summary>An identifier's name as written, without brackets or quotes.</summary>
        public string Name { get { return Kind == TokKind.Word || Kind == TokKind.Quoted ? Text : null; } }
        public override string ToString() { return Text; }
    }

    public static class Lexer
    {
        public static List<Token> Tokenize(string sql)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            int n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int depth = 0;
                    do
                    {
                        if (i + 1 < n && sql[i] == '/' && sql[i + 1] == '*') { depth++; i += 2; }
                        else if (i + 1 < n && sql[i] == '*' && sql[i + 1] == '/') { depth--; i += 2; }
                        else i++;
                    } while (i < n && depth > 0);
                    continue;
                }
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    StringBuilder sb = new StringBuilder();
                    i++;
                    // A string with no closing quote takes the rest of the text here, whereas SQL
                    // Server reports an unclosed quotation mark.
                    while (i < n)
                    {
                        if (sql[i] == '\'')
                        {
                            if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(sql[i]);
                        i++;
                    }
                    tokens.Add(new Token(TokKind.Str, sb.ToString()));
                    continue;
                }
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    StringBuilder sb = new StringBuilder();
                    i++;
                    while (i < n)
                    {
                        if (sql[i] == close)
                        {
                            if (i + 1 < n && sql[i + 1] == close) { sb.Append(close); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(sql[i]);
                        i++;
                    }
                    tokens.Add(new Token(TokKind.Quoted, sb.ToString()));
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    int s = i;
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+'))
                    {
                        i += 2;
                        while (i < n && char.IsDigit(sql[i])) i++;
                    }
                    tokens.Add(new Token(TokKind.Num, sql.Substring(s, i - s)));
                    continue;
                }
                if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
                {
                    int s = i;
                    i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    string w = sql.Substring(s, i - s);
                    if (c == '@' && w.Length > 1)
                        tokens.Add(new Token(TokKind.Var, w));
                    else
                        tokens.Add(new Token(TokKind.Word, w));
                    continue;
                }
                switch (c)
                {
                    case '(': tokens.Add(new Token(TokKind.LParen, "(")); i++; continue;
                    case ')': tokens.Add(new Token(TokKind.RParen, ")")); i++; continue;
                    case ',': tokens.Add(new Token(TokKind.Comma, ",")); i++; continue;
                    case ';': tokens.Add(new Token(TokKind.Semi, ";")); i++; continue;
                    case '.': tokens.Add(new Token(TokKind.Dot, ".")); i++; continue;
                }
                string two = i + 1 < n ? sql.Substring(i, 2) : "";
                if (two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "+=" || two == "-=" || two == "*=" || two == "!<" || two == "!>" || two == "::")
                {
                    tokens.Add(new Token(TokKind.Op, two));
                    i += 2;
                    continue;
                }
                tokens.Add(new Token(TokKind.Op, c.ToString()));
                i++;
            }
            return tokens;
        }

        /// <summary>Splits a script into batches at lines holding only GO.</summary>
        public static List<string> SplitBatches(string script)
        {
            List<string> batches = new List<string>();
            StringBuilder sb = new StringBuilder();
            foreach (string line in script.Replace("\r\n", "\n").Split('\n'))
            {
                // Only a line holding just GO (any case, spaces allowed) splits the script, so a
                // line such as GO 5 stays in the batch text, whereas sqlcmd and SSMS take the
                // count and run the batch that many times.
                if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    if (sb.ToString().Trim().Length > 0) batches.Add(sb.ToString());
                    sb.Clear();
                }
                else
                    sb.Append(line).Append('\n');
            }
            if (sb.ToString().Trim().Length > 0) batches.Add(sb.ToString());
            return batches;
        }
    }
}
