-- Main menu, desktops, desktop groups and widgets (MainMenuAdapter, DesktopHierarchyAdapter, DesktopGroupAdapter,
-- DesktopTabAdapter, DesktopTreeAdapter). Plain SQL, safe to run again.
-- Users are database roles: a user id is dbo.user_id(login) (the role's oid), the current user is current_user.

-- main_menu: the main menu's items by menu code ("smart"). parent_link null: a top-level item.
-- user_name null: every user sees the item; otherwise only the user with this login.
CREATE TABLE IF NOT EXISTS dbo.main_menu
(
    link        serial       PRIMARY KEY,
    menu_code   varchar(64)  NOT NULL DEFAULT 'smart',
    parent_link integer      REFERENCES dbo.main_menu (link) ON DELETE CASCADE,
    name        varchar(255) NOT NULL,
    image       varchar(128),
    code        varchar(128),
    sort_order  integer      NOT NULL DEFAULT 0,
    user_name   varchar(128)
);

-- main_menu_stamp: when the menu last changed (any insert, update or delete of main_menu); the client keeps its
-- menu while this time is not newer than the one it has.
CREATE TABLE IF NOT EXISTS dbo.main_menu_stamp
(
    id       integer   PRIMARY KEY CHECK (id = 1),
    modified timestamp NOT NULL DEFAULT now()
);

INSERT INTO dbo.main_menu_stamp (id) VALUES (1) ON CONFLICT (id) DO NOTHING;

CREATE OR REPLACE FUNCTION dbo.main_menu_touch()
    RETURNS trigger
    LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE dbo.main_menu_stamp SET modified = clock_timestamp() WHERE id = 1;
    RETURN NULL;
END
$$;

DROP TRIGGER IF EXISTS main_menu_touch ON dbo.main_menu;
CREATE TRIGGER main_menu_touch AFTER INSERT OR UPDATE OR DELETE ON dbo.main_menu
    FOR EACH STATEMENT EXECUTE FUNCTION dbo.main_menu_touch();

-- complex_version(): the version of the complex in this database, "YY.MM" (ComplexVersions.Get). From 21.02 on a
-- desktop's background image is read from the database (LoadImage) instead of a file.
CREATE OR REPLACE FUNCTION dbo.complex_version()
    RETURNS varchar
    LANGUAGE sql
    IMMUTABLE
AS $$
    SELECT '21.02'::varchar
$$;

-- desktop: a user's desktop. id: the client's identifier of the desktop (its background file is bg_<id>.jpg).
-- mode: DesktopViewMode (0 standard, 1 guest, 2 service). owner: the user id of the owner.
-- is_global: a desktop for all users whose owner the administrator sets. background_mode: DesktopBackgroundMode.
CREATE TABLE IF NOT EXISTS dbo.desktop
(
    link            serial       PRIMARY KEY,
    id              varchar(64)  NOT NULL,
    name            varchar(255) NOT NULL,
    mode            integer      NOT NULL DEFAULT 0,
    owner           integer,
    is_active       boolean      NOT NULL DEFAULT true,
    is_global       boolean      NOT NULL DEFAULT false,
    ratio           numeric(10, 4) NOT NULL DEFAULT 1,
    background_mode varchar(32),
    background      bytea,
    modified        timestamp    NOT NULL DEFAULT now()
);

-- desktop_user: the users a desktop is shared with; users 0: every user.
CREATE TABLE IF NOT EXISTS dbo.desktop_user
(
    desktop_link integer NOT NULL REFERENCES dbo.desktop (link) ON DELETE CASCADE,
    users        integer NOT NULL,
    PRIMARY KEY (desktop_link, users)
);

-- desktop_group: the groups (areas) of a desktop, as DesktopGroupSaveOutcome.Items sends them:
-- [0] link, [1] desktop link, [2] name, [3] sort order, [4] code (UNGROUP_CODE: the area outside groups),
-- [5] collapsed, [6] width, [7] height, [8] background mode.
CREATE TABLE IF NOT EXISTS dbo.desktop_group
(
    link            serial       PRIMARY KEY,
    desktop_link    integer      NOT NULL REFERENCES dbo.desktop (link) ON DELETE CASCADE,
    name            varchar(255),
    sort_order      integer      NOT NULL DEFAULT 0,
    code            varchar(64)  NOT NULL,
    collapsed       boolean      NOT NULL DEFAULT false,
    width           integer,
    height          integer,
    background_mode varchar(32),
    UNIQUE (desktop_link, code)
);

-- desktop_widget: the widgets of a desktop, as DesktopGroupSaveOutcome.Widgets sends them (string[19]):
-- [0] link, [1] desktop link, [2] group code, [3] variant code, [4] widget type, [5] row, [6] column, [7] width,
-- [8] height, [9] title, [10] refresh period (s), [11] collapsed, [12] colour, [13] show header, [14] object code,
-- [15] link var, [16] source link, [17] deleted ("1" removes the widget), [18] parameters (XML).
CREATE TABLE IF NOT EXISTS dbo.desktop_widget
(
    link           serial       PRIMARY KEY,
    desktop_link   integer      NOT NULL REFERENCES dbo.desktop (link) ON DELETE CASCADE,
    group_code     varchar(64),
    squery_code    varchar(128),
    widget_type    varchar(32)  NOT NULL,
    row_index      integer      NOT NULL DEFAULT 0,
    column_index   integer      NOT NULL DEFAULT 0,
    width          integer,
    height         integer,
    title          varchar(255),
    refresh_period integer,
    collapsed      boolean      NOT NULL DEFAULT false,
    color          varchar(32),
    show_header    boolean      NOT NULL DEFAULT true,
    obj_code       varchar(128),
    link_var       varchar(128),
    source_link    varchar(128),
    params         text
);

-- widget_query: the queries of a widget variant (a row of object_var, found by its code), run in order; their
-- results are the widget's tables 1, 2, ... after table 0, the variant's title. Table 2 holds the widget's data,
-- table 3 of a list widget its accounts (column caccount), table 1 of a BPMN widget the route (column link).
CREATE TABLE IF NOT EXISTS dbo.widget_query
(
    var_link   integer NOT NULL REFERENCES dbo.object_var (link) ON DELETE CASCADE,
    ord        integer NOT NULL,
    query_text text    NOT NULL,
    PRIMARY KEY (var_link, ord)
);

-- widget_bpmn_doc: the documents that a BPMN route has in work, shown by a BPMN widget (GetBPMNInfoDocAsync).
CREATE TABLE IF NOT EXISTS dbo.widget_bpmn_doc
(
    router_link integer      NOT NULL,
    doc_link    integer      NOT NULL,
    obj_code    varchar(128),
    doc_name    varchar(255),
    state       varchar(64),
    PRIMARY KEY (router_link, doc_link)
);

-- The shipped menu (for every user).
INSERT INTO dbo.main_menu (menu_code, parent_link, name, image, code, sort_order)
SELECT 'smart', NULL, v.name, v.image, v.code, v.sort_order
FROM (VALUES ('Документы', 'folder', 'MENU_DOCUMENTS', 1),
             ('Справочники', 'folder', 'MENU_DICTIONARIES', 2),
             ('Отчёты', 'report', 'REPORTS', 3)) AS v (name, image, code, sort_order)
WHERE NOT EXISTS (SELECT 1 FROM dbo.main_menu m WHERE m.menu_code = 'smart' AND m.code = v.code);

INSERT INTO dbo.main_menu (menu_code, parent_link, name, image, code, sort_order)
SELECT 'smart', p.link, v.name, v.image, v.code, v.sort_order
FROM (VALUES ('MENU_DOCUMENTS', 'Платёжные поручения', 'doc', 'DOC_PAY_ORDER', 1),
             ('MENU_DOCUMENTS', 'Заявки на кассовый расход', 'doc', 'DOC_REQUEST', 2),
             ('MENU_DICTIONARIES', 'Организации', 'dict', 'DICTIONARY_ORG', 1)) AS v (parent_code, name, image, code, sort_order)
JOIN dbo.main_menu p ON p.menu_code = 'smart' AND p.code = v.parent_code
WHERE NOT EXISTS (SELECT 1 FROM dbo.main_menu m WHERE m.menu_code = 'smart' AND m.code = v.code);
