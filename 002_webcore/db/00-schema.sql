-- Schema of the web_core database on PostgreSQL: the tables and dbo functions the jobs use.
-- Plain SQL, safe to run again. Load it as the database owner:
--   PGPASSWORD=web_core psql -h 127.0.0.1 -U web_core -d web_core -v ON_ERROR_STOP=1 -f 002_webcore/db/00-schema.sql
-- The numbered files beside it add the tables, views and functions of each area's jobs.

CREATE SCHEMA IF NOT EXISTS dbo;

-- Names the code writes without a schema (USER_NASTR, object_var) are found in dbo.
DO $$
BEGIN
    EXECUTE format('ALTER DATABASE %I SET search_path = dbo, public', current_database());
END
$$;

-- dbo.user_id(login): the id of the database user with this login, or null when there is none
-- (SQL Server's USER_ID). Users sign in to the database with their own login, so a user is a role.
CREATE OR REPLACE FUNCTION dbo.user_id(login text)
    RETURNS integer
    LANGUAGE sql
    STABLE
AS $$
    SELECT oid::integer FROM pg_catalog.pg_roles WHERE rolname = login
$$;

-- USER_NASTR: settings values by object code (OBJ_CODE) and setting name (SNAME), per user;
-- uid 0 holds the system value.
CREATE TABLE IF NOT EXISTS dbo.user_nastr
(
    uid       integer      NOT NULL DEFAULT 0,
    obj_code  varchar(128) NOT NULL,
    sname     varchar(128) NOT NULL,
    value     text,
    data_type varchar(32),
    PRIMARY KEY (uid, obj_code, sname)
);

-- object_var: variants of objects (report variants, user queries), found by code.
CREATE TABLE IF NOT EXISTS dbo.object_var
(
    link      serial       PRIMARY KEY,
    object    integer      NOT NULL,
    link_self integer,
    code      varchar(128) NOT NULL,
    name      varchar(255),
    users     integer
);

CREATE INDEX IF NOT EXISTS ix_object_var_code ON dbo.object_var (code);
