-- SMEV 3 exchange, SMU document status history and metadata queries, the Rosreestr Online (ROI) dictionary.
-- Plain SQL, safe to run again:
--   PGPASSWORD=web_core psql -h 127.0.0.1 -U web_core -d web_core -v ON_ERROR_STOP=1 -f 002_webcore/db/90-smev.sql
-- Needs 10-lists.sql (dbo.meta_object and its columns).

-- SMU applications (municipal services): the documents that the exchange and the status history use.
CREATE TABLE IF NOT EXISTS dbo.smu_document
(
    link      serial       PRIMARY KEY,
    obj_code  varchar(128) NOT NULL,
    num       varchar(32)  NOT NULL,
    doc_date  date         NOT NULL,
    status    varchar(64)  NOT NULL,
    cad_num   varchar(40),
    declarant varchar(255),
    address   varchar(500),
    UNIQUE (obj_code, num)
);

-- Status changes of documents (any object): the newest row of a document is its current status.
CREATE TABLE IF NOT EXISTS dbo.document_status_history
(
    id          serial       PRIMARY KEY,
    obj_code    varchar(128) NOT NULL,
    link        varchar(64)  NOT NULL,
    status_code varchar(64)  NOT NULL,
    status_name varchar(255) NOT NULL,
    changed_at  timestamp    NOT NULL DEFAULT now(),
    changed_by  varchar(128) NOT NULL DEFAULT session_user,
    note        text
);

CREATE INDEX IF NOT EXISTS ix_document_status_history_doc ON dbo.document_status_history (obj_code, link, changed_at);

-- Queries of the metadata (SMUMeta/ExecuteQuery): proc(p_links text[], p_params jsonb) returns the query's rows; p_links
-- null means every document of the object.
CREATE TABLE IF NOT EXISTS dbo.meta_query
(
    obj_code   varchar(128) NOT NULL,
    query_code varchar(128) NOT NULL,
    name       varchar(255) NOT NULL,
    proc       varchar(255) NOT NULL,
    PRIMARY KEY (obj_code, query_code)
);

-- SMEV 3 services of objects: request_proc(p_link text) returns the request message (XML) of a document that asks a
-- provider; response_proc(p_link text) the answer (XML) of a document that answers a received request.
CREATE TABLE IF NOT EXISTS dbo.smev3_service
(
    obj_code      varchar(128) PRIMARY KEY,
    name          varchar(255) NOT NULL,
    request_proc  varchar(255),
    response_proc varchar(255)
);

-- SMEV 3 messages: kind 'request' (sent by a document), 'incoming' (a request received for a document, which the
-- document answers), 'response' (the answer sent, reply_to = the incoming message). A sent request keeps the answer
-- the exchange gave for it (response, response_status, answered).
CREATE TABLE IF NOT EXISTS dbo.smev3_message
(
    message_id      uuid         PRIMARY KEY,
    obj_code        varchar(128) NOT NULL,
    link            varchar(64)  NOT NULL,
    kind            varchar(16)  NOT NULL,
    reply_to        uuid,
    content         text         NOT NULL,
    status          varchar(32)  NOT NULL,
    created         timestamp    NOT NULL DEFAULT now(),
    response        text,
    response_status varchar(64),
    answered        timestamp
);

CREATE INDEX IF NOT EXISTS ix_smev3_message_doc ON dbo.smev3_message (obj_code, link, kind, created);

-- dbo.smu_egrn_request_xml(link): the request for an extract of the real estate register (EGRN) of a document of
-- MSUEGRNREQ; null when there is no such document.
CREATE OR REPLACE FUNCTION dbo.smu_egrn_request_xml(p_link text)
    RETURNS text
    LANGUAGE sql
    STABLE
AS $$
    SELECT xmlelement(name "EgrnExtractRequest", xmlattributes('urn://x-artefacts-rosreestr-ru/smev3/egrn-extract' AS xmlns),
               xmlelement(name "RequestNumber", d.num),
               xmlelement(name "RequestDate", d.doc_date),
               xmlelement(name "CadastralNumber", d.cad_num),
               xmlelement(name "Declarant", d.declarant))::text
    FROM dbo.smu_document d
    WHERE d.obj_code = 'MSUEGRNREQ' AND d.link::text = p_link
$$;

-- dbo.smu_info_answer_xml(link): the answer of a document of MSUINFOANS to the request it was registered from.
CREATE OR REPLACE FUNCTION dbo.smu_info_answer_xml(p_link text)
    RETURNS text
    LANGUAGE sql
    STABLE
AS $$
    SELECT xmlelement(name "MunicipalInfoResponse", xmlattributes('urn://x-artefacts-smev-gov-ru/municipal-info' AS xmlns),
               xmlelement(name "Number", d.num),
               xmlelement(name "Status", d.status),
               xmlelement(name "Address", d.address))::text
    FROM dbo.smu_document d
    WHERE d.obj_code = 'MSUINFOANS' AND d.link::text = p_link
$$;

-- Query STATUS_SUMMARY of SMU objects: the number of documents in each status.
CREATE OR REPLACE FUNCTION dbo.smu_status_summary(p_links text[], p_params jsonb)
    RETURNS TABLE (status varchar, doc_count bigint)
    LANGUAGE sql
    STABLE
AS $$
    SELECT d.status, count(*)
    FROM dbo.smu_document d
    WHERE d.obj_code = p_params ->> '@ObjCode'
      AND (p_links IS NULL OR d.link::text = ANY (p_links))
    GROUP BY d.status
    ORDER BY d.status
$$;

INSERT INTO dbo.meta_query (obj_code, query_code, name, proc) VALUES
    ('MSUEGRNREQ', 'STATUS_SUMMARY', 'Документы по состояниям', 'dbo.smu_status_summary')
ON CONFLICT (obj_code, query_code) DO NOTHING;

INSERT INTO dbo.smev3_service (obj_code, name, request_proc, response_proc) VALUES
    ('MSUEGRNREQ', 'Запрос выписки из ЕГРН', 'dbo.smu_egrn_request_xml', NULL),
    ('MSUINFOANS', 'Ответ на запрос сведений', NULL, 'dbo.smu_info_answer_xml')
ON CONFLICT (obj_code) DO NOTHING;

-- Address classifier (KLADR) for the address parser: regions (level 1), districts (2), settlements (3) and streets (4),
-- with their OKATO codes and abbreviations (socr).
CREATE TABLE IF NOT EXISTS dbo.kladr_place
(
    id        serial       PRIMARY KEY,
    level     smallint     NOT NULL,
    name      varchar(255) NOT NULL,
    socr      varchar(16)  NOT NULL,
    okato     varchar(11),
    parent_id integer REFERENCES dbo.kladr_place (id),
    UNIQUE (level, name, socr, parent_id)
);

INSERT INTO dbo.kladr_place (level, name, socr, okato, parent_id)
SELECT 1, 'Ростовская', 'обл', '60000000000', NULL
WHERE NOT EXISTS (SELECT 1 FROM dbo.kladr_place WHERE level = 1 AND name = 'Ростовская');
INSERT INTO dbo.kladr_place (level, name, socr, okato, parent_id)
SELECT 2, 'Аксайский', 'р-н', '60202000000', r.id FROM dbo.kladr_place r
WHERE r.level = 1 AND r.name = 'Ростовская' AND NOT EXISTS (SELECT 1 FROM dbo.kladr_place WHERE level = 2 AND name = 'Аксайский');
INSERT INTO dbo.kladr_place (level, name, socr, okato, parent_id)
SELECT 3, 'Ростов-на-Дону', 'г', '60401000000', r.id FROM dbo.kladr_place r
WHERE r.level = 1 AND r.name = 'Ростовская' AND NOT EXISTS (SELECT 1 FROM dbo.kladr_place WHERE level = 3 AND name = 'Ростов-на-Дону');
INSERT INTO dbo.kladr_place (level, name, socr, okato, parent_id)
SELECT 3, 'Аксай', 'г', '60202501000', r.id FROM dbo.kladr_place r
WHERE r.level = 2 AND r.name = 'Аксайский' AND NOT EXISTS (SELECT 1 FROM dbo.kladr_place WHERE level = 3 AND name = 'Аксай');
INSERT INTO dbo.kladr_place (level, name, socr, okato, parent_id)
SELECT 4, v.name, v.socr, NULL, p.id
FROM (VALUES ('Садовая', 'ул', 'Ростов-на-Дону'), ('Ворошиловский', 'пр-кт', 'Ростов-на-Дону'), ('Платова', 'ул', 'Аксай')) AS v (name, socr, place)
JOIN dbo.kladr_place p ON p.level = 3 AND p.name = v.place
WHERE NOT EXISTS (SELECT 1 FROM dbo.kladr_place s WHERE s.level = 4 AND s.name = v.name AND s.parent_id = p.id);

-- dbo.address_parse(address): a free-text address ("Ростовская обл, г Ростов-на-Дону, ул Садовая, д 10, кв 5") split at
-- commas into its parts, each part known by its abbreviation; region, district and settlement get their OKATO codes
-- from dbo.kladr_place. One row; parts not found are null.
CREATE OR REPLACE FUNCTION dbo.address_parse(p_address text)
    RETURNS TABLE (region_okato varchar, rayon_okato varchar, npunkt_socr varchar, npunkt_name varchar, npunkt_okato varchar,
                   street_socr varchar, street_name varchar, house varchar, apartment varchar)
    LANGUAGE plpgsql
    STABLE
AS $$
DECLARE
    v_part   text;
    v_word   text;
    v_rest   text;
    v_region integer;
    v_rayon  integer;
BEGIN
    FOREACH v_part IN ARRAY string_to_array(coalesce(p_address, ''), ',')
    LOOP
        v_part := btrim(v_part);
        CONTINUE WHEN v_part = '';
        -- The abbreviation stands first ("г Аксай") or last ("Ростовская обл").
        v_word := lower(rtrim(split_part(v_part, ' ', 1), '.'));
        v_rest := btrim(substr(v_part, length(split_part(v_part, ' ', 1)) + 1));
        IF lower(rtrim(regexp_replace(v_part, '^.*\s', ''), '.')) IN ('обл', 'край', 'респ', 'р-н') THEN
            v_word := lower(rtrim(regexp_replace(v_part, '^.*\s', ''), '.'));
            v_rest := btrim(regexp_replace(v_part, '\s+\S+$', ''));
        END IF;

        IF v_word IN ('обл', 'край', 'респ') THEN
            SELECT k.id, k.okato INTO v_region, region_okato FROM dbo.kladr_place k WHERE k.level = 1 AND k.name = v_rest;
        ELSIF v_word = 'р-н' THEN
            SELECT k.id, k.okato INTO v_rayon, rayon_okato FROM dbo.kladr_place k WHERE k.level = 2 AND k.name = v_rest;
        ELSIF v_word IN ('г', 'с', 'п', 'пгт', 'рп', 'ст-ца', 'х', 'дер') THEN
            npunkt_socr := v_word;
            npunkt_name := v_rest;
            SELECT k.okato INTO npunkt_okato FROM dbo.kladr_place k
            WHERE k.level = 3 AND k.name = v_rest AND k.socr = v_word
            ORDER BY k.parent_id IN (coalesce(v_rayon, -1), coalesce(v_region, -1)) DESC
            LIMIT 1;
        ELSIF v_word IN ('ул', 'пр-кт', 'пер', 'пл', 'б-р', 'ш', 'проезд') THEN
            street_socr := v_word;
            street_name := v_rest;
        ELSIF v_word IN ('д', 'дом') THEN
            house := v_rest;
        ELSIF v_word IN ('кв', 'квартира') THEN
            apartment := v_rest;
        END IF;
    END LOOP;
    RETURN NEXT;
END
$$;

-- Objects found on Rosreestr Online, by cadastral number (the loader writes them, the ROI dictionary lists them).
CREATE TABLE IF NOT EXISTS dbo.roi_object
(
    link     serial         PRIMARY KEY,
    cad_num  varchar(40)    NOT NULL UNIQUE,
    obj_type varchar(128),
    address  varchar(500),
    area     numeric(18, 2),
    cad_cost numeric(18, 2),
    status   varchar(64),
    loaded   timestamp      NOT NULL DEFAULT now()
);

-- Values of dictionaries (param_code: the dictionary parameter, e.g. OBJ_PURPOSE) that can be set on ROI objects.
CREATE TABLE IF NOT EXISTS dbo.dict_param_value
(
    link       serial       PRIMARY KEY,
    param_code varchar(64)  NOT NULL,
    code       varchar(64)  NOT NULL,
    name       varchar(255) NOT NULL,
    UNIQUE (param_code, code)
);

-- The dictionary values set on ROI objects: one value per object and parameter.
CREATE TABLE IF NOT EXISTS dbo.roi_object_dict_value
(
    object_link integer     NOT NULL REFERENCES dbo.roi_object (link) ON DELETE CASCADE,
    param_code  varchar(64) NOT NULL,
    value_link  integer     NOT NULL REFERENCES dbo.dict_param_value (link),
    PRIMARY KEY (object_link, param_code)
);

INSERT INTO dbo.dict_param_value (param_code, code, name) VALUES
    ('OBJ_PURPOSE', '01', 'Жилое'),
    ('OBJ_PURPOSE', '02', 'Нежилое'),
    ('OBJ_PURPOSE', '03', 'Земельный участок'),
    ('OBJ_OWNERSHIP', '01', 'Муниципальная собственность'),
    ('OBJ_OWNERSHIP', '02', 'Частная собственность')
ON CONFLICT (param_code, code) DO NOTHING;

-- dbo.dictionary_values_list(params): the values of the dictionary parameter '@cParamCode'.
CREATE OR REPLACE FUNCTION dbo.dictionary_values_list(p_params jsonb)
    RETURNS TABLE (link integer, code varchar, name varchar)
    LANGUAGE sql
    STABLE
AS $$
    SELECT v.link, v.code, v.name
    FROM dbo.dict_param_value v
    WHERE v.param_code = p_params ->> '@cParamCode'
    ORDER BY v.code
$$;

-- dbo.roi_info_list(params): the loaded ROI objects with the dictionary values set on them; 'CAD_NUM' (an array of
-- cadastral numbers) narrows them to those numbers.
CREATE OR REPLACE FUNCTION dbo.roi_info_list(p_params jsonb)
    RETURNS TABLE (link integer, cad_num varchar, obj_type varchar, address varchar, area numeric, cad_cost numeric,
                   status varchar, purpose varchar, ownership varchar, loaded timestamp)
    LANGUAGE sql
    STABLE
AS $$
    SELECT o.link, o.cad_num, o.obj_type, o.address, o.area, o.cad_cost, o.status, pv.name, ov.name, o.loaded
    FROM dbo.roi_object o
    LEFT JOIN dbo.roi_object_dict_value p ON p.object_link = o.link AND p.param_code = 'OBJ_PURPOSE'
    LEFT JOIN dbo.dict_param_value pv ON pv.link = p.value_link
    LEFT JOIN dbo.roi_object_dict_value w ON w.object_link = o.link AND w.param_code = 'OBJ_OWNERSHIP'
    LEFT JOIN dbo.dict_param_value ov ON ov.link = w.value_link
    WHERE jsonb_typeof(p_params -> 'CAD_NUM') IS DISTINCT FROM 'array'
       OR o.cad_num IN (SELECT jsonb_array_elements_text(p_params -> 'CAD_NUM'))
    ORDER BY o.cad_num
$$;

INSERT INTO dbo.meta_object (obj_code, name, list_proc, close_code, close_code_unique, init_edit_method) VALUES
    ('DICTIONARY_VALUES', 'Значения справочников', 'dbo.dictionary_values_list', 'link', NULL, NULL),
    ('ROI_INFO', 'Сведения Росреестр Онлайн', 'dbo.roi_info_list', 'link', 'cad_num', NULL)
ON CONFLICT (obj_code) DO NOTHING;

INSERT INTO dbo.meta_object_alias (obj_code, ord, name, key_field, parent_ord, parent_column, child_column) VALUES
    ('DICTIONARY_VALUES', 1, 'dict_value', 'link', NULL, NULL, NULL),
    ('ROI_INFO', 1, 'roi_object', 'link', NULL, NULL, NULL)
ON CONFLICT (obj_code, ord) DO NOTHING;

INSERT INTO dbo.meta_object_column (obj_code, table_ord, column_name, title, data_type, asp_type, ord, visible) VALUES
    ('DICTIONARY_VALUES', 1, 'link', 'Ссылка', 'integer', NULL, 1, false),
    ('DICTIONARY_VALUES', 1, 'code', 'Код', 'varchar', NULL, 2, true),
    ('DICTIONARY_VALUES', 1, 'name', 'Наименование', 'varchar', NULL, 3, true),
    ('ROI_INFO', 1, 'link', 'Ссылка', 'integer', NULL, 1, false),
    ('ROI_INFO', 1, 'cad_num', 'Кадастровый номер', 'varchar', NULL, 2, true),
    ('ROI_INFO', 1, 'obj_type', 'Вид объекта', 'varchar', NULL, 3, true),
    ('ROI_INFO', 1, 'address', 'Адрес', 'varchar', NULL, 4, true),
    ('ROI_INFO', 1, 'area', 'Площадь', 'numeric', NULL, 5, true),
    ('ROI_INFO', 1, 'cad_cost', 'Кадастровая стоимость', 'numeric', NULL, 6, true),
    ('ROI_INFO', 1, 'status', 'Статус', 'varchar', NULL, 7, true),
    ('ROI_INFO', 1, 'purpose', 'Назначение', 'varchar', NULL, 8, true),
    ('ROI_INFO', 1, 'ownership', 'Собственность', 'varchar', NULL, 9, true),
    ('ROI_INFO', 1, 'loaded', 'Загружено', 'timestamp', 'gc_datetime', 10, true)
ON CONFLICT (obj_code, table_ord, column_name) DO NOTHING;

-- Rosreestr Online: the address of its service (the stand-in's by default); without an address there is no loader.
INSERT INTO dbo.user_nastr (uid, obj_code, sname, value) VALUES
    (0, 'ROI', 'SERVICE_ADDRESS', 'http://127.0.0.1:5100/roi')
ON CONFLICT (uid, obj_code, sname) DO NOTHING;
