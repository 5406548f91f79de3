// Part of the SQL Server stand-in: creates the PostgreSQL database (the compatibility layer, then the schema
// written in SQL Server DDL) and deploys an assembly as CREATE ASSEMBLY / PROCEDURE / FUNCTION / TRIGGER would.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SqlServer.Server;
using Npgsql;

namespace SqlHost
{
    public static class Deployer
    {
        /// <summary>The PostgreSQL server, from BACKEND_PG (default: this machine's server on port 55432).</summary>
        public static string Server
        {
            get { return Environment.GetEnvironmentVariable("BACKEND_PG") ?? "Host=127.0.0.1;Port=55432;Username=postgres"; }
        }

        public static string ConnectionString(string database)
        {
            return new NpgsqlConnectionStringBuilder(Server) { Database = database, Pooling = false, Enlist = false }.ConnectionString;
        }

        static string Compat()
        {
            using (Stream s = typeof(Deployer).Assembly.GetManifestResourceStream("compat.sql"))
            using (StreamReader r = new StreamReader(s))
                return r.ReadToEnd();
        }

        static bool Exists(NpgsqlConnection admin, string database)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand("select 1 from pg_database where datname = @n", admin))
            {
                cmd.Parameters.AddWithValue("n", database);
                return cmd.ExecuteScalar() != null;
            }
        }

        static void Admin(NpgsqlConnection admin, string sql)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, admin)) cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Creates the database when it is missing (or anew with reset), from a template that holds the
        /// compatibility layer and the schema; the template is rebuilt when either changes.
        /// </summary>
        public static void EnsureDatabase(string database, string schemaFile, bool reset, IOutput output)
        {
            string schema = File.ReadAllText(schemaFile);
            string compat = Compat();
            string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(compat + "\n" + schema))).Substring(0, 12).ToLowerInvariant();
            string template = "backend_tmpl_" + hash;
            using (NpgsqlConnection admin = new NpgsqlConnection(ConnectionString("postgres")))
            {
                admin.Open();
                Admin(admin, "select pg_advisory_lock(4711)");
                try
                {
                    if (!Exists(admin, template))
                    {
                        Admin(admin, "drop database if exists \"" + template + "_new\" with (force)");
                        Admin(admin, "create database \"" + template + "_new\"");
                        using (NpgsqlConnection c = new NpgsqlConnection(ConnectionString(template + "_new")))
                        {
                            c.Open();
                            using (NpgsqlCommand cmd = new NpgsqlCommand(compat, c)) cmd.ExecuteNonQuery();
                        }
                        using (Session s = new Session(ConnectionString(template + "_new"), output))
                        {
                            foreach (string batch in Lexer.SplitBatches(schema))
                                s.Run(batch);
                            s.ExecPg("create table sys.meta (schema_hash text); insert into sys.meta values ('" + hash + "')");
                        }
                        NpgsqlConnection.ClearAllPools();
                        Admin(admin, "alter database \"" + template + "_new\" rename to \"" + template + "\"");
                    }
                    if (reset && Exists(admin, database))
                        Admin(admin, "drop database \"" + database + "\" with (force)");
                    if (!Exists(admin, database))
                        Admin(admin, "create database \"" + database + "\" template \"" + template + "\"");
                }
                finally
                {
                    Admin(admin, "select pg_advisory_unlock(4711)");
                }
            }
        }

        /// <summary>A new database copied from one the back end is already deployed on.</summary>
        public static void CopyDatabase(string from, string to)
        {
            using (NpgsqlConnection admin = new NpgsqlConnection(ConnectionString("postgres")))
            {
                admin.Open();
                Admin(admin, "drop database if exists \"" + to + "\" with (force)");
                Admin(admin, "create database \"" + to + "\" template \"" + from + "\"");
            }
        }

        public static void DropDatabase(string database)
        {
            using (NpgsqlConnection admin = new NpgsqlConnection(ConnectionString("postgres")))
            {
                admin.Open();
                Admin(admin, "drop database if exists \"" + database + "\" with (force)");
            }
        }

        /// <summary>Deploys the assembly: every [SqlProcedure], [SqlFunction] and [SqlTrigger] method, as SQL Server's EXTERNAL NAME would.</summary>
        public static void DeployAssembly(Session s, Assembly asm)
        {
            string name = asm.GetName().Name;
            if (!s.Assemblies.Contains(asm)) s.Assemblies.Add(asm);
            DataTable old = s.QueryPg("select name from sys.triggers where class_name is not null");
            foreach (DataRow r in old.Rows) Drop(s, r[0].ToString(), true);
            s.ExecPg("delete from sys.clr_objects where assembly = " + Translator.Lit(name) + "; delete from sys.assemblies where name = " + Translator.Lit(name)
                + "; insert into sys.assemblies (name, clr_name) values (" + Translator.Lit(name) + ", " + Translator.Lit(asm.FullName) + ")");
            // Every static method marked [SqlProcedure], [SqlFunction] or [SqlTrigger] is
            // registered straight from its attribute. SQL Server differs: CREATE ASSEMBLY alone
            // creates no procedure, function or trigger, and each one needs its own CREATE
            // statement with EXTERNAL NAME.
            foreach (Type type in asm.GetTypes())
            {
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.GetCustomAttribute<SqlProcedureAttribute>() != null)
                        Register(s, m.GetCustomAttribute<SqlProcedureAttribute>().Name ?? m.Name, "P", name, type.FullName, m.Name, null);
                    else if (m.GetCustomAttribute<SqlFunctionAttribute>() != null)
                        Register(s, m.GetCustomAttribute<SqlFunctionAttribute>().Name ?? m.Name, "FN", name, type.FullName, m.Name, null);
                    SqlTriggerAttribute trig = m.GetCustomAttribute<SqlTriggerAttribute>();
                    if (trig != null)
                    {
                        List<string> events = (trig.Event ?? "").ToUpperInvariant().Replace("FOR ", "").Replace("AFTER ", "")
                            .Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                        CreateTrigger(s, trig.Name ?? m.Name, trig.Target, events, type.FullName, m.Name);
                    }
                }
            }
            s.ForgetObjects();
        }

        internal static void Register(Session s, string name, string type, string assembly, string cls, string method, string definition)
        {
            s.ExecPg("delete from sys.clr_objects where name = " + Translator.Lit(name) + "; insert into sys.clr_objects (name, type, assembly, class_name, method_name, definition) values ("
                + string.Join(", ", new[] { name, type, assembly, cls, method, definition }.Select(v => v == null ? "null" : Translator.Lit(v))) + ")");
        }

        internal static void CreateTrigger(Session s, string name, string table, List<string> events, string cls, string method)
        {
            string pgTable = table.ToLowerInvariant().Replace("dbo.", "").Replace("[", "").Replace("]", "");
            // When the trigger's table is not in the schema, this stub only prints a message and
            // skips the trigger. SQL Server differs: CREATE TRIGGER on a table that does not exist
            // fails with an error.
            if (s.QueryPg("select to_regclass(" + Translator.Lit("public.\"" + pgTable + "\"") + ")::text").Rows[0][0] is DBNull)
            {
                s.Output?.Message("Trigger " + name + " not deployed: table " + table + " is not in the schema.");
                return;
            }
            Drop(s, name, true);
            s.ExecPg("insert into sys.triggers (name, parent_id, parent_table, class_name, method_name, events) values (" + Translator.Lit(name) + ", "
                + "to_regclass(" + Translator.Lit("public.\"" + pgTable + "\"") + ")::oid::int, " + Translator.Lit(pgTable) + ", "
                + Translator.Lit(cls) + ", " + Translator.Lit(method) + ", " + Translator.Lit(string.Join(",", events)) + ")");
            foreach (string e in events)
            {
                string referencing = e == "INSERT" ? "new table as new_rows" : e == "DELETE" ? "old table as old_rows" : "old table as old_rows new table as new_rows";
                s.ExecPg("create trigger \"clr_" + name.ToLowerInvariant() + "_" + e.ToLowerInvariant() + "\" after " + e + " on public.\"" + pgTable
                    + "\" referencing " + referencing + " for each statement execute function tsql_clr_fire(" + Translator.Lit(name) + ")");
            }
        }

        internal static void Drop(Session s, string name, bool trigger)
        {
            if (trigger)
            {
                DataTable t = s.QueryPg("select t.tgname, c.relname from pg_trigger t join pg_class c on c.oid = t.tgrelid where t.tgname like "
                    + Translator.Lit("clr_" + name.ToLowerInvariant() + "\\_%"));
                foreach (DataRow r in t.Rows)
                    s.ExecPg("drop trigger if exists \"" + r[0] + "\" on public.\"" + r[1] + "\"");
                s.ExecPg("delete from sys.triggers where name = " + Translator.Lit(name));
            }
            else
                s.ExecPg("delete from sys.clr_objects where name = " + Translator.Lit(name));
        }

        internal static void SetEnabled(Session s, List<string> names, string table, bool enabled)
        {
            string where = names.Any(n => n.Equals("ALL", StringComparison.OrdinalIgnoreCase)) || names.Count == 0
                ? (table != null ? "parent_table = " + Translator.Lit(table.ToLowerInvariant()) : "true")
                : "name in (" + string.Join(", ", names.Select(Translator.Lit)) + ")";
            s.ExecPg("update sys.triggers set is_disabled = " + (enabled ? "false" : "true") + " where " + where);
        }
    }
}
