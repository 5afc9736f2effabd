-- Rows that only the tests read, loaded on top of 002_webcore/db/*.sql: the sample dictionary DICT_REGION and document
-- DOC_PAYMENT with their tables, lists and settings; a list widget's variant with its fixed queries; the sample letters
-- and notice to sign; the sample SMU documents with their status history and a received request.
-- TestDatabase loads it once a run, before the first test; plain SQL, safe to run again.

-- Sample data: regions and payments, their lists and settings.
CREATE TABLE IF NOT EXISTS dbo.dict_region
(
    link serial       PRIMARY KEY,
    code varchar(16)  NOT NULL UNIQUE,
    name varchar(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS dbo.doc_payment
(
    link        serial         PRIMARY KEY,
    doc_num     varchar(32)    NOT NULL UNIQUE,
    doc_date    date           NOT NULL,
    region_link integer        NOT NULL REFERENCES dbo.dict_region (link),
    amount      numeric(18, 2) NOT NULL,
    state       varchar(32)    NOT NULL DEFAULT 'Новый'
);

INSERT INTO dbo.dict_region (code, name) VALUES
    ('01', 'Северный район'),
    ('02', 'Южный район'),
    ('03', 'Западный район')
ON CONFLICT (code) DO NOTHING;

INSERT INTO dbo.doc_payment (doc_num, doc_date, region_link, amount, state)
SELECT v.doc_num, v.doc_date::date, r.link, v.amount, v.state
FROM (VALUES
    ('П-1', '2024-01-15', '01', 100.00, 'Новый'),
    ('П-2', '2024-01-20', '01', 250.50, 'Новый'),
    ('П-3', '2024-02-03', '02', 300.00, 'Проведён'),
    ('П-4', '2024-02-10', '02', 49.50, 'Новый'),
    ('П-5', '2024-03-01', '03', 1000.00, 'Проведён'),
    ('П-6', '2024-03-05', '01', 75.25, 'Новый')
) AS v (doc_num, doc_date, region_code, amount, state)
JOIN dbo.dict_region r ON r.code = v.region_code
ON CONFLICT (doc_num) DO NOTHING;

-- dbo.dict_region_list(params): the regions; '@cCode' narrows to one code.
CREATE OR REPLACE FUNCTION dbo.dict_region_list(p_params jsonb)
    RETURNS TABLE (link integer, code varchar, name varchar)
    LANGUAGE sql
    STABLE
AS $$
    SELECT r.link, r.code, r.name
    FROM dbo.dict_region r
    WHERE p_params ->> '@cCode' IS NULL OR r.code = p_params ->> '@cCode'
    ORDER BY r.code
$$;

-- dbo.doc_payment_list(params): the payments with their region; '@nRegion' narrows to one region link.
CREATE OR REPLACE FUNCTION dbo.doc_payment_list(p_params jsonb)
    RETURNS TABLE (link integer, doc_num varchar, doc_date date, region_link integer, region_name varchar,
                   amount numeric, state varchar)
    LANGUAGE sql
    STABLE
AS $$
    SELECT p.link, p.doc_num, p.doc_date, p.region_link, r.name, p.amount, p.state
    FROM dbo.doc_payment p
    JOIN dbo.dict_region r ON r.link = p.region_link
    WHERE p_params ->> '@nRegion' IS NULL OR p.region_link = (p_params ->> '@nRegion')::integer
    ORDER BY p.doc_date, p.link
$$;

-- Service mode SUMVED of DOC_PAYMENT: the summary statement of the checked payments, one row a region
-- (p_params '@nLink' is the statement's own link, shown in each row).
CREATE OR REPLACE FUNCTION dbo.doc_payment_sumved(p_links text[], p_dict_links text[], p_params jsonb)
    RETURNS TABLE (modecode varchar, statement_link varchar, region_name varchar, doc_count bigint, amount numeric)
    LANGUAGE sql
    STABLE
AS $$
    SELECT 'SUMVED'::varchar, (p_params ->> '@nLink')::varchar, r.name, count(*), sum(p.amount)
    FROM dbo.doc_payment p
    JOIN dbo.dict_region r ON r.link = p.region_link
    WHERE p.link::text = ANY (p_links)
      AND (p_dict_links IS NULL OR cardinality(p_dict_links) = 0 OR r.link::text = ANY (p_dict_links))
    GROUP BY r.name
    ORDER BY r.name
$$;

-- Service mode PAY of DOC_PAYMENT: marks the checked new payments as paid and returns them.
CREATE OR REPLACE FUNCTION dbo.doc_payment_pay(p_links text[], p_dict_links text[], p_params jsonb)
    RETURNS TABLE (modecode varchar, link integer, doc_num varchar, state varchar)
    LANGUAGE sql
AS $$
    UPDATE dbo.doc_payment p
    SET state = 'Проведён'
    WHERE p.link::text = ANY (p_links) AND p.state = 'Новый'
    RETURNING 'PAY'::varchar, p.link, p.doc_num, p.state
$$;

INSERT INTO dbo.meta_object (obj_code, name, list_proc, close_code, close_code_unique, init_edit_method) VALUES
    ('DICT_REGION', 'Районы', 'dbo.dict_region_list', 'link', NULL, NULL),
    ('DOC_PAYMENT', 'Платежи', 'dbo.doc_payment_list', 'link', 'doc_num',
     '<Functions><Function Name="SetValue"><Param Name="column"><Value>state</Value></Param><Param Name="value"><Value>Новый</Value></Param></Function></Functions>')
ON CONFLICT (obj_code) DO NOTHING;

INSERT INTO dbo.meta_object_alias (obj_code, ord, name, key_field, parent_ord, parent_column, child_column) VALUES
    ('DICT_REGION', 1, 'region', 'link', NULL, NULL, NULL),
    ('DOC_PAYMENT', 1, 'payment', 'link', NULL, NULL, NULL)
ON CONFLICT (obj_code, ord) DO NOTHING;

INSERT INTO dbo.meta_object_column (obj_code, table_ord, column_name, title, data_type, asp_type, ord, visible) VALUES
    ('DICT_REGION', 1, 'link', 'Ссылка', 'integer', NULL, 1, false),
    ('DICT_REGION', 1, 'code', 'Код', 'varchar', NULL, 2, true),
    ('DICT_REGION', 1, 'name', 'Наименование', 'varchar', NULL, 3, true),
    ('DOC_PAYMENT', 1, 'link', 'Ссылка', 'integer', NULL, 1, false),
    ('DOC_PAYMENT', 1, 'doc_num', 'Номер', 'varchar', NULL, 2, true),
    ('DOC_PAYMENT', 1, 'doc_date', 'Дата', 'date', 'gc_datetime', 3, true),
    ('DOC_PAYMENT', 1, 'region_link', 'Район (ссылка)', 'integer', NULL, 4, false),
    ('DOC_PAYMENT', 1, 'region_name', 'Район', 'varchar', NULL, 5, true),
    ('DOC_PAYMENT', 1, 'amount', 'Сумма', 'numeric', NULL, 6, true),
    ('DOC_PAYMENT', 1, 'state', 'Состояние', 'varchar', NULL, 7, true)
ON CONFLICT (obj_code, table_ord, column_name) DO NOTHING;

INSERT INTO dbo.meta_toolbar_button (obj_code, doc_code, code, title, icon, ord, visible) VALUES
    ('DOC_PAYMENT', '', 'ADD', 'Создать', 'add', 1, true),
    ('DOC_PAYMENT', '', 'PAY', 'Провести', 'pay', 2, true)
ON CONFLICT (obj_code, doc_code, code) DO NOTHING;

INSERT INTO dbo.service_mode (obj_code, mode_code, name, proc) VALUES
    ('DOC_PAYMENT', 'SUMVED', 'Сводная ведомость', 'dbo.doc_payment_sumved'),
    ('DOC_PAYMENT', 'PAY', 'Провести', 'dbo.doc_payment_pay')
ON CONFLICT (obj_code, mode_code) DO NOTHING;

-- Object settings (system values, uid 0): the init method, the search filter and the functions of service modes.
-- INIT_METHOD_REF holds the function list that DOC_PAYMENT's MacroExecuter points to.
INSERT INTO dbo.user_nastr (uid, obj_code, sname, value) VALUES
    (0, 'DOC_PAYMENT', 'OBJECT_INIT_METHOD',
     '<Functions><Function Name="MacroExecuter"><Param Name="object"><Value>DOC_PAYMENT</Value></Param><Param Name="property"><Value>INIT_METHOD_REF</Value></Param></Function></Functions>'),
    (0, 'DOC_PAYMENT', 'INIT_METHOD_REF',
     '<Functions><Function Name="Create"><Param Name="doc"><Value>PAYMENT</Value></Param></Function><Function Name="Copy"><Param Name="doc"><Value>PAYMENT</Value></Param></Function></Functions>'),
    (0, 'DOC_PAYMENT', 'USE_SEARCH_FILTER', '1'),
    (0, 'DOC_PAYMENT', 'SEARCH_FILTER', 'PAYMENT_SEARCH'),
    (0, 'DOC_PAYMENT', 'SEARCH_MAKET', 'PAYMENT_MAKET'),
    (0, 'SUMVED', 'EXECUTE_METHOD',
     '<Functions><Function Name="Print"><Param Name="maket"><Value>SUMVED_FORM</Value></Param></Function></Functions>')
ON CONFLICT (uid, obj_code, sname) DO NOTHING;

-- A list widget's variant and its queries.
INSERT INTO dbo.object_var (object, code, name)
SELECT 0, 'WIDGET_ACCOUNTS', 'Остатки на счетах'
WHERE NOT EXISTS (SELECT 1 FROM dbo.object_var WHERE code = 'WIDGET_ACCOUNTS');

INSERT INTO dbo.widget_query (var_link, ord, query_text)
SELECT v.link, q.ord, q.query_text
FROM dbo.object_var v
CROSS JOIN (VALUES
    (1, 'SELECT link, code FROM dbo.object_var WHERE code = ''WIDGET_ACCOUNTS'''),
    (2, 'SELECT a.caccount, a.rest FROM (VALUES (''40201810000000000001'', 1500.00), (''40201810000000000002'', 250.50)) AS a (caccount, rest)'),
    (3, 'SELECT a.caccount FROM (VALUES (''40201810000000000001''), (''40201810000000000002'')) AS a (caccount)')
) AS q (ord, query_text)
WHERE v.code = 'WIDGET_ACCOUNTS'
ON CONFLICT (var_link, ord) DO NOTHING;

-- The sample letters (text with attached files in the storage under sign/) and notice (XML).
INSERT INTO dbo.sign_document (obj_code, doc_num, doc_date, type_doc, doc_note, t_text, signed_info) VALUES
    ('DOC_LETTER', 'П-1', '2024-03-01', 'LETTER', 'Письмо о сверке',
     'Письмо № П-1 от 01.03.2024. Просим провести сверку расчётов за февраль.', NULL),
    ('DOC_LETTER', 'П-2', '2024-03-04', 'LETTER', 'Письмо с пустым приложением',
     'Письмо № П-2 от 04.03.2024. Приложение: опись.', NULL),
    ('DOC_NOTICE', 'У-1', '2024-03-05', 'NOTICE', 'Уведомление о приёме',
     '<Notice xmlns="urn:web-core:notice" Id="notice-1"><Number>У-1</Number><Date>2024-03-05</Date><Text>Документы приняты</Text></Notice>',
     '<ds:SignedInfo xmlns:ds="http://www.w3.org/2000/09/xmldsig#"><ds:CanonicalizationMethod Algorithm="http://www.w3.org/2001/10/xml-exc-c14n#"/><ds:SignatureMethod Algorithm=""/><ds:Reference URI=""><ds:Transforms><ds:Transform Algorithm="http://www.w3.org/2000/09/xmldsig#enveloped-signature"/><ds:Transform Algorithm="http://www.w3.org/2001/10/xml-exc-c14n#"/></ds:Transforms><ds:DigestMethod Algorithm=""/><ds:DigestValue></ds:DigestValue></ds:Reference></ds:SignedInfo>')
ON CONFLICT (obj_code, doc_num) DO NOTHING;

INSERT INTO dbo.sign_document_file (doc_link, file_path, file_type)
SELECT d.link, v.file_path, v.file_type
FROM (VALUES
    ('П-1', 'sign/letter-1-act.txt', 'ACT'),
    ('П-2', 'sign/letter-2-list.txt', 'LIST')
) AS v (doc_num, file_path, file_type)
JOIN dbo.sign_document d ON d.obj_code = 'DOC_LETTER' AND d.doc_num = v.doc_num
ON CONFLICT (doc_link, file_path) DO NOTHING;

-- The sample SMU documents and their status history.
INSERT INTO dbo.smu_document (obj_code, num, doc_date, status, cad_num, declarant, address) VALUES
    ('MSUEGRNREQ', 'З-1', '2024-03-01', 'Новый', '61:44:0050706:58', 'Администрация района', 'Ростовская обл, г Ростов-на-Дону, ул Садовая, д 10'),
    ('MSUEGRNREQ', 'З-2', '2024-03-04', 'Новый', '61:44:0050706:59', 'Администрация района', 'Ростовская обл, г Ростов-на-Дону, ул Садовая, д 12'),
    ('MSUEGRNREQ', 'З-3', '2024-03-05', 'Исполнен', '61:44:0050706:60', 'Администрация района', NULL),
    ('MSUINFOANS', 'О-1', '2024-03-06', 'Подготовлен', NULL, 'Управление Росреестра', 'Ростовская обл, г Ростов-на-Дону, ул Садовая, д 10')
ON CONFLICT (obj_code, num) DO NOTHING;

INSERT INTO dbo.document_status_history (obj_code, link, status_code, status_name, changed_at, changed_by, note)
SELECT d.obj_code, d.link::text, v.status_code, v.status_name, v.changed_at::timestamp, 'web_core', v.note
FROM (VALUES
    ('З-1', 'NEW', 'Новый', '2024-03-01 09:00:00', 'Заявление зарегистрировано'),
    ('З-3', 'NEW', 'Новый', '2024-03-05 10:00:00', 'Заявление зарегистрировано'),
    ('З-3', 'SENT', 'Запрос отправлен', '2024-03-05 11:30:00', NULL),
    ('З-3', 'DONE', 'Исполнен', '2024-03-06 15:00:00', 'Выписка получена')
) AS v (num, status_code, status_name, changed_at, note)
JOIN dbo.smu_document d ON d.obj_code = 'MSUEGRNREQ' AND d.num = v.num
WHERE NOT EXISTS (SELECT 1 FROM dbo.document_status_history h
                  WHERE h.obj_code = d.obj_code AND h.link = d.link::text AND h.status_code = v.status_code);

-- The request that MSUINFOANS's sample document answers, as the exchange delivered it.
INSERT INTO dbo.smev3_message (message_id, obj_code, link, kind, content, status)
SELECT '6f1d3c2a-9b7e-4c55-8a10-2d4e6f8a0b01', d.obj_code, d.link::text, 'incoming',
       '<MunicipalInfoRequest xmlns="urn://x-artefacts-smev-gov-ru/municipal-info"><CadastralNumber>61:44:0050706:58</CadastralNumber></MunicipalInfoRequest>',
       'received'
FROM dbo.smu_document d
WHERE d.obj_code = 'MSUINFOANS' AND d.num = 'О-1'
ON CONFLICT (message_id) DO NOTHING;
