-- Administration: users and groups of the complex (batch creation, the users-and-groups tree),
-- and the stand-in for SQL Server's server-side trace catalogue (SQL trace files).

-- users_groups: users (user_type 0) and groups (user_type 1) of the complex; arm_link is the
-- workplace a user opens.
CREATE TABLE IF NOT EXISTS dbo.users_groups
(
    link      serial       PRIMARY KEY,
    name      varchar(128) NOT NULL UNIQUE,
    user_type integer      NOT NULL DEFAULT 0,
    uid       uuid         NOT NULL DEFAULT gen_random_uuid(),
    note      text,
    arm_link  integer,
    created   timestamp    NOT NULL DEFAULT now()
);

-- users_password: the generated password of a user created in a batch, as a PBKDF2 hash.
CREATE TABLE IF NOT EXISTS dbo.users_password
(
    user_link     integer PRIMARY KEY REFERENCES dbo.users_groups (link) ON DELETE CASCADE,
    password_hash text    NOT NULL
);

-- users_group_member: the groups a user belongs to.
CREATE TABLE IF NOT EXISTS dbo.users_group_member
(
    group_link integer NOT NULL REFERENCES dbo.users_groups (link) ON DELETE CASCADE,
    user_link  integer NOT NULL REFERENCES dbo.users_groups (link) ON DELETE CASCADE,
    PRIMARY KEY (group_link, user_link)
);

-- users_bcorr: the budget correspondents a user works for.
CREATE TABLE IF NOT EXISTS dbo.users_bcorr
(
    user_link integer NOT NULL REFERENCES dbo.users_groups (link) ON DELETE CASCADE,
    bcorr     integer NOT NULL,
    PRIMARY KEY (user_link, bcorr)
);

-- Stand-in for SQL Server's server-side trace catalogue (sys.traces and the events of the .trc
-- files, which PostgreSQL does not have): trace_standin_trace is one trace and its file (status 1
-- while running), trace_standin_event the events recorded in that file. Times are UTC.
CREATE TABLE IF NOT EXISTS dbo.trace_standin_trace
(
    trace_id      serial       PRIMARY KEY,
    tracing_file  varchar(260) NOT NULL UNIQUE,
    database_name varchar(128) NOT NULL,
    status        integer      NOT NULL DEFAULT 1,
    start_time    timestamp    NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    stop_time     timestamp
);

CREATE TABLE IF NOT EXISTS dbo.trace_standin_event
(
    event_id         bigserial    PRIMARY KEY,
    trace_id         integer      NOT NULL REFERENCES dbo.trace_standin_trace (trace_id) ON DELETE CASCADE,
    event_class      varchar(64)  NOT NULL,
    text_data        text,
    login_name       varchar(128),
    database_name    varchar(128),
    application_name varchar(128),
    start_time       timestamp    NOT NULL,
    duration_ms      double precision,
    error            text
);

-- The user document (UsersTreeController, DocumentEditAdapter): object USERS, its tables in order:
-- the user, the groups the user belongs to and the user's budget correspondents.
INSERT INTO dbo.meta_object (obj_code, name, list_proc, close_code, close_code_unique, init_edit_method) VALUES
    ('USERS', 'Пользователи и группы', NULL, 'link', NULL, NULL)
ON CONFLICT (obj_code) DO NOTHING;

INSERT INTO dbo.meta_object_alias (obj_code, ord, name, key_field, parent_ord, parent_column, child_column) VALUES
    ('USERS', 1, 'users_groups', 'link', NULL, NULL, NULL),
    ('USERS', 2, 'users_group_member', 'user_link', 1, 'link', 'user_link'),
    ('USERS', 3, 'users_bcorr', 'user_link', 1, 'link', 'user_link')
ON CONFLICT (obj_code, ord) DO NOTHING;
