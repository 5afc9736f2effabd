-- Document signing: the documents offered for signing, their attached files and the signatures made
-- on them; the data a signed object gives for signing (its service mode SIGN_DATA); the signing settings.
-- Plain SQL, safe to run again; needs 10-lists.sql (meta_object, service_mode):
--   PGPASSWORD=web_core psql -h 127.0.0.1 -U web_core -d web_core -v ON_ERROR_STOP=1 -f 002_webcore/db/80-sign.sql

-- Documents to sign. t_text is the text that is signed: plain text, or the XML of an XML document, whose
-- signed_info holds the XMLDSig SignedInfo template the signature is made on. guid names the text as a signed item.
CREATE TABLE IF NOT EXISTS dbo.sign_document
(
    link        serial       PRIMARY KEY,
    guid        uuid         NOT NULL UNIQUE DEFAULT gen_random_uuid(),
    obj_code    varchar(128) NOT NULL,
    doc_num     varchar(32)  NOT NULL,
    doc_date    date         NOT NULL,
    type_doc    varchar(128),
    doc_note    varchar(255),
    t_text      text,
    signed_info text,
    state       varchar(32)  NOT NULL DEFAULT 'Новый',
    UNIQUE (obj_code, doc_num)
);

-- Files attached to a document, kept in the file storage under file_path; guid names the file as a signed item.
CREATE TABLE IF NOT EXISTS dbo.sign_document_file
(
    link      serial        PRIMARY KEY,
    guid      uuid          NOT NULL UNIQUE DEFAULT gen_random_uuid(),
    doc_link  integer       NOT NULL REFERENCES dbo.sign_document (link) ON DELETE CASCADE,
    file_path varchar(1024) NOT NULL,
    file_type varchar(64),
    UNIQUE (doc_link, file_path)
);

-- Signatures: one row a signed item (the text of doc_link, or its file file_link). signature is base64 (CMS, or the
-- signature value of an XML document's SignedInfo); signed_data the text or SignedInfo that was signed.
CREATE TABLE IF NOT EXISTS dbo.sign_signature
(
    link             serial       PRIMARY KEY,
    doc_link         integer      NOT NULL REFERENCES dbo.sign_document (link) ON DELETE CASCADE,
    file_link        integer      REFERENCES dbo.sign_document_file (link) ON DELETE CASCADE,
    signature        text         NOT NULL,
    signed_data      text,
    signed_info_type varchar(16),
    hash             text,
    cert_serial      varchar(128),
    cert_subject     text,
    cert_issuer      text,
    not_before       timestamp,
    not_after        timestamp,
    is_container     boolean      NOT NULL DEFAULT false,
    cert_included    boolean      NOT NULL DEFAULT false,
    timestamped      boolean      NOT NULL DEFAULT false,
    enhanced         boolean      NOT NULL DEFAULT false,
    level            varchar(32),
    params           jsonb,
    signed_by        varchar(128) NOT NULL DEFAULT current_user,
    signed_at        timestamp    NOT NULL DEFAULT now()
);

CREATE INDEX IF NOT EXISTS ix_sign_signature_doc ON dbo.sign_signature (doc_link);

-- dbo.sign_document_data(links, dict links, params): the items to sign of the documents p_links of object
-- '@objCode': a row for each document's text (is_od false; an XML document's text comes as base64 of its UTF-8
-- bytes, with its SignedInfo template) and, unless '@imgWithDoc' is 0, a row for each attached file (is_od true,
-- data is the file's path in the storage), narrowed by '@imgWithDocTypes' (file types, comma separated) and
-- 'imgPattern' (a LIKE pattern on the path).
CREATE OR REPLACE FUNCTION dbo.sign_document_data(p_links text[], p_dict_links text[], p_params jsonb)
    RETURNS TABLE (id uuid, link integer, is_od boolean, data text, view_data text, file text, signed_info text,
                   doc_note varchar, type_doc varchar, table_name varchar, db_object varchar, data_values jsonb)
    LANGUAGE sql
    STABLE
AS $$
    SELECT d.guid, d.link, false,
           CASE WHEN d.signed_info IS NULL THEN d.t_text
                ELSE translate(encode(convert_to(d.t_text, 'UTF8'), 'base64'), E'\n', '') END,
           d.t_text, NULL::text, d.signed_info, d.doc_note, d.type_doc, 'sign_document'::varchar, d.obj_code,
           jsonb_build_array(
               jsonb_build_object('Orders', 1, 'Code', 'doc_num', 'Value', d.doc_num),
               jsonb_build_object('Orders', 2, 'Code', 'doc_date', 'Value', to_char(d.doc_date, 'DD.MM.YYYY')),
               jsonb_build_object('Orders', 3, 'Code', 'state', 'Value', d.state))
    FROM dbo.sign_document d
    WHERE d.link::text = ANY (p_links) AND upper(d.obj_code) = upper(p_params ->> '@objCode')
    UNION ALL
    SELECT f.guid, d.link, true, f.file_path, f.file_path, f.file_path, NULL::text, d.doc_note, d.type_doc,
           'sign_document_file'::varchar, d.obj_code, NULL::jsonb
    FROM dbo.sign_document d
    JOIN dbo.sign_document_file f ON f.doc_link = d.link
    WHERE d.link::text = ANY (p_links) AND upper(d.obj_code) = upper(p_params ->> '@objCode')
      AND coalesce(p_params ->> '@imgWithDoc', '1') <> '0'
      AND (coalesce(p_params ->> '@imgWithDocTypes', '') = ''
           OR f.file_type = ANY (string_to_array(replace(p_params ->> '@imgWithDocTypes', ' ', ''), ',')))
      AND (coalesce(p_params ->> 'imgPattern', '') = '' OR f.file_path LIKE p_params ->> 'imgPattern')
    ORDER BY 2, 3, 6
$$;

-- dbo.sign_signature_save(item, ...): stores the signature of the signed item p_item (a document's text or file
-- guid) and returns its link. The text signed must be the document's text as it is now (p_signed_info_type is
-- null for texts and files; an XML document's signed data is its SignedInfo). p_params: 'commitdoc' = 1 marks the
-- document approved, 'acceptdoc' = 1 accepted.
CREATE OR REPLACE FUNCTION dbo.sign_signature_save(p_item uuid, p_signature text, p_signed_data text,
    p_signed_info_type text, p_hash text, p_cert_serial text, p_cert_subject text, p_cert_issuer text,
    p_not_before timestamp, p_not_after timestamp, p_is_container boolean, p_cert_included boolean,
    p_timestamped boolean, p_enhanced boolean, p_level text, p_params jsonb)
    RETURNS integer
    LANGUAGE plpgsql
AS $$
DECLARE
    v_doc  dbo.sign_document;
    v_file integer;
    v_link integer;
BEGIN
    SELECT * INTO v_doc FROM dbo.sign_document WHERE guid = p_item;
    IF NOT FOUND THEN
        SELECT f.link INTO v_file FROM dbo.sign_document_file f WHERE f.guid = p_item;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Подписанные данные % не найдены', p_item;
        END IF;
        SELECT d.* INTO v_doc FROM dbo.sign_document d JOIN dbo.sign_document_file f ON f.doc_link = d.link
        WHERE f.link = v_file;
    ELSIF p_signed_info_type IS NULL AND p_signed_data IS DISTINCT FROM v_doc.t_text THEN
        RAISE EXCEPTION 'Документ % изменён после чтения данных для подписи', v_doc.doc_num;
    END IF;

    INSERT INTO dbo.sign_signature (doc_link, file_link, signature, signed_data, signed_info_type, hash, cert_serial,
                                    cert_subject, cert_issuer, not_before, not_after, is_container, cert_included,
                                    timestamped, enhanced, level, params)
    VALUES (v_doc.link, v_file, p_signature, p_signed_data, p_signed_info_type, p_hash, p_cert_serial, p_cert_subject,
            p_cert_issuer, p_not_before, p_not_after, coalesce(p_is_container, false), coalesce(p_cert_included, false),
            coalesce(p_timestamped, false), coalesce(p_enhanced, false), p_level, p_params)
    RETURNING link INTO v_link;

    IF p_params ->> 'commitdoc' = '1' THEN
        UPDATE dbo.sign_document SET state = 'Утверждён' WHERE link = v_doc.link;
    ELSIF p_params ->> 'acceptdoc' = '1' THEN
        UPDATE dbo.sign_document SET state = 'Принят' WHERE link = v_doc.link;
    END IF;

    RETURN v_link;
END
$$;

-- The signed objects: letters (text with attached files) and notices (XML).
INSERT INTO dbo.meta_object (obj_code, name, list_proc, close_code, close_code_unique, init_edit_method) VALUES
    ('DOC_LETTER', 'Письма', NULL, 'link', NULL, NULL),
    ('DOC_NOTICE', 'Уведомления (XML)', NULL, 'link', NULL, NULL)
ON CONFLICT (obj_code) DO NOTHING;

INSERT INTO dbo.service_mode (obj_code, mode_code, name, proc) VALUES
    ('DOC_LETTER', 'SIGN_DATA', 'Данные для подписи', 'dbo.sign_document_data'),
    ('DOC_NOTICE', 'SIGN_DATA', 'Данные для подписи', 'dbo.sign_document_data')
ON CONFLICT (obj_code, mode_code) DO NOTHING;

-- Settings (system values, uid 0): the documents' table of each object; the signing settings (NASTR_EDS):
-- certificate filters, the user's key, the time-stamp service and the crypto provider of the signing client; the
-- file storage of the attached files (NASTR_IMAGES: the storage stand-in stubs/FileServices at its usual address).
INSERT INTO dbo.user_nastr (uid, obj_code, sname, value) VALUES
    (0, 'NASTR_IMAGES', 'STORAGE_ADDRESS', 'http://127.0.0.1:5200/UploadService'),
    (0, 'DOC_LETTER', 'SQL_TABLE_NAME', 'sign_document'),
    (0, 'DOC_NOTICE', 'SQL_TABLE_NAME', 'sign_document'),
    (0, 'NASTR_EDS', 'FILTER_OID', '1.3.6.1.5.5.7.3.4'),
    (0, 'NASTR_EDS', 'PROVIDER', 'CryptoPro CSP')
ON CONFLICT (uid, obj_code, sname) DO NOTHING;
