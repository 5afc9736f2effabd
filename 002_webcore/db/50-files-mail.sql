-- Internal mail (MailController, MailManager, the Mail* adapters): messages between participants,
-- their receivers, attachments, related documents and receiver groups. Participants are the
-- database users: a participant's id is dbo.user_id(login).

CREATE TABLE IF NOT EXISTS dbo.mail_message
(
    id          serial       PRIMARY KEY,
    sender_uid  integer      NOT NULL,
    sender_name varchar(128),
    theme       varchar(1024),
    body        text,
    text_body   text,
    state       integer      NOT NULL DEFAULT 0,
    type        integer      NOT NULL DEFAULT 0,
    is_draft    boolean      NOT NULL DEFAULT false,
    send_to     text,
    sign        text,
    sender_deleted boolean   NOT NULL DEFAULT false,
    date        timestamp    NOT NULL DEFAULT now()
);

-- One row per receiver; folder 0 is the inbox, 1 the saved folder.
CREATE TABLE IF NOT EXISTS dbo.mail_receiver
(
    mail_id   integer      NOT NULL REFERENCES dbo.mail_message (id) ON DELETE CASCADE,
    uid       integer      NOT NULL,
    name      varchar(128),
    is_read   boolean      NOT NULL DEFAULT false,
    folder    integer      NOT NULL DEFAULT 0,
    status    varchar(1024),
    PRIMARY KEY (mail_id, uid)
);

CREATE INDEX IF NOT EXISTS ix_mail_receiver_uid ON dbo.mail_receiver (uid);

CREATE TABLE IF NOT EXISTS dbo.mail_attachment
(
    id      serial       PRIMARY KEY,
    mail_id integer      NOT NULL REFERENCES dbo.mail_message (id) ON DELETE CASCADE,
    name    varchar(260) NOT NULL,
    content bytea        NOT NULL
);

CREATE TABLE IF NOT EXISTS dbo.mail_related_document
(
    mail_id  integer      NOT NULL REFERENCES dbo.mail_message (id) ON DELETE CASCADE,
    obj_code varchar(128),
    link     integer,
    name     varchar(1024)
);

-- Receiver groups: a mail sent to a group goes to each of its members. In the receiver list a
-- group stands as the negative of its id.
CREATE TABLE IF NOT EXISTS dbo.mail_group
(
    id   serial       PRIMARY KEY,
    name varchar(255) NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS dbo.mail_group_member
(
    group_id integer NOT NULL REFERENCES dbo.mail_group (id) ON DELETE CASCADE,
    uid      integer NOT NULL,
    PRIMARY KEY (group_id, uid)
);
