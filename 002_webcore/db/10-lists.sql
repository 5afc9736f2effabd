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

-- Sample data: regions and payments, their lists and settings.
CREATE TABLE IF NOT EXISTS dbo.dict_region
(
    link serial       PRIMARY KEY,
    code varchar(16)  NOT NULL UNIQUE,
    name varchar(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS dbo.doc_payment
(
    link        serial         PRIMARY KEY,
    doc_num     varchar(32)    NOT NULL UNIQUE,
    doc_date    date           NOT NULL,
    region_link integer        NOT NULL REFERENCES dbo.dict_region (link),
    amount      numeric(18, 2) NOT NULL,
    state       varchar(32)    NOT NULL DEFAULT 'Новый'
);

INSERT INTO dbo.dict_region (code, name) VALUES
    ('01', 'Северный район'),
    ('02', 'Южный район'),
    ('03', 'Западный район')
ON CONFLICT (code) DO NOTHING;

INSERT INTO dbo.doc_payment (doc_num, doc_date, region_link, amount, state)
SELECT v.doc_num, v.doc_date::date, r.link, v.amount, v.state
FROM (VALUES
    ('П-1', '2024-01-15', '01', 100.00, 'Новый'),
    ('П-2', '2024-01-20', '01', 250.50, 'Новый'),
    ('П-3', '2024-02-03', '02', 300.00, 'Проведён'),
    ('П-4', '2024-02-10', '02', 49.50, 'Новый'),
    ('П-5', '2024-03-01', '03', 1000.00, 'Проведён'),
    ('П-6', '2024-03-05', '01', 75.25, 'Новый')
) AS v (doc_num, doc_date, region_code, amount, state)
JOIN dbo.dict_region r ON r.code = v.region_code
ON CONFLICT (doc_num) DO NOTHING;

-- dbo.dict_region_list(params): the regions; '@cCode' narrows to one code.
CREATE OR REPLACE FUNCTION dbo.dict_region_list(p_params jsonb)
    RETURNS TABLE (link integer, code varchar, name varchar)
    LANGUAGE sql
    STABLE
AS $$
    SELECT r.link, r.code, r.name
    FROM dbo.dict_region r
    WHERE p_params ->> '@cCode' IS NULL OR r.code = p_params ->> '@cCode'
    ORDER BY r.code
$$;

-- dbo.doc_payment_list(params): the payments with their region; '@nRegion' narrows to one region link.
CREATE OR REPLACE FUNCTION dbo.doc_payment_list(p_params jsonb)
    RETURNS TABLE (link integer, doc_num varchar, doc_date date, region_link integer, region_name varchar,
                   amount numeric, state varchar)
    LANGUAGE sql
    STABLE
AS $$
    SELECT p.link, p.doc_num, p.doc_date, p.region_link, r.name, p.amount, p.state
    FROM dbo.doc_payment p
    JOIN dbo.dict_region r ON r.link = p.region_link
    WHERE p_params ->> '@nRegion' IS NULL OR p.region_link = (p_params ->> '@nRegion')::integer
    ORDER BY p.doc_date, p.link
$$;

-- Service mode SUMVED of DOC_PAYMENT: the summary statement of the checked payments, one row a region
-- (p_params '@nLink' is the statement's own link, shown in each row).
CREATE OR REPLACE FUNCTION dbo.doc_payment_sumved(p_links text[], p_dict_links text[], p_params jsonb)
    RETURNS TABLE (modecode varchar, statement_link varchar, region_name varchar, doc_count bigint, amount numeric)
    LANGUAGE sql
    STABLE
AS $$
    SELECT 'SUMVED'::varchar, (p_params ->> '@nLink')::varchar, r.name, count(*), sum(p.amount)
    FROM dbo.doc_payment p
    JOIN dbo.dict_region r ON r.link = p.region_link
    WHERE p.link::text = ANY (p_links)
      AND (p_dict_links IS NULL OR cardinality(p_dict_links) = 0 OR r.link::text = ANY (p_dict_links))
    GROUP BY r.name
    ORDER BY r.name
$$;

-- Service mode PAY of DOC_PAYMENT: marks the checked new payments as paid and returns them.
CREATE OR REPLACE FUNCTION dbo.doc_payment_pay(p_links text[], p_dict_links text[], p_params jsonb)
    RETURNS TABLE (modecode varchar, link integer, doc_num varchar, state varchar)
    LANGUAGE sql
AS $$
    UPDATE dbo.doc_payment p
    SET state = 'Проведён'
    WHERE p.link::text = ANY (p_links) AND p.state = 'Новый'
    RETURNING 'PAY'::varchar, p.link, p.doc_num, p.state
$$;

INSERT INTO dbo.meta_object (obj_code, name, list_proc, close_code, close_code_unique, init_edit_method) VALUES
    ('DICT_REGION', 'Районы', 'dbo.dict_region_list', 'link', NULL, NULL),
    ('DOC_PAYMENT', 'Платежи', 'dbo.doc_payment_list', 'link', 'doc_num',
     '<Functions><Function Name="SetValue"><Param Name="column"><Value>state</Value></Param><Param Name="value"><Value>Новый</Value></Param></Function></Functions>')
ON CONFLICT (obj_code) DO NOTHING;

INSERT INTO dbo.meta_object_alias (obj_code, ord, name, key_field, parent_ord, parent_column, child_column) VALUES
    ('DICT_REGION', 1, 'region', 'link', NULL, NULL, NULL),
    ('DOC_PAYMENT', 1, 'payment', 'link', NULL, NULL, NULL)
ON CONFLICT (obj_code, ord) DO NOTHING;

INSERT INTO dbo.meta_object_column (obj_code, table_ord, column_name, title, data_type, asp_type, ord, visible) VALUES
    ('DICT_REGION', 1, 'link', 'Ссылка', 'integer', NULL, 1, false),
    ('DICT_REGION', 1, 'code', 'Код', 'varchar', NULL, 2, true),
    ('DICT_REGION', 1, 'name', 'Наименование', 'varchar', NULL, 3, true),
    ('DOC_PAYMENT', 1, 'link', 'Ссылка', 'integer', NULL, 1, false),
    ('DOC_PAYMENT', 1, 'doc_num', 'Номер', 'varchar', NULL, 2, true),
    ('DOC_PAYMENT', 1, 'doc_date', 'Дата', 'date', 'gc_datetime', 3, true),
    ('DOC_PAYMENT', 1, 'region_link', 'Район (ссылка)', 'integer', NULL, 4, false),
    ('DOC_PAYMENT', 1, 'region_name', 'Район', 'varchar', NULL, 5, true),
    ('DOC_PAYMENT', 1, 'amount', 'Сумма', 'numeric', NULL, 6, true),
    ('DOC_PAYMENT', 1, 'state', 'Состояние', 'varchar', NULL, 7, true)
ON CONFLICT (obj_code, table_ord, column_name) DO NOTHING;

INSERT INTO dbo.meta_toolbar_button (obj_code, doc_code, code, title, icon, ord, visible) VALUES
    ('DOC_PAYMENT', '', 'ADD', 'Создать', 'add', 1, true),
    ('DOC_PAYMENT', '', 'PAY', 'Провести', 'pay', 2, true)
ON CONFLICT (obj_code, doc_code, code) DO NOTHING;

INSERT INTO dbo.service_mode (obj_code, mode_code, name, proc) VALUES
    ('DOC_PAYMENT', 'SUMVED', 'Сводная ведомость', 'dbo.doc_payment_sumved'),
    ('DOC_PAYMENT', 'PAY', 'Провести', 'dbo.doc_payment_pay')
ON CONFLICT (obj_code, mode_code) DO NOTHING;

-- Object settings (system values, uid 0): the init method, the search filter and the functions of service modes.
-- INIT_METHOD_REF holds the function list that DOC_PAYMENT's MacroExecuter points to.
INSERT INTO dbo.user_nastr (uid, obj_code, sname, value) VALUES
    (0, 'DOC_PAYMENT', 'OBJECT_INIT_METHOD',
     '<Functions><Function Name="MacroExecuter"><Param Name="object"><Value>DOC_PAYMENT</Value></Param><Param Name="property"><Value>INIT_METHOD_REF</Value></Param></Function></Functions>'),
    (0, 'DOC_PAYMENT', 'INIT_METHOD_REF',
     '<Functions><Function Name="Create"><Param Name="doc"><Value>PAYMENT</Value></Param></Function><Function Name="Copy"><Param Name="doc"><Value>PAYMENT</Value></Param></Function></Functions>'),
    (0, 'DOC_PAYMENT', 'USE_SEARCH_FILTER', '1'),
    (0, 'DOC_PAYMENT', 'SEARCH_FILTER', 'PAYMENT_SEARCH'),
    (0, 'DOC_PAYMENT', 'SEARCH_MAKET', 'PAYMENT_MAKET'),
    (0, 'SUMVED', 'EXECUTE_METHOD',
     '<Functions><Function Name="Print"><Param Name="maket"><Value>SUMVED_FORM</Value></Param></Function></Functions>')
ON CONFLICT (uid, obj_code, sname) DO NOTHING;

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
