-- Settings (SettingsAdapter, ObjSettingsAdapter), the working period (BusinessPeriodAdapter), the work calendar
-- (WorkSchedulerAdapter), the other databases to print from (PrintFromVariousDBAdapter) and the server jobs catalogue
-- (ServerJobEditAdapter). Plain SQL, safe to run again. Values live in dbo.user_nastr (00-schema.sql).
-- Users are database roles: a user id is dbo.user_id(login); a user's groups are the roles it is a member of.

-- obj_property: the settings an object has (the per-object settings editor): name, data type (CHAR, INT, NUMERIC,
-- DATETIME, BOOL, CASE, REFER, DIRPATH), dictionary of a REFER setting, variants of a CASE setting ("#a#b#c",
-- the value is the 1-based index), group in the editor's tree.
CREATE TABLE IF NOT EXISTS dbo.obj_property
(
    obj_code    varchar(128) NOT NULL,
    sname       varchar(128) NOT NULL,
    name        varchar(255) NOT NULL,
    data_type   varchar(32)  NOT NULL DEFAULT 'CHAR',
    dict_code   varchar(128),
    case_values text,
    group_name  varchar(255),
    sort_order  integer      NOT NULL DEFAULT 0,
    PRIMARY KEY (obj_code, sname)
);

-- user_nastr_refer: the links (records of a dictionary) a REFER setting holds, per user; uid 0: the system's.
CREATE TABLE IF NOT EXISTS dbo.user_nastr_refer
(
    uid       integer      NOT NULL DEFAULT 0,
    obj_code  varchar(128) NOT NULL,
    sname     varchar(128) NOT NULL,
    link      varchar(64)  NOT NULL,
    dict_code varchar(128),
    PRIMARY KEY (uid, obj_code, sname, link)
);

-- object_access: the access mask of an object (1 read, 2 use, 4 administer) per user or group; uid 0: every user.
CREATE TABLE IF NOT EXISTS dbo.object_access
(
    obj_code varchar(128) NOT NULL,
    uid      integer      NOT NULL DEFAULT 0,
    access   integer      NOT NULL,
    PRIMARY KEY (obj_code, uid)
);

-- business_period: a user's working period: the working date, the period around it and how it was chosen
-- (SelectListPeriod: 1 day, 2 week, 3 month, 4 quarter, 5 year, 6 custom); is_change_date: move to today each morning.
CREATE TABLE IF NOT EXISTS dbo.business_period
(
    uid             integer PRIMARY KEY,
    work_date       date    NOT NULL,
    begin_date      date    NOT NULL,
    end_date        date    NOT NULL,
    is_change_date  boolean NOT NULL DEFAULT false,
    selected_period integer NOT NULL DEFAULT 3,
    CHECK (begin_date <= end_date)
);

-- work_event: the work calendar: holidays and working days off the usual week, and events.
CREATE TABLE IF NOT EXISTS dbo.work_event
(
    link       serial       PRIMARY KEY,
    title      varchar(255) NOT NULL,
    start_date timestamp    NOT NULL,
    end_date   timestamp    NOT NULL,
    all_day    boolean      NOT NULL DEFAULT true,
    is_holiday boolean      NOT NULL DEFAULT false,
    note       text,
    CHECK (start_date <= end_date)
);

-- various_db: the other databases a user may print reports from (connection: server, database, type).
-- The connection uses the user's own login and password.
CREATE TABLE IF NOT EXISTS dbo.various_db
(
    link             serial       PRIMARY KEY,
    name             varchar(255) NOT NULL,
    server           varchar(255) NOT NULL,
    database_name    varchar(128) NOT NULL,
    data_source_type varchar(32)  NOT NULL DEFAULT 'PostgreSQL',
    report_code      varchar(128),
    UNIQUE (server, database_name)
);

-- report_variant: report variants and print forms (maket) by query code, read from whichever database is printed from.
CREATE TABLE IF NOT EXISTS dbo.report_variant
(
    link        serial       PRIMARY KEY,
    squery_code varchar(128) NOT NULL,
    name        varchar(255) NOT NULL,
    is_maket    boolean      NOT NULL DEFAULT false,
    template    text
);

-- server_job, server_job_step: the server jobs catalogue. On SQL Server these are SQL Server Agent's jobs
-- (msdb.dbo.sysjobs, sysjobsteps, sysschedules); PostgreSQL has no agent, so these plain tables stand in for the catalogue
-- the editor reads and writes. Nothing runs the jobs here.
CREATE TABLE IF NOT EXISTS dbo.server_job
(
    job_id      uuid         PRIMARY KEY,
    name        varchar(128) NOT NULL UNIQUE,
    description text,
    enabled     boolean      NOT NULL DEFAULT true,
    schedule    varchar(255),
    owner_login varchar(128) NOT NULL DEFAULT current_user,
    modified    timestamp    NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS dbo.server_job_step
(
    job_id    uuid         NOT NULL REFERENCES dbo.server_job (job_id) ON DELETE CASCADE,
    step_id   integer      NOT NULL,
    step_name varchar(128) NOT NULL,
    command   text         NOT NULL,
    PRIMARY KEY (job_id, step_id)
);

-- server_job_command: what a job step may run (CheckCommand): a command is allowed when it starts with one of these.
CREATE TABLE IF NOT EXISTS dbo.server_job_command
(
    prefix varchar(128) PRIMARY KEY
);

-- Shipped settings, their system values and access.
INSERT INTO dbo.obj_property (obj_code, sname, name, data_type, dict_code, case_values, group_name, sort_order) VALUES
    ('NASTR_SHOW_DOC_SPISOK', 'CASE_VALUE', 'Периоды отбора документов', 'CHAR', NULL, NULL, 'Общие', 1),
    ('DOCUMENTS_MONITOR', 'NASTR_REFRESH_PERIOD', 'Период обновления монитора документов, с', 'INT', NULL, NULL, 'Монитор документов', 1),
    ('DOCUMENTS_MONITOR', 'USE_TYPE_DOC', 'Виды документов монитора', 'REFER', 'DICTIONARY_DOC_TYPE', NULL, 'Монитор документов', 2),
    ('DOCUMENTS_MONITOR', 'SHOW_DELETED', 'Показывать удалённые', 'BOOL', NULL, NULL, 'Монитор документов', 3),
    ('DOCUMENTS_MONITOR', 'START_DATE', 'Дата начала отбора', 'DATETIME', NULL, NULL, 'Отбор', 4),
    ('DOCUMENTS_MONITOR', 'SORT_MODE', 'Порядок', 'CASE', NULL, '#По дате#По номеру#По сумме', 'Отбор', 5),
    ('DOCUMENTS_MONITOR', 'EXPORT_DIR', 'Папка выгрузки', 'DIRPATH', NULL, NULL, 'Отбор', 6),
    ('DOC_PAY_ORDER', 'NASTR_AUTO_NUMBER', 'Автонумерация', 'CHAR', NULL, NULL, 'Нумерация', 1),
    ('DOC_PAY_ORDER', 'AUTOMAT_DICTIONARY', 'Автоматический выбор справочников', 'BOOL', NULL, NULL, 'Справочники', 2),
    ('DOC_PAY_ORDER', 'nastr_default_doc_eks', 'Документ Казначейства по умолчанию', 'CHAR', NULL, NULL, 'Казначейство', 3),
    ('DOC_INCOME_EKS', 'SNAME', 'Краткое наименование', 'CHAR', NULL, NULL, 'Общие', 1),
    ('DICTIONARY_KBK_GRBS', 'SNAME', 'Знаков в наименовании ГРБС', 'INT', NULL, NULL, 'Общие', 1),
    ('DICTIONARY_KBK_RZPR', 'SNAME', 'Знаков в наименовании раздела', 'INT', NULL, NULL, 'Общие', 1),
    ('DICTIONARY_KBK_CSR', 'SNAME', 'Знаков в наименовании целевой статьи', 'INT', NULL, NULL, 'Общие', 1),
    ('DICTIONARY_KBK_VR', 'SNAME', 'Знаков в наименовании вида расходов', 'INT', NULL, NULL, 'Общие', 1),
    ('DICTIONARY_KBK_KOSGU', 'SNAME', 'Знаков в наименовании КОСГУ', 'INT', NULL, NULL, 'Общие', 1)
ON CONFLICT (obj_code, sname) DO NOTHING;

INSERT INTO dbo.user_nastr (uid, obj_code, sname, value, data_type) VALUES
    (0, 'NASTR_SHOW_DOC_SPISOK', 'CASE_VALUE', '1#День#Неделя#Месяц#Квартал#Год#Период', 'CHAR'),
    (0, 'DOCUMENTS_MONITOR', 'NASTR_REFRESH_PERIOD', '60', 'INT'),
    (0, 'DOCUMENTS_MONITOR', 'SHOW_DELETED', '0', 'BOOL'),
    (0, 'DOCUMENTS_MONITOR', 'START_DATE', '20240101', 'DATETIME'),
    (0, 'DOCUMENTS_MONITOR', 'SORT_MODE', '1', 'CASE'),
    (0, 'DOC_PAY_ORDER', 'NASTR_AUTO_NUMBER', 'PP-{N}', 'CHAR'),
    (0, 'DOC_PAY_ORDER', 'AUTOMAT_DICTIONARY', '1', 'BOOL'),
    (0, 'DOC_PAY_ORDER', 'nastr_default_doc_eks', 'DOC_INCOME_EKS', 'CHAR'),
    (0, 'DOC_INCOME_EKS', 'SNAME', 'Заявка ЭКС', 'CHAR'),
    (0, 'DICTIONARY_KBK_GRBS', 'SNAME', '40', 'INT'),
    (0, 'DICTIONARY_KBK_RZPR', 'SNAME', '60', 'INT'),
    (0, 'DICTIONARY_KBK_CSR', 'SNAME', '80', 'INT'),
    (0, 'DICTIONARY_KBK_VR', 'SNAME', '60', 'INT'),
    (0, 'DICTIONARY_KBK_KOSGU', 'SNAME', '50', 'INT')
ON CONFLICT (uid, obj_code, sname) DO NOTHING;

INSERT INTO dbo.user_nastr_refer (uid, obj_code, sname, link, dict_code) VALUES
    (0, 'DOCUMENTS_MONITOR', 'USE_TYPE_DOC', '1', 'DICTIONARY_DOC_TYPE'),
    (0, 'DOCUMENTS_MONITOR', 'USE_TYPE_DOC', '2', 'DICTIONARY_DOC_TYPE')
ON CONFLICT DO NOTHING;

INSERT INTO dbo.object_access (obj_code, uid, access) VALUES
    ('DICTIONARY_CALC_ACCOUNT', 0, 3),
    ('DICTIONARY_PERSONAL_ACCOUNT', 0, 1)
ON CONFLICT (obj_code, uid) DO NOTHING;

INSERT INTO dbo.various_db (name, server, database_name, data_source_type, report_code)
SELECT 'Эта база (web_core)', '127.0.0.1', current_database(), 'PostgreSQL', 'REPORT_BALANCE'
ON CONFLICT (server, database_name) DO NOTHING;

INSERT INTO dbo.report_variant (squery_code, name, is_maket, template)
SELECT v.squery_code, v.name, v.is_maket, v.template
FROM (VALUES ('REPORT_BALANCE', 'Баланс: форма 0503130', true, 'Баланс на {date}'),
             ('REPORT_BALANCE', 'Баланс: вариант пользователя', false, NULL)) AS v (squery_code, name, is_maket, template)
WHERE NOT EXISTS (SELECT 1 FROM dbo.report_variant r WHERE r.squery_code = v.squery_code AND r.name = v.name);

INSERT INTO dbo.server_job_command (prefix) VALUES ('SELECT '), ('CALL '), ('VACUUM '), ('ANALYZE ')
ON CONFLICT (prefix) DO NOTHING;

INSERT INTO dbo.server_job (job_id, name, description, enabled, schedule)
VALUES ('6d3c1e2a-0000-4000-8000-000000000001', 'Пересчёт остатков', 'Ночной пересчёт остатков на счетах', true, 'ежедневно 02:00')
ON CONFLICT (job_id) DO NOTHING;

INSERT INTO dbo.server_job_step (job_id, step_id, step_name, command)
VALUES ('6d3c1e2a-0000-4000-8000-000000000001', 1, 'Пересчёт', 'SELECT 1')
ON CONFLICT (job_id, step_id) DO NOTHING;
