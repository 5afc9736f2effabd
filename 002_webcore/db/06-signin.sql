-- Sign-in (LoginManager.LoginUserSessionAsync through ProjectClassModel): the complex this database
-- serves and the administrators of the complex.

-- project_class: the complex (project class) of the database, one row; db_version is the version of
-- the database's schema.
CREATE TABLE IF NOT EXISTS dbo.project_class
(
    complex_id integer      PRIMARY KEY,
    name       varchar(255) NOT NULL,
    db_version varchar(32)
);

INSERT INTO dbo.project_class (complex_id, name, db_version)
VALUES (1, 'web_core', '1')
ON CONFLICT (complex_id) DO NOTHING;

-- complex_user: rights in the complex by database login; a login without a row is an ordinary user.
CREATE TABLE IF NOT EXISTS dbo.complex_user
(
    login            varchar(128) PRIMARY KEY,
    is_admin         boolean      NOT NULL DEFAULT false,
    is_general_admin boolean      NOT NULL DEFAULT false
);
