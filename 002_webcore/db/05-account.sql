-- Account pages: the login journal (RegistrationModel.RegisterLoginAsync) and user profiles
-- (ProfileService.TryGetUserUidAsync).

CREATE TABLE IF NOT EXISTS dbo.user_login_journal
(
    id         serial       PRIMARY KEY,
    login      varchar(128) NOT NULL,
    host       varchar(64),
    login_time timestamp    NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS dbo.user_profile
(
    uid   uuid         PRIMARY KEY,
    login varchar(128) NOT NULL UNIQUE
);
