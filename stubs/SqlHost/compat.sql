-- Part of the SQL Server stand-in: run once on a new PostgreSQL database. Gives PostgreSQL the T-SQL
-- behaviour that the translated SQL relies on (case-insensitive text, bit from 1/0, + on strings, the
-- built-in functions) and the catalog that SQL Server keeps (sys.triggers, sys.assemblies ...).
create extension if not exists citext;
update pg_cast set castcontext = 'i' where castsource = 'int4'::regtype and casttarget = 'bool'::regtype;
create cast (text as boolean) with inout as assignment;
-- SELECT 'text' AS x INTO #t gives a text column; SQL Server converts its strings when they are stored in a datetime column
create cast (text as timestamp) with inout as assignment;
create cast (citext as timestamp) with inout as assignment;
create function tsql_concat(text, text) returns text language sql immutable as 'select $1 || $2';
create operator + (leftarg = text, rightarg = text, function = tsql_concat);
create function tsql_concat(citext, citext) returns citext language sql immutable as 'select ($1::text || $2::text)::citext';
create operator + (leftarg = citext, rightarg = citext, function = tsql_concat);
create function tsql_adddays(timestamp, numeric) returns timestamp language sql immutable as 'select $1 + $2 * interval ''1 day''';
create operator + (leftarg = timestamp, rightarg = numeric, function = tsql_adddays);
create function tsql_subdays(timestamp, numeric) returns timestamp language sql immutable as 'select $1 - $2 * interval ''1 day''';
create operator - (leftarg = timestamp, rightarg = numeric, function = tsql_subdays);
-- int = varchar compares as numbers, the string converted to int as SQL Server does
create function tsql_inteq(integer, citext) returns boolean language sql immutable as 'select $1 = trim($2::text)::numeric';
create operator = (leftarg = integer, rightarg = citext, function = tsql_inteq, commutator = =);
create function tsql_inteq(citext, integer) returns boolean language sql immutable as 'select trim($1::text)::numeric = $2';
create operator = (leftarg = citext, rightarg = integer, function = tsql_inteq, commutator = =);
create function isnull(text, text) returns text language sql immutable as 'select coalesce($1, $2)';
create function isnull(citext, citext) returns citext language sql immutable as 'select coalesce($1, $2)';
create function isnull(numeric, numeric) returns numeric language sql immutable as 'select coalesce($1, $2)';
create function isnull(integer, integer) returns integer language sql immutable as 'select coalesce($1, $2)';
create function isnull(bigint, bigint) returns bigint language sql immutable as 'select coalesce($1, $2)';
create function isnull(smallint, smallint) returns smallint language sql immutable as 'select coalesce($1, $2)';
create function isnull(double precision, double precision) returns double precision language sql immutable as 'select coalesce($1, $2)';
create function isnull(timestamp, timestamp) returns timestamp language sql immutable as 'select coalesce($1, $2)';
create function isnull(date, date) returns date language sql immutable as 'select coalesce($1, $2)';
create function isnull(boolean, boolean) returns boolean language sql immutable as 'select coalesce($1, $2)';
create function isnull(bytea, bytea) returns bytea language sql immutable as 'select coalesce($1, $2)';
create function getdate() returns timestamp language sql volatile as 'select localtimestamp(3)';
create function getutcdate() returns timestamp language sql volatile as 'select (now() at time zone ''utc'')::timestamp(3)';
create function len(text) returns integer language sql immutable as 'select length(rtrim($1, '' ''))';
create function datalength(text) returns integer language sql immutable as 'select octet_length($1)';
create function charindex(text, text) returns integer language sql immutable as 'select strpos(lower($2), lower($1))';
create function charindex(text, text, integer) returns integer language sql immutable as
  'select case when strpos(lower(substr($2, greatest($3, 1))), lower($1)) = 0 then 0 else strpos(lower(substr($2, greatest($3, 1))), lower($1)) + greatest($3, 1) - 1 end';
create function patindex(text, text) returns integer language sql immutable as
  'select coalesce((select position(m[1] in $2) from regexp_match($2, replace(replace(trim(both ''%'' from $1), ''_'', ''.''), ''%'', ''.*'')) m), 0)';
-- CONTAINS(column, 'a near b'): a full-text predicate; every term (punctuation such as % and " dropped) is a whole word of the text
create function contains(text, text) returns boolean language sql immutable as $$
  select $1 is not null and not exists (select 1 from regexp_split_to_table(lower(trim(regexp_replace($2, '[%"*]', '', 'g'))), '\s+(near|and)\s+') w
    where w <> '' and lower($1) !~ ('\m' || regexp_replace(w, '([^a-z0-9 ])', '\\\1', 'g') || '\M')) $$;
create function quotename(text) returns text language sql immutable as $$ select '[' || replace($1, ']', ']]') || ']' $$;
create function space(integer) returns text language sql immutable as 'select repeat('' '', $1)';
create function replicate(text, integer) returns text language sql immutable as 'select repeat($1, $2)';
create function stuff(text, integer, integer, text) returns text language sql immutable as 'select overlay($1 placing $4 from $2 for $3)';
create function str(numeric) returns text language sql immutable as 'select lpad(round($1)::text, 10)';
create function str(numeric, integer) returns text language sql immutable as 'select lpad(round($1)::text, $2)';
create function str(numeric, integer, integer) returns text language sql immutable as 'select lpad(round($1, $3)::text, $2)';
create function newid() returns citext language sql volatile as 'select upper(gen_random_uuid()::text)::citext';
create function isnumeric(text) returns integer language sql immutable as 'select case when $1 ~ ''^\s*[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?\s*$'' then 1 else 0 end';
create function isnumeric(numeric) returns integer language sql immutable as 'select 1';
create function iif(boolean, anyelement, anyelement) returns anyelement language sql immutable as 'select case when $1 then $2 else $3 end';
create function suser_sname() returns citext language sql stable as 'select session_user::citext';
create function suser_name() returns citext language sql stable as 'select session_user::citext';
create function host_name() returns citext language sql stable as 'select coalesce(host(inet_client_addr()), ''localhost'')::citext';
create function app_name() returns citext language sql stable as 'select current_setting(''application_name'')::citext';
create function db_name() returns citext language sql stable as 'select current_database()::citext';
create function year(timestamp) returns integer language sql immutable as 'select extract(year from $1)::int';
create function month(timestamp) returns integer language sql immutable as 'select extract(month from $1)::int';
create function day(timestamp) returns integer language sql immutable as 'select extract(day from $1)::int';
create function tsql_unit(text) returns text language sql immutable as $$
  select case lower($1) when 'yy' then 'year' when 'yyyy' then 'year' when 'qq' then 'quarter' when 'q' then 'quarter'
    when 'mm' then 'month' when 'm' then 'month' when 'dd' then 'day' when 'd' then 'day' when 'dy' then 'dayofyear' when 'y' then 'dayofyear'
    when 'wk' then 'week' when 'ww' then 'week' when 'dw' then 'weekday' when 'w' then 'weekday' when 'hh' then 'hour'
    when 'mi' then 'minute' when 'n' then 'minute' when 'ss' then 'second' when 's' then 'second' when 'ms' then 'millisecond'
    else lower($1) end $$;
create function dateadd(text, numeric, timestamp) returns timestamp language sql immutable as $$
  select case tsql_unit($1)
    when 'year' then $3 + make_interval(years => trunc($2)::int) when 'quarter' then $3 + make_interval(months => 3 * trunc($2)::int)
    when 'month' then $3 + make_interval(months => trunc($2)::int) when 'week' then $3 + make_interval(weeks => trunc($2)::int)
    when 'hour' then $3 + trunc($2) * interval '1 hour' when 'minute' then $3 + trunc($2) * interval '1 minute'
    when 'second' then $3 + trunc($2) * interval '1 second' when 'millisecond' then $3 + trunc($2) * interval '1 millisecond'
    else $3 + trunc($2) * interval '1 day' end $$;
create function datediff(text, timestamp, timestamp) returns integer language sql immutable as $$
  select case tsql_unit($1)
    when 'year' then (extract(year from $3) - extract(year from $2))::int
    when 'quarter' then ((extract(year from $3) * 4 + extract(quarter from $3)) - (extract(year from $2) * 4 + extract(quarter from $2)))::int
    when 'month' then ((extract(year from $3) * 12 + extract(month from $3)) - (extract(year from $2) * 12 + extract(month from $2)))::int
    when 'week' then ((date_trunc('week', $3::date + 1)::date - date_trunc('week', $2::date + 1)::date) / 7)::int
    when 'hour' then (extract(epoch from date_trunc('hour', $3) - date_trunc('hour', $2)) / 3600)::int
    when 'minute' then (extract(epoch from date_trunc('minute', $3) - date_trunc('minute', $2)) / 60)::int
    when 'second' then extract(epoch from date_trunc('second', $3) - date_trunc('second', $2))::int
    when 'millisecond' then (extract(epoch from $3 - $2) * 1000)::int
    else ($3::date - $2::date) end $$;
create function datepart(text, timestamp) returns integer language sql immutable as $$
  select case tsql_unit($1) when 'weekday' then extract(dow from $2)::int + 1 when 'dayofyear' then extract(doy from $2)::int
    when 'millisecond' then (extract(milliseconds from $2)::int % 1000) when 'second' then trunc(extract(second from $2))::int
    when 'week' then extract(week from $2)::int else date_part(tsql_unit($1), $2)::int end $$;
create function datename(text, timestamp) returns citext language sql immutable as $$
  select case tsql_unit($1) when 'weekday' then trim(to_char($2, 'Day')) when 'month' then trim(to_char($2, 'Month'))
    else datepart($1, $2)::text end::citext $$;
create function tsql_str(timestamp, integer) returns citext language sql immutable as $$
  select (case $2 when 101 then to_char($1, 'MM/DD/YYYY') when 1 then to_char($1, 'MM/DD/YY') when 103 then to_char($1, 'DD/MM/YYYY')
    when 3 then to_char($1, 'DD/MM/YY') when 102 then to_char($1, 'YYYY.MM.DD') when 104 then to_char($1, 'DD.MM.YYYY')
    when 105 then to_char($1, 'DD-MM-YYYY') when 106 then to_char($1, 'DD Mon YYYY') when 107 then to_char($1, 'Mon DD, YYYY')
    when 108 then to_char($1, 'HH24:MI:SS') when 110 then to_char($1, 'MM-DD-YYYY') when 111 then to_char($1, 'YYYY/MM/DD')
    when 112 then to_char($1, 'YYYYMMDD') when 120 then to_char($1, 'YYYY-MM-DD HH24:MI:SS') when 121 then to_char($1, 'YYYY-MM-DD HH24:MI:SS.MS')
    when 126 then to_char($1, 'YYYY-MM-DD"T"HH24:MI:SS.MS') when 114 then to_char($1, 'HH24:MI:SS:MS')
    else to_char($1, 'Mon') || ' ' || lpad(extract(day from $1)::int::text, 2) || ' ' || to_char($1, 'YYYY') || ' '
      || lpad(to_char($1, 'FMHH12'), 2) || ':' || to_char($1, 'MI') || to_char($1, 'AM') end)::citext $$;
create function tsql_str(date, integer) returns citext language sql immutable as 'select tsql_str($1::timestamp, $2)';
create function tsql_str(numeric, integer) returns citext language sql immutable as 'select $1::text::citext';
create function tsql_str(text, integer) returns citext language sql immutable as 'select $1::citext';
create function tsql_str(double precision, integer) returns citext language sql immutable as 'select $1::text::citext';
create function tsql_str(boolean, integer) returns citext language sql immutable as 'select (case when $1 then ''1'' else ''0'' end)::citext';
create function tsql_int(numeric) returns bigint language sql immutable as 'select trunc($1)::bigint';
create function tsql_int(double precision) returns bigint language sql immutable as 'select trunc($1)::bigint';
create function tsql_int(text) returns bigint language sql immutable as 'select trunc(trim($1)::numeric)::bigint';
create function tsql_int(boolean) returns bigint language sql immutable as 'select $1::int::bigint';
create function tsql_int(bigint) returns bigint language sql immutable as 'select $1';

create schema sys;
create sequence sys.clr_seq;
create table sys.assemblies (assembly_id serial primary key, name citext not null, clr_name citext, create_date timestamp default localtimestamp);
create table sys.clr_objects (object_id integer primary key default nextval('sys.clr_seq') + 1000000000, name citext not null unique,
  type citext not null, assembly citext, class_name citext, method_name citext, definition text);
create table sys.triggers (object_id integer primary key default nextval('sys.clr_seq') + 1000000000, name citext not null unique,
  parent_id integer, parent_table citext, is_disabled boolean not null default false, class_name citext, method_name citext, events citext);
create table sys.service_queues (object_id integer primary key default nextval('sys.clr_seq') + 1000000000, name citext not null unique,
  activation_procedure citext, is_activation_enabled boolean default true);
create table sys.services (service_id integer primary key default nextval('sys.clr_seq') + 1000000000, name citext not null unique, queue_name citext);
create table sys.column_names (name citext primary key, cased text not null);
create table sys.messages_queue (id serial primary key, queue_name citext, conversation_handle citext, message_type_name citext, message_body bytea);
create table sys.conversations (conversation_handle citext primary key, from_service citext, to_service citext);
create view sys.procedures as select object_id, name from sys.clr_objects where type in ('P', 'PC');
create view sys.objects as
  select c.oid::int as object_id, c.relname::citext as name, 'U'::citext as type from pg_class c join pg_namespace n on n.oid = c.relnamespace
    where c.relkind = 'r' and n.nspname = 'public'
  union all select object_id, name, type from sys.clr_objects
  union all select object_id, name, 'TA'::citext from sys.triggers;
create view sys.tables as select object_id, name from sys.objects where type = 'U';
create view sysobjects as select object_id as id, name, type as xtype from sys.objects;
create view sys.information_schema_views as select table_catalog::citext as table_catalog, 'dbo'::citext as table_schema,
  table_name::citext as table_name, view_definition::text as view_definition from information_schema.views where table_schema = 'public';
create function object_id(text) returns integer language plpgsql stable as $$
declare n text := lower(replace(replace($1, '[', ''), ']', '')); r integer;
begin
  if n like 'tempdb..%' then n := substr(n, 9); elsif n like 'tempdb.dbo.%' then n := substr(n, 12); end if;
  if n like 'dbo.%' then n := substr(n, 5); end if;
  if n like '#%' and n not like '##%' then
    select c.oid::int into r from pg_class c where c.relname = n and c.relnamespace = pg_my_temp_schema();
    return r;
  end if;
  select c.oid::int into r from pg_class c join pg_namespace s on s.oid = c.relnamespace
    where c.relname = n and (s.nspname = 'public' or c.relnamespace = pg_my_temp_schema()) and c.relkind in ('r', 'v') limit 1;
  if r is null then select object_id into r from sys.objects where name = n::citext limit 1; end if;
  return r;
end $$;
create function object_id(text, text) returns integer language sql stable as 'select object_id($1)';
create function objectproperty(integer, text) returns integer language sql stable as $$
  select case lower($2) when 'isusertable' then (select count(*)::int from sys.objects where object_id = $1 and type = 'U')
    when 'isprocedure' then (select count(*)::int from sys.objects where object_id = $1 and type in ('P', 'PC'))
    else 0 end $$;
create function tsql_clr_fire() returns trigger language plpgsql as $$
declare n bigint; ins text := ''; del text := '';
begin
  if exists (select 1 from sys.triggers where name = TG_ARGV[0] and is_disabled) then return null; end if;
  n := nextval('sys.clr_seq');
  ins := '__ins' || n; del := '__del' || n;
  if TG_OP in ('INSERT', 'UPDATE') then execute format('create temp table %I as select * from new_rows', ins);
  else execute format('create temp table %I as select * from %I.%I where false', ins, TG_TABLE_SCHEMA, TG_TABLE_NAME); end if;
  if TG_OP in ('DELETE', 'UPDATE') then execute format('create temp table %I as select * from old_rows', del);
  else execute format('create temp table %I as select * from %I.%I where false', del, TG_TABLE_SCHEMA, TG_TABLE_NAME); end if;
  raise notice 'CLRTRIGGER|%|%|%|%', TG_ARGV[0], TG_OP, ins, del;
  return null;
end $$;
create function tsql_clr(integer, text[]) returns text language plpgsql volatile as $$
declare r record;
begin
  select seq, value into r from pg_temp.__clr_results where callid = $1 and args is not distinct from $2 order by seq limit 1;
  if not found then raise exception 'no value of CLR call % for these arguments', $1; end if;
  -- each row takes its own value; the last value for these arguments stays for later readers (nested calls)
  if exists (select 1 from pg_temp.__clr_results where callid = $1 and args is not distinct from $2 and seq <> r.seq) then
    delete from pg_temp.__clr_results where seq = r.seq;
  end if;
  return r.value;
end $$;
create function tsql_xml(bytea) returns text language sql immutable as 'select convert_from($1, ''UTF8'')';
create function tsql_xml(text) returns text language sql immutable as 'select $1';
create function tsql_xml_value(text, text) returns text language sql immutable as $$
  -- a fragment of several top-level elements is read inside a root of its own
  select replace(replace(replace(replace(replace((xpath(regexp_replace($2, '(^|\()/', '\1/__root/', 'g') || '/text()',
    ('<__root>' || regexp_replace($1, '^\s*<\?xml[^>]*\?>', '') || '</__root>')::xml))[1]::text,
    '&lt;', '<'), '&gt;', '>'), '&quot;', '"'), '&apos;', ''''), '&amp;', '&') $$;
