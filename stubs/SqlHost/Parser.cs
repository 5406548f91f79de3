// Part of the SQL Server stand-in: splits a T-SQL batch into statements and control flow.
using System;
using System.Collections.Generic;

namespace SqlHost
{
    public abstract class Stmt { }
    public sealed class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }
    public sealed class IfStmt : Stmt { public List<Token> Cond; public Stmt Then; public Stmt Else; }
    public sealed class WhileStmt : Stmt { public List<Token> Cond; public Stmt Body; }
    public sealed class TryStmt : Stmt { public Stmt Try; public Stmt Catch; }
    /// <summary>Any other statement, kept as its tokens.</summary>
    public sealed class SimpleStmt : Stmt { public List<Token> Tokens; }

    public sealed class Parser
    {
        /// <summary>
        /// Apart from the cases Simple lets through, a statement with no semicolon ends at the
        /// first word of this set at paren depth 0, whereas SQL Server ends statements by its
        /// grammar.
        /// </summary>
        static readonly HashSet<string> starts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "WHILE",
            "CREATE", "DROP", "ALTER", "RETURN", "PRINT", "TRUNCATE", "MERGE", "RAISERROR", "SEND", "RECEIVE", "COMMIT",
            "ROLLBACK", "BREAK", "CONTINUE", "GOTO", "WAITFOR", "DISABLE", "ENABLE", "USE", "GRANT", "THROW", "WITH"
        };

        readonly List<Token> t;
        int i;

        Parser(List<Token> tokens) { t = tokens; }

        public static List<Stmt> Parse(List<Token> tokens)
        {
            Parser p = new Parser(tokens);
            List<Stmt> list = new List<Stmt>();
            while (true)
            {
                p.SkipSemis();
                if (p.i >= p.t.Count)
                    break;
                list.Add(p.Statement());
            }
            return list;
        }

        Token Peek(int k = 0) { return i + k < t.Count ? t[i + k] : null; }
        void SkipSemis() { while (i < t.Count && t[i].Kind == TokKind.Semi) i++; }

        Stmt Statement()
        {
            SkipSemis();
            Token a = Peek();
            Token b = Peek(1);
            if (a.Is("BEGIN") && b != null && b.Is("TRY"))
            {
                i += 2;
                TryStmt ts = new TryStmt();
                ts.Try = BlockUntil("TRY");
                // SQL Server requires BEGIN CATCH right after END TRY, but here a TRY block with
                // no CATCH is kept, and Session.Exec then drops the errors caught in it.
                if (Peek() != null && Peek().Is("BEGIN") && Peek(1) != null && Peek(1).Is("CATCH"))
                {
                    i += 2;
                    ts.Catch = BlockUntil("CATCH");
                }
                return ts;
            }
            if (a.Is("BEGIN") && (b == null || !b.Is("TRAN", "TRANSACTION", "DISTRIBUTED", "DIALOG", "CONVERSATION")))
            {
                i++;
                return BlockUntil(null);
            }
            if (a.Is("IF"))
            {
                i++;
                IfStmt s = new IfStmt();
                s.Cond = Expression();
                s.Then = Statement();
                SkipSemis();
                if (Peek() != null && Peek().Is("ELSE"))
                {
                    i++;
                    s.Else = Statement();
                }
                return s;
            }
            if (a.Is("WHILE"))
            {
                i++;
                WhileStmt w = new WhileStmt();
                w.Cond = Expression();
                w.Body = Statement();
                return w;
            }
            if (a.Is("CREATE", "ALTER") && b != null && b.Is("PROC", "PROCEDURE", "FUNCTION", "TRIGGER", "VIEW"))
            {
                // The body runs to the end of the batch unless the object is EXTERNAL NAME.
                int asAt = -1;
                for (int k = i; k < t.Count; k++)
                    if (t[k].Is("AS") && !(b.Is("FUNCTION") && k + 1 < t.Count && t[k + 1].Kind != TokKind.Word)) { asAt = k; break; }
                if (asAt >= 0 && !(asAt + 1 < t.Count && t[asAt + 1].Is("EXTERNAL")))
                {
                    List<Token> all = t.GetRange(i, t.Count - i);
                    i = t.Count;
                    return new SimpleStmt { Tokens = all };
                }
            }
            return Simple();
        }

        BlockStmt BlockUntil(string endWord)
        {
            BlockStmt block = new BlockStmt();
            while (true)
            {
                SkipSemis();
                if (i >= t.Count)
                    throw new SqlHostException("Incorrect syntax: missing END.", 102);
                if (Peek().Is("END") && !(Peek(1) != null && Peek(1).Is("CONVERSATION")))
                {
                    i++;
                    // The word after END is taken only if it is there, so a bare END also closes
                    // BEGIN TRY or BEGIN CATCH here, which SQL Server rejects.
                    if (endWord != null && Peek() != null && Peek().Is(endWord))
                        i++;
                    return block;
                }
                block.Body.Add(Statement());
            }
        }

        /// <summary>An IF or WHILE condition: tokens up to the next statement at paren depth 0.</summary>
        List<Token> Expression()
        {
            List<Token> list = new List<Token>();
            int depth = 0, caseDepth = 0;
            while (i < t.Count)
            {
                Token x = t[i];
                if (depth == 0 && caseDepth == 0 && list.Count > 0 && x.Kind == TokKind.Word && starts.Contains(x.Text) && !x.Is("WITH"))
                    break;
                if (x.Kind == TokKind.LParen) depth++;
                else if (x.Kind == TokKind.RParen) depth--;
                else if (x.Is("CASE")) caseDepth++;
                else if (x.Is("END") && caseDepth > 0) caseDepth--;
                list.Add(x);
                i++;
            }
            return list;
        }

        SimpleStmt Simple()
        {
            List<Token> list = new List<Token>();
            Token first = t[i];
            string kind = first.Text.ToUpperInvariant();
            if (first.Is("WITH")) kind = "WITH";
            bool seenSelect = false, seenSet = false, seenValues = false;
            int depth = 0, caseDepth = 0;
            list.Add(first);
            i++;
            if (first.Is("SELECT")) seenSelect = true;
            while (i < t.Count)
            {
                Token x = t[i];
                if (depth == 0 && x.Kind == TokKind.Semi)
                {
                    i++;
                    break;
                }
                if (depth == 0 && x.Kind == TokKind.Word)
                {
                    Token prev = list[list.Count - 1];
                    bool boundary = false;
                    if (x.Is("CASE")) caseDepth++;
                    else if (x.Is("END"))
                    {
                        if (caseDepth > 0) caseDepth--;
                        else boundary = true;
                    }
                    else if (x.Is("ELSE")) boundary = caseDepth == 0;
                    else if (caseDepth > 0) { }
                    else if (kind == "MERGE" || kind == "GRANT") { }
                    else if (kind == "CREATE" || kind == "ALTER")
                    {
                        // FOR INSERT, UPDATE / ON DELETE SET NULL / AS SELECT / DISABLE TRIGGER stay in the statement
                        boundary = starts.Contains(x.Text) && !x.Is("WITH", "DISABLE", "ENABLE")
                            && !prev.Is("ON", "FOR", "AFTER", "OF", "INSTEAD", "AS", "DELETE", "UPDATE", "INSERT") && prev.Kind != TokKind.Comma;
                    }
                    else if (x.Is("SELECT"))
                    {
                        if (prev.Is("UNION", "ALL", "EXCEPT", "INTERSECT", "FOR")) boundary = false;
                        else if ((kind == "INSERT" || kind == "WITH") && !seenSelect && !seenValues) boundary = false;
                        else boundary = true;
                        seenSelect = true;
                    }
                    else if (x.Is("SET"))
                    {
                        boundary = !(kind == "UPDATE" && !seenSet);
                        seenSet = true;
                    }
                    else if (x.Is("VALUES")) seenValues = true;
                    else if (x.Is("INSERT", "UPDATE", "DELETE") && kind == "WITH" && !seenSelect) { seenSelect = true; }
                    else if (x.Is("EXEC", "EXECUTE") && kind == "INSERT" && !seenSelect && !seenValues) { }
                    else if (x.Is("WITH")) { }
                    else if (starts.Contains(x.Text)) boundary = true;
                    if (boundary)
                        break;
                }
                if (x.Kind == TokKind.LParen) depth++;
                else if (x.Kind == TokKind.RParen) depth--;
                list.Add(x);
                i++;
            }
            return new SimpleStmt { Tokens = list };
        }
    }

    public sealed class SqlHostException : Exception
    {
        public SqlHostException(string message, int number) : base(message) { Number = number; }
        public int Number { get; }
    }
}
