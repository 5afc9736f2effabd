-- Reports: the print-job queue of the reports service (ReportServiceController, Allabex.Reports.Client).
-- Plain SQL, safe to run again. Load after 00-schema.sql:
--   PGPASSWORD=web_core psql -h 127.0.0.1 -U web_core -d web_core -v ON_ERROR_STOP=1 -f 002_webcore/db/60-reports.sql

-- print_tasks: print jobs queued in the reports service, per user (the database login) and kind
-- (PrintTypeEnum name: Report, Impt). The list shows name, state, msg and date.
CREATE TABLE IF NOT EXISTS dbo.print_tasks
(
    id         varchar(64)  PRIMARY KEY,
    print_type varchar(16)  NOT NULL DEFAULT 'Report',
    user_name  varchar(128) NOT NULL,
    name       varchar(255),
    state      varchar(64),
    msg        text,
    date       timestamp    NOT NULL DEFAULT now()
);

CREATE INDEX IF NOT EXISTS ix_print_tasks_user ON dbo.print_tasks (user_name, print_type);

-- Print mode (PrintMode name: Client, Service), system value (uid 0); a user's own value overrides
-- it. Jobs are listed from the queue only when the mode is not Client.
INSERT INTO dbo.user_nastr (uid, obj_code, sname, value, data_type)
VALUES (0, 'REPORTS_SERVICE', 'PRINT_MODE', 'Service', 'string')
ON CONFLICT (uid, obj_code, sname) DO NOTHING;

-- The print-task list as an object of the metadata (dbo.meta_object, 10-lists.sql): /ReportService/LoadSchema
-- loads its list schema by this code and replaces the columns with the queue's own five.
INSERT INTO dbo.meta_object (obj_code, name) VALUES ('PRINT_TASKS', 'Задания на печать')
ON CONFLICT (obj_code) DO NOTHING;
