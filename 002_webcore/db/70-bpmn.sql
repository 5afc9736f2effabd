-- Business-process routes (BPMN editor, import/export, BPMS lists): the bpms_* tables that
-- Models/BPMN/BPMNConstant.cs spells out, with the column names the editor reads (mixed-case names
-- are quoted so they come back exactly as the client expects them).
-- Each table of a route carries the route's link in "router"; the widget (wizard) tables carry the
-- widget route's system code in "router".

-- Route head.
CREATE TABLE IF NOT EXISTS dbo.bpms_router
(
    link          serial       PRIMARY KEY,
    guid          varchar(36)  NOT NULL,
    router_code   varchar(128) NOT NULL,
    router_name   varchar(255),
    orders        integer,
    desc_note     text,
    is_template   integer      NOT NULL DEFAULT 0,
    router_day    integer,
    router_hour   integer,
    router_minute integer,
    scale         integer      NOT NULL DEFAULT 100,
    start_new_doc integer      NOT NULL DEFAULT 0,
    router_repeat integer      NOT NULL DEFAULT 0
);

-- Objects (nodes) of a route.
CREATE TABLE IF NOT EXISTS dbo.bpms_object
(
    router          integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    obj_code        varchar(128) NOT NULL,
    obj_name        varchar(255),
    note            text,
    type            integer,
    obj_type_code   varchar(128),
    obj_day         integer,
    obj_hour        integer,
    obj_minute      integer,
    "dXPos"         integer,
    "dYPos"         integer,
    "dWidth"        integer,
    "dHeight"       integer,
    lbl_title       varchar(255),
    lbl_dxpos       integer,
    lbl_dypos       integer,
    lbl_dwidth      integer,
    lbl_dheight     integer,
    not_del         integer,
    subrouter       integer,
    subrouter_code  varchar(128),
    subrouter_name  varchar(255),
    obj_code_pair   varchar(128),
    obj_name_pair   varchar(255),
    prop_stat       integer,
    outrouter       integer,
    outrouter_code  varchar(128),
    outrouter_name  varchar(255),
    out_object      integer,
    obj_code_out    varchar(128),
    obj_name_out    varchar(255),
    doc_read_only   integer,
    orders          integer,
    show_draft      integer,
    not_show_ptz    integer,
    allow_del       integer,
    del_history     integer,
    mark_stat       integer,
    deadline_type   integer,
    "сdeadline_type" integer,
    PRIMARY KEY (router, obj_code)
);

-- Connections between objects.
CREATE TABLE IF NOT EXISTS dbo.bpms_object_link
(
    router       integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    objlink_code varchar(128) NOT NULL,
    objlink_name varchar(255),
    note         text,
    objcode_from varchar(128),
    objcode_to   varchar(128),
    in_point     integer,
    out_point    integer,
    "dXPos_from" integer,
    "dYPos_from" integer,
    "dXPos_to"   integer,
    "dYPos_to"   integer,
    lbl_title    varchar(255),
    lbl_dxpos    integer,
    lbl_dypos    integer,
    lbl_dwidth   integer,
    lbl_dheight  integer,
    PRIMARY KEY (router, objlink_code)
);

-- Bend points of a connection.
CREATE TABLE IF NOT EXISTS dbo.bpms_object_link_detail
(
    router       integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    objlink_code varchar(128) NOT NULL,
    "dXPos"      integer,
    "dYPos"      integer,
    orders       integer      NOT NULL,
    fix_draw     integer,
    PRIMARY KEY (router, objlink_code, orders)
);

-- Executors of an object.
CREATE TABLE IF NOT EXISTS dbo.bpms_t_object_executer
(
    router        integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    obj_code      varchar(128) NOT NULL,
    division      integer,
    division_code varchar(128),
    division_name varchar(255),
    executer      integer,
    executer_name varchar(255),
    state_type    integer,
    state_load    integer,
    exec_rule     integer,
    rule_code     varchar(128),
    rule_name     varchar(255),
    rule_var      varchar(128),
    exec_action   integer,
    action_var    varchar(128),
    action_code   varchar(128),
    action_name   varchar(255),
    prop_stat     integer,
    orders        integer
);

-- Transition conditions of a connection.
CREATE TABLE IF NOT EXISTS dbo.bpms_object_link_cond
(
    router       integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    objcode_from varchar(128),
    objcode_to   varchar(128),
    status_code  varchar(128),
    status_name  varchar(255),
    step_status  integer,
    rule_code    varchar(128),
    rule_name    varchar(255),
    rule_var     varchar(128),
    step_rule    integer
);

-- Exit statuses of an object.
CREATE TABLE IF NOT EXISTS dbo.bpms_object_status_out
(
    router          integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    checked         integer,
    obj_code        varchar(128),
    status_code     varchar(128),
    status_name     varchar(255),
    step_status     integer,
    is_success      integer,
    is_sel_exec     integer,
    is_sel_deadline integer,
    is_add_confirm  integer,
    step_rule       integer,
    rule_code       varchar(128),
    rule_name       varchar(255),
    rule_var        varchar(128),
    division        integer,
    division_code   varchar(128),
    division_name   varchar(255),
    orders          integer
);

-- Exit actions of an object.
CREATE TABLE IF NOT EXISTS dbo.bpms_object_action_out
(
    router      integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    type        integer,
    orders      integer,
    obj_code    varchar(128),
    status_code varchar(128),
    status_name varchar(255),
    action_code varchar(128),
    action_name varchar(255),
    action_stat bytea,
    action_var  varchar(128),
    step_status integer,
    step_action integer
);

-- Decisions of an exit action.
CREATE TABLE IF NOT EXISTS dbo.bpms_object_action_rule_out
(
    router      integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    obj_code    varchar(128),
    step_status integer,
    status_code varchar(128),
    step_action integer,
    action_code varchar(128),
    action_rule integer,
    rule_code   varchar(128),
    rule_name   varchar(255),
    rule_var    varchar(128),
    orders      integer
);

-- Timers of an object.
CREATE TABLE IF NOT EXISTS dbo.bpms_object_timer
(
    router            integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    obj_code          varchar(128),
    obj_link          varchar(128),
    start_type        integer,
    start_date        timestamp,
    start_span_day    integer,
    start_span_hour   integer,
    start_span_minute integer,
    timer_span_day    integer,
    timer_span_hour   integer,
    timer_span_minute integer,
    end_span_day      integer,
    end_span_hour     integer,
    end_span_minute   integer,
    timer_action      integer,
    action_code       varchar(128),
    action_name       varchar(255)
);

-- Actions on a timer event.
CREATE TABLE IF NOT EXISTS dbo.bpms_object_timer_action
(
    router       integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    obj_code     varchar(128),
    obj_link     varchar(128),
    type_event   integer,
    timer_action integer,
    action_code  varchar(128),
    action_name  varchar(255)
);

-- Send-on-condition properties of an exit status.
CREATE TABLE IF NOT EXISTS dbo.bpms_object_status_out_conf
(
    router          integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    obj_code        varchar(128),
    step_status_out integer,
    status_code_out varchar(128),
    status_name_out varchar(255),
    step_status     integer,
    status_code     varchar(128),
    status_name     varchar(255)
);

-- Object events.
CREATE TABLE IF NOT EXISTS dbo.bpms_t_object_events
(
    router            integer      NOT NULL REFERENCES dbo.bpms_router (link) ON DELETE CASCADE,
    link              serial,
    obj_code          varchar(128),
    router_event      integer,
    router_event_code varchar(128),
    router_event_name varchar(255),
    step_action       integer,
    action_code       varchar(128),
    action_name       varchar(255),
    orders            integer,
    type              integer,
    guid              varchar(36)
);

-- Schedules of templates (an object's or a route's GUID in bpms_object; SQL Server Agent-style fields).
CREATE TABLE IF NOT EXISTS dbo.bpms_schedules
(
    link                   serial       PRIMARY KEY,
    bpms_object            varchar(36),
    type_schedule          integer,
    obj_code               varchar(128),
    freq_type              integer,
    freq_interval          integer,
    freq_subday_type       integer,
    freq_subday_interval   integer,
    freq_relative_interval integer,
    freq_recurrence_factor integer,
    active_start_date      integer,
    active_start_time      integer,
    active_end_date        integer,
    active_end_time        integer,
    sched_name             varchar(255),
    delay_time             integer,
    delay_day              integer,
    delay_hour             integer,
    delay_minute           integer
);

-- Widget (wizard) routes: "router" is the system-assigned code the widget's nodes refer to.
CREATE TABLE IF NOT EXISTS dbo.bpms_wdt_router
(
    link      serial       PRIMARY KEY,
    router    integer,
    code      varchar(128),
    name      varchar(255),
    sname     varchar(128),
    desc_note text,
    scale     integer      NOT NULL DEFAULT 100,
    guid      varchar(36)
);

CREATE TABLE IF NOT EXISTS dbo.bpms_wdt_object
(
    wdt           serial       PRIMARY KEY,
    bpms_object   varchar(36),
    obj_code      varchar(128),
    obj_name      varchar(255),
    router        integer      NOT NULL,
    obj_type_code varchar(128),
    note          text,
    dxpos         integer,
    dypos         integer,
    dwidth        integer,
    dheight       integer,
    lbl_title     varchar(255),
    lbl_dxpos     integer,
    lbl_dypos     integer,
    lbl_dwidth    integer,
    lbl_dheight   integer,
    orders        integer
);

CREATE TABLE IF NOT EXISTS dbo.bpms_wdt_object_link
(
    wdt          serial       PRIMARY KEY,
    router       integer      NOT NULL,
    objlink_code varchar(128),
    objlink_name varchar(255),
    note         text,
    objcode_from varchar(128),
    objcode_to   varchar(128),
    "dXPos_from" integer,
    "dYPos_from" integer,
    "dXPos_to"   integer,
    "dYPos_to"   integer,
    in_point     integer,
    out_point    integer,
    lbl_title    varchar(255),
    lbl_dxpos    integer,
    lbl_dypos    integer,
    lbl_dwidth   integer,
    lbl_dheight  integer
);

CREATE TABLE IF NOT EXISTS dbo.bpms_wdt_object_link_detail
(
    router       integer      NOT NULL,
    objlink_code varchar(128) NOT NULL,
    "dXPos"      integer,
    "dYPos"      integer,
    orders       integer,
    fix_draw     integer
);

-- Complexes a widget object belongs to.
CREATE TABLE IF NOT EXISTS dbo.bpms_t_wdt_complex
(
    bpms_object      varchar(36),
    wdt              integer,
    complex          integer,
    complex_guid     varchar(36),
    complex_name     varchar(255),
    complex_dbserver varchar(255),
    complex_dbname   varchar(255)
);

-- Object types of the editor's palette, per object code of the route document
-- (null: offered to every route document).
CREATE TABLE IF NOT EXISTS dbo.bpms_object_type
(
    obj_type_code varchar(128) NOT NULL,
    obj_type_name varchar(255) NOT NULL,
    type          integer      NOT NULL,
    obj_code      varchar(128),
    orders        integer,
    is_active     integer      NOT NULL DEFAULT 1
);

CREATE UNIQUE INDEX IF NOT EXISTS ux_bpms_object_type ON dbo.bpms_object_type (obj_type_code, coalesce(obj_code, ''));

INSERT INTO dbo.bpms_object_type (obj_type_code, obj_type_name, type, obj_code, orders)
VALUES ('StartEvent', 'Начало', 1, NULL, 1),
       ('EndEvent', 'Окончание', 2, NULL, 2),
       ('Task', 'Задача', 3, NULL, 3),
       ('Gateway', 'Развилка', 4, NULL, 4),
       ('SubProcess', 'Подпроцесс', 5, NULL, 5),
       ('IntermediateEvent', 'Промежуточное событие', 6, NULL, 6),
       ('Task', 'Документ', 3, 'DOCUMENTS_WIDGET_ROUTER', 1),
       ('SubProcess', 'Маршрут', 5, 'DOCUMENTS_WIDGET_ROUTER', 2)
ON CONFLICT DO NOTHING;

-- The BPMN module's licence key (BPMNAdapter.GetKeyAsync). No key is shipped: the table stays empty.
CREATE TABLE IF NOT EXISTS dbo.bpms_license_key
(
    key_value text      NOT NULL,
    loaded_at timestamp NOT NULL DEFAULT now()
);

-- Documents passing through a route (BPMS tree document list): the route's GUID (bpms_object), the
-- route object (node) the document is at, and the document itself.
CREATE TABLE IF NOT EXISTS dbo.bpms_document
(
    link          serial       PRIMARY KEY,
    bpms_object   varchar(36)  NOT NULL,
    obj_code      varchar(128),
    doc_obj_code  varchar(128),
    doc_link      integer,
    doc_name      varchar(255),
    status_name   varchar(255),
    executer_name varchar(255),
    date_in       timestamp
);

CREATE INDEX IF NOT EXISTS ix_bpms_document_object ON dbo.bpms_document (bpms_object);

-- Configuration of a BPMS object's document list (BPMSTreeDocListAdapter.GetObjectConfigAsync): rows of one
-- configuration (config) of the object; config_code 'grouped_columns' lists the grouping columns.
CREATE TABLE IF NOT EXISTS dbo.bpms_object_config
(
    bpms_object  varchar(36)  NOT NULL,
    config       integer      NOT NULL,
    config_code  varchar(128) NOT NULL,
    config_value text,
    PRIMARY KEY (bpms_object, config, config_code)
);

-- Routes as a dictionary (BPMS dictionaries).
CREATE OR REPLACE FUNCTION dbo.bpms_router_list(p_params jsonb)
    RETURNS TABLE (link integer, guid varchar, router_code varchar, router_name varchar, is_template integer, objects integer)
    LANGUAGE sql
    STABLE
AS $$
    SELECT r.link, r.guid, r.router_code, r.router_name, r.is_template,
           (SELECT count(*)::integer FROM dbo.bpms_object o WHERE o.router = r.link)
      FROM dbo.bpms_router r
     WHERE p_params ->> '@IsTemplate' IS NULL OR r.is_template = (p_params ->> '@IsTemplate')::integer
     ORDER BY r.router_code, r.link
$$;

-- Documents of a BPMS object (the route with GUID @BpmsObject; all when not given), with the route object's name.
CREATE OR REPLACE FUNCTION dbo.bpms_tree_doc_list(p_params jsonb)
    RETURNS TABLE (link integer, bpms_object varchar, router_code varchar, obj_code varchar, obj_name varchar,
                   doc_obj_code varchar, doc_link integer, doc_name varchar, status_name varchar, executer_name varchar,
                   date_in timestamp)
    LANGUAGE sql
    STABLE
AS $$
    SELECT d.link, d.bpms_object, r.router_code, d.obj_code, o.obj_name, d.doc_obj_code, d.doc_link, d.doc_name,
           d.status_name, d.executer_name, d.date_in
      FROM dbo.bpms_document d
           LEFT JOIN dbo.bpms_router r ON r.guid = d.bpms_object
           LEFT JOIN dbo.bpms_object o ON o.router = r.link AND o.obj_code = d.obj_code
     WHERE p_params ->> '@BpmsObject' IS NULL OR d.bpms_object = p_params ->> '@BpmsObject'
     ORDER BY d.date_in, d.link
$$;

-- The route objects in the metadata (dbo.meta_object of db/10-lists.sql): the route editor's object codes and
-- the BPMS lists; the aliases name the route tables in the order the editor loads them.
INSERT INTO dbo.meta_object (obj_code, name, list_proc, close_code)
VALUES ('BPMS_ROUTER', 'Маршруты бизнес-процессов', 'dbo.bpms_router_list', 'link'),
       ('DOCUMENT_ROUTER_MODEL', 'Эталонные маршруты', 'dbo.bpms_router_list', 'link'),
       ('DOCUMENTS_WIDGET_ROUTER', 'Маршруты виджетов', NULL, 'link'),
       ('BPMS_TREE_DOCS', 'Документы бизнес-процесса', 'dbo.bpms_tree_doc_list', 'link')
ON CONFLICT (obj_code) DO NOTHING;

INSERT INTO dbo.meta_object_alias (obj_code, ord, name, key_field, parent_ord, parent_column, child_column)
VALUES ('BPMS_ROUTER', 1, 'bpms_router', 'link', NULL, NULL, NULL),
       ('BPMS_ROUTER', 2, 'bpms_object', 'obj_code', 1, 'link', 'router'),
       ('BPMS_ROUTER', 3, 'bpms_object_link', 'objlink_code', 1, 'link', 'router'),
       ('BPMS_ROUTER', 4, 'bpms_object_link_detail', 'objlink_code', 1, 'link', 'router'),
       ('DOCUMENT_ROUTER_MODEL', 1, 'bpms_router', 'link', NULL, NULL, NULL),
       ('DOCUMENTS_WIDGET_ROUTER', 1, 'bpms_wdt_router', 'link', NULL, NULL, NULL)
ON CONFLICT (obj_code, ord) DO NOTHING;
