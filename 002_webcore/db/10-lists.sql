-- Lists, dictionaries, object settings and schemas, saved filters, find document, access rights from a list,
-- service modes, analytic signs, the production calendar and the list cache.
-- Plain SQL, safe to run again:
--   PGPASSWORD=web_core psql -h 127.0.0.1 -U web_core -d web_core -v ON_ERROR_STOP=1 -f 002_webcore/db/10-lists.sql

-- Objects of the metadata (documents and dictionaries). list_proc is the dbo function that returns the object's
-- list rows: list_proc(p_params jsonb) with the object parameters ("@name" -> value). close_code is the column that
-- holds a row's link; close_code_unique the column that tells rows apart when links repeat.
CREATE TABLE IF NOT EXISTS dbo.meta_object
(
    obj_code          varchar(128) PRIMARY KEY,
    name              varchar(255) NOT NULL,
    list_proc         varchar(255),
    close_code        varchar(128),
    close_code_unique varchar(128),
    init_edit_method  text,
    modified          timestamp    NOT NULL DEFAULT now()
);

-- Names of the tables of an object's data (ord from 1), their key columns and links to a parent table.
CREATE TABLE IF NOT EXISTS dbo.meta_object_alias
(
    obj_code      varchar(128) NOT NULL REFERENCES dbo.meta_object (obj_code) ON DELETE CASCADE,
    ord           integer      NOT NULL,
    name          varchar(128) NOT NULL,
    key_field     varchar(128),
    parent_ord    integer,
    parent_column varchar(128),
    child_column  varchar(128),
    PRIMARY KEY (obj_code, ord)
);

-- Columns of an object's tables: table_ord 1 is the list; the edit form shows every table.
CREATE TABLE IF NOT EXISTS dbo.meta_object_column
(
    obj_code    varchar(128) NOT NULL REFERENCES dbo.meta_object (obj_code) ON DELETE CASCADE,
    table_ord   integer      NOT NULL DEFAULT 1,
    column_name varchar(128) NOT NULL,
    title       varchar(255),
    data_type   varchar(64),
    asp_type    varchar(64),
    ord         integer      NOT NULL DEFAULT 0,
    visible     boolean      NOT NULL DEFAULT true,
    PRIMARY KEY (obj_code, table_ord, column_name)
);

-- Toolbar buttons of an object (doc_code '' for every document of the object).
CREATE TABLE IF NOT EXISTS dbo.meta_toolbar_button
(
    obj_code varchar(128) NOT NULL REFERENCES dbo.meta_object (obj_code) ON DELETE CASCADE,
    doc_code varchar(128) NOT NULL DEFAULT '',
    code     varchar(128) NOT NULL,
    title    varchar(255),
    icon     varchar(128),
    ord      integer      NOT NULL DEFAULT 0,
    visible  boolean      NOT NULL DEFAULT true,
    PRIMARY KEY (obj_code, doc_code, code)
);

-- Link sets keyed by a GUID (DocumentListAdapter.InsertSysLinksAsync): a list loaded with @SRID shows those rows.
CREATE TABLE IF NOT EXISTS dbo.sys_links
(
    srid    varchar(64) NOT NULL,
    link    varchar(64) NOT NULL,
    created timestamp   NOT NULL DEFAULT now(),
    PRIMARY KEY (srid, link)
);

-- Saved list filters of a user (uid = dbo.user_id(login)) for an object: the filter is the client's JSON.
CREATE TABLE IF NOT EXISTS dbo.list_filter
(
    link         serial       PRIMARY KEY,
    obj_code     varchar(128) NOT NULL,
    uid          integer      NOT NULL,
    name         varchar(255) NOT NULL,
    filters      text,
    filter_union varchar(16),
    filter_any   varchar(16),
    modified     timestamp    NOT NULL DEFAULT now()
);

CREATE INDEX IF NOT EXISTS ix_list_filter_obj ON dbo.list_filter (obj_code, uid);

-- Rights on the records of an object set from a list: for the record set rid, the users (uid) that have the mode.
CREATE TABLE IF NOT EXISTS dbo.record_access
(
    obj_code varchar(128) NOT NULL,
    rid      varchar(64)  NOT NULL,
    uid      integer      NOT NULL,
    mode     varchar(32)  NOT NULL,
    PRIMARY KEY (obj_code, rid, uid, mode)
);

-- Service modes of objects: proc(p_links text[], p_dict_links text[], p_params jsonb) runs the mode over the
-- checked rows and returns the protocol rows.
CREATE TABLE IF NOT EXISTS dbo.service_mode
(
    obj_code  varchar(128) NOT NULL REFERENCES dbo.meta_object (obj_code) ON DELETE CASCADE,
    mode_code varchar(128) NOT NULL,
    name      varchar(255) NOT NULL,
    proc      varchar(255) NOT NULL,
    PRIMARY KEY (obj_code, mode_code)
);

-- Analytic signs (tags) and the signs set on documents.
CREATE TABLE IF NOT EXISTS dbo.analytic_sign
(
    code  varchar(64)  PRIMARY KEY,
    name  varchar(255) NOT NULL,
    color varchar(16)
);

CREATE TABLE IF NOT EXISTS dbo.analytic_sign_doc
(
    obj_code  varchar(128) NOT NULL,
    link      varchar(64)  NOT NULL,
    sign_code varchar(64)  NOT NULL REFERENCES dbo.analytic_sign (code) ON DELETE CASCADE,
    note      text,
    set_by    varchar(128) NOT NULL DEFAULT session_user,
    set_time  timestamp    NOT NULL DEFAULT now(),
    PRIMARY KEY (obj_code, link, sign_code)
);

-- Production calendar: the days that differ from the plain week (day_type 0 = work day, 1 = day off, 2 = holiday).
CREATE TABLE IF NOT EXISTS dbo.calendar_day
(
    day      date     PRIMARY KEY,
    day_type smallint NOT NULL
);

-- Activation of the installation (complex): number of workplaces and the registration data; read-only display for
-- system administrators. Nothing is shipped here.
CREATE TABLE IF NOT EXISTS dbo.complex_activation
(
    complex_id        integer PRIMARY KEY,
    workplace_count   integer NOT NULL DEFAULT 0,
    registration_data text
);

-- List cache (SystemSettings:SqlCache database): a cached list is a table list_cache."lc_<id>" holding the list's
-- rows, "__id" (row order) and "checked"; list_cache.registry names each cache, its client and its columns.
CREATE SCHEMA IF NOT EXISTS list_cache;

CREATE TABLE IF NOT EXISTS list_cache.registry
(
    cache_id    varchar(64)  PRIMARY KEY,
    client_id   varchar(200) NOT NULL,
    obj_code    varchar(128),
    cache_table varchar(128) NOT NULL,
    id_column   varchar(128) NOT NULL,
    link_column varchar(128) NOT NULL,
    created     timestamp    NOT NULL DEFAULT now(),
    expires_at  timestamp    NOT NULL
);

INSERT INTO dbo.analytic_sign (code, name, color) VALUES
    ('CHECK', 'На проверке', '#ffcc00'),
    ('URGENT', 'Срочно', '#ff0000')
ON CONFLICT (code) DO NOTHING;

INSERT INTO dbo.calendar_day (day, day_type) VALUES
    ('2024-01-01', 2), ('2024-01-02', 2), ('2024-01-08', 2), ('2024-02-23', 2), ('2024-03-08', 2),
    ('2024-04-27', 0), ('2024-05-01', 2), ('2024-05-09', 2), ('2024-06-12', 2), ('2024-11-04', 2), ('2024-12-28', 0),
    ('2025-01-01', 2), ('2025-01-02', 2), ('2025-01-07', 2), ('2025-05-01', 2), ('2025-05-09', 2), ('2025-06-12', 2),
    ('2025-11-01', 0), ('2025-11-04', 2)
ON CONFLICT (day) DO NOTHING;
