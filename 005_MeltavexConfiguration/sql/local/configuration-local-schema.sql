-- Schema of the LOCAL database (PostgreSQL 15, the main server's port + 1, database "meltavex"), schema "shared_local":
-- the configuration cache that 005_MeltavexConfiguration's ConfigurationStore keeps through LocalConfigurationContext
-- (definitions, configurations, receipts, retrieval records, definition sync mark) and the local settings table read by
-- LocalSettingsContext / DatabaseSettingsStore. .ci/env.sh applies this folder to the local server.
--
-- Conventions the C# side (Data/Local/LocalConfigurationContextBase.cs) relies on:
-- * Npgsql 4.1 calls each function as SELECT * FROM shared_local.fn(prm_x := $1, ...): the parameter names are the
--   ParameterName values of the wrappers; scalar results come from the first result column (int4, or timestamp for
--   configuration_definitions_select_last_update); row results are read by column name.
-- * Text is citext; timestamps are "timestamp" (no time zone) holding UTC.
-- * A configuration cannot be stored without its definition (foreign key): ConfigurationStore relies on that failure
--   to wake its definition sync.
-- The script can be run again on a database that already holds it.

CREATE EXTENSION IF NOT EXISTS citext;
CREATE SCHEMA IF NOT EXISTS shared_local;

CREATE TABLE IF NOT EXISTS shared_local.settings (
    setting_id       serial PRIMARY KEY,
    name             citext NOT NULL UNIQUE,
    value            citext,
    created_on_date  timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    last_update_date timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE IF NOT EXISTS shared_local.configuration_definitions (
    definition_name    citext NOT NULL,
    configuration_type citext NOT NULL,
    description        citext,
    contents           citext,
    edited_by          citext,
    created_utc        timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    updated_utc        timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    PRIMARY KEY (definition_name, configuration_type)
);

CREATE TABLE IF NOT EXISTS shared_local.configurations (
    configuration_id   uuid PRIMARY KEY,
    definition_name    citext NOT NULL,
    configuration_type citext NOT NULL,
    application        citext,
    product            citext,
    system_id          uuid,
    parameter_data     citext,
    is_edit_local      boolean NOT NULL DEFAULT false,
    expiration_utc     timestamp,
    created_utc        timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    updated_utc        timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    FOREIGN KEY (definition_name, configuration_type) REFERENCES shared_local.configuration_definitions ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS shared_local.configuration_receipts (
    configuration_type citext NOT NULL,
    scope              citext NOT NULL,
    configuration_uid  uuid,
    updated_utc        timestamp,
    PRIMARY KEY (configuration_type, scope)
);

CREATE TABLE IF NOT EXISTS shared_local.configuration_retrieval (
    configuration_type         citext NOT NULL,
    application                citext NOT NULL,
    product                    citext NOT NULL,
    last_local_retrieval_utc   timestamp,
    last_remote_retrieval_utc  timestamp,
    PRIMARY KEY (configuration_type, application, product)
);

CREATE TABLE IF NOT EXISTS shared_local.configuration_definitions_sync (
    id           integer PRIMARY KEY DEFAULT 1 CHECK (id = 1),
    last_sync_utc timestamp
);

-- The configuration row the select functions return (contents, description, edited_by and created_utc come from the definition).
CREATE OR REPLACE VIEW shared_local.vw_configurations AS
SELECT c.configuration_id, c.definition_name, c.configuration_type, d.contents, c.system_id, c.parameter_data,
       c.application, c.product, d.description, d.edited_by, d.created_utc, c.updated_utc, c.expiration_utc,
       c.is_edit_local, coalesce(c.expiration_utc < (now() AT TIME ZONE 'utc'), false) AS is_expired
FROM shared_local.configurations c
JOIN shared_local.configuration_definitions d
  ON d.definition_name = c.definition_name AND d.configuration_type = c.configuration_type;

CREATE OR REPLACE FUNCTION shared_local.configuration_definitions_insert_or_update(
    prm_definition_name citext, prm_configuration_type citext, prm_description citext, prm_contents citext, prm_edited_by citext,
    prm_updated_utc timestamp, prm_created_utc timestamp) RETURNS integer
LANGUAGE sql AS $$
    INSERT INTO shared_local.configuration_definitions
        (definition_name, configuration_type, description, contents, edited_by, created_utc, updated_utc)
    VALUES (prm_definition_name, prm_configuration_type, prm_description, prm_contents, prm_edited_by,
            coalesce(prm_created_utc, now() AT TIME ZONE 'utc'), coalesce(prm_updated_utc, now() AT TIME ZONE 'utc'))
    ON CONFLICT (definition_name, configuration_type) DO UPDATE SET
        description = EXCLUDED.description, contents = EXCLUDED.contents, edited_by = EXCLUDED.edited_by,
        created_utc = EXCLUDED.created_utc, updated_utc = EXCLUDED.updated_utc;
    SELECT 1;
$$;

-- NULL arguments do not filter; prm_updated_utc selects the definitions updated after it.
CREATE OR REPLACE FUNCTION shared_local.configuration_definitions_select(
    prm_definition_name citext, prm_configuration_type citext, prm_description citext, prm_edited_by citext, prm_updated_utc timestamp)
RETURNS TABLE (definition_name citext, configuration_type citext, description citext, contents citext, edited_by citext,
               created_utc timestamp, updated_utc timestamp)
LANGUAGE sql STABLE AS $$
    SELECT d.definition_name, d.configuration_type, d.description, d.contents, d.edited_by, d.created_utc, d.updated_utc
    FROM shared_local.configuration_definitions d
    WHERE (prm_definition_name IS NULL OR d.definition_name = prm_definition_name)
      AND (prm_configuration_type IS NULL OR d.configuration_type = prm_configuration_type)
      AND (prm_description IS NULL OR d.description = prm_description)
      AND (prm_edited_by IS NULL OR d.edited_by = prm_edited_by)
      AND (prm_updated_utc IS NULL OR d.updated_utc > prm_updated_utc)
    ORDER BY d.updated_utc;
$$;

CREATE OR REPLACE FUNCTION shared_local.configuration_definitions_select_last_update() RETURNS timestamp
LANGUAGE sql STABLE AS $$
    SELECT (SELECT last_sync_utc FROM shared_local.configuration_definitions_sync WHERE id = 1);
$$;

CREATE OR REPLACE FUNCTION shared_local.configuration_definitions_set_last_update(prm_last_sync timestamp) RETURNS integer
LANGUAGE sql AS $$
    INSERT INTO shared_local.configuration_definitions_sync (id, last_sync_utc) VALUES (1, prm_last_sync)
    ON CONFLICT (id) DO UPDATE SET last_sync_utc = EXCLUDED.last_sync_utc;
    SELECT 1;
$$;

CREATE OR REPLACE FUNCTION shared_local.configuration_insert_or_update(
    prm_configuration_id uuid, prm_definition_name citext, prm_configuration_type citext, prm_application citext, prm_product citext,
    prm_system_id uuid, prm_parameter_data citext, prm_is_edit_local boolean, prm_expiration_utc timestamp, prm_updated_utc timestamp)
RETURNS integer
LANGUAGE sql AS $$
    INSERT INTO shared_local.configurations (configuration_id, definition_name, configuration_type, application, product, system_id,
                                             parameter_data, is_edit_local, expiration_utc, updated_utc)
    VALUES (prm_configuration_id, prm_definition_name, prm_configuration_type, prm_application, prm_product, prm_system_id,
            prm_parameter_data, coalesce(prm_is_edit_local, false), prm_expiration_utc, coalesce(prm_updated_utc, now() AT TIME ZONE 'utc'))
    ON CONFLICT (configuration_id) DO UPDATE SET
        definition_name = EXCLUDED.definition_name, configuration_type = EXCLUDED.configuration_type,
        application = EXCLUDED.application, product = EXCLUDED.product, system_id = EXCLUDED.system_id,
        parameter_data = EXCLUDED.parameter_data, is_edit_local = EXCLUDED.is_edit_local,
        expiration_utc = EXCLUDED.expiration_utc, updated_utc = EXCLUDED.updated_utc;
    SELECT 1;
$$;

-- prm_scope is product + application (ConfigurationStore.GetScope).
CREATE OR REPLACE FUNCTION shared_local.configuration_receipts_update_local_receipts(
    prm_configuration_type citext, prm_scope citext, prm_configuration_uid uuid, prm_updated_utc timestamp) RETURNS integer
LANGUAGE sql AS $$
    INSERT INTO shared_local.configuration_receipts (configuration_type, scope, configuration_uid, updated_utc)
    VALUES (prm_configuration_type, prm_scope, prm_configuration_uid, prm_updated_utc)
    ON CONFLICT (configuration_type, scope) DO UPDATE SET
        configuration_uid = EXCLUDED.configuration_uid, updated_utc = EXCLUDED.updated_utc;
    SELECT 1;
$$;

CREATE OR REPLACE FUNCTION shared_local.configuration_retrieval_insert_or_update(
    prm_configuration_type citext, prm_application citext, prm_product citext, prm_last_remote_retrieval_utc timestamp) RETURNS integer
LANGUAGE sql AS $$
    INSERT INTO shared_local.configuration_retrieval (configuration_type, application, product, last_remote_retrieval_utc)
    VALUES (prm_configuration_type, prm_application, prm_product, prm_last_remote_retrieval_utc)
    ON CONFLICT (configuration_type, application, product) DO UPDATE SET
        last_remote_retrieval_utc = EXCLUDED.last_remote_retrieval_utc;
    SELECT 1;
$$;

CREATE OR REPLACE FUNCTION shared_local.configuration_retrieval_update_local_retrieval(
    prm_configuration_type citext, prm_application citext, prm_product citext) RETURNS integer
LANGUAGE sql AS $$
    INSERT INTO shared_local.configuration_retrieval (configuration_type, application, product, last_local_retrieval_utc)
    VALUES (prm_configuration_type, prm_application, prm_product, now() AT TIME ZONE 'utc')
    ON CONFLICT (configuration_type, application, product) DO UPDATE SET
        last_local_retrieval_utc = EXCLUDED.last_local_retrieval_utc;
    SELECT 1;
$$;

CREATE OR REPLACE FUNCTION shared_local.configuration_retrieval_select_distinct_application(
    prm_configuration_type citext, prm_product citext) RETURNS SETOF citext
LANGUAGE sql STABLE AS $$
    SELECT DISTINCT application FROM shared_local.configuration_retrieval
    WHERE configuration_type = prm_configuration_type AND product = prm_product;
$$;

CREATE OR REPLACE FUNCTION shared_local.configuration_retrieval_select_distinct_configuration_type(
    prm_application citext, prm_product citext) RETURNS SETOF citext
LANGUAGE sql STABLE AS $$
    SELECT DISTINCT configuration_type FROM shared_local.configuration_retrieval
    WHERE application = prm_application AND product = prm_product;
$$;

-- NULL arguments do not filter; prm_configuration_types is a list split by prm_list_delimiter.
CREATE OR REPLACE FUNCTION shared_local.configuration_select(
    prm_definition_name citext, prm_configuration_types citext, prm_application citext, prm_product citext, prm_description citext,
    prm_edited_by citext, prm_is_edit_local boolean, prm_is_expired boolean, prm_updated_since_utc timestamp, prm_list_delimiter citext)
RETURNS SETOF shared_local.vw_configurations
LANGUAGE sql STABLE AS $$
    SELECT * FROM shared_local.vw_configurations v
    WHERE (prm_definition_name IS NULL OR v.definition_name = prm_definition_name)
      AND (prm_configuration_types IS NULL
           OR v.configuration_type = ANY (string_to_array(prm_configuration_types::text, prm_list_delimiter::text)::citext[]))
      AND (prm_application IS NULL OR v.application = prm_application)
      AND (prm_product IS NULL OR v.product = prm_product)
      AND (prm_description IS NULL OR v.description = prm_description)
      AND (prm_edited_by IS NULL OR v.edited_by = prm_edited_by)
      AND (prm_is_edit_local IS NULL OR v.is_edit_local = prm_is_edit_local)
      AND (prm_is_expired IS NULL OR v.is_expired = prm_is_expired)
      AND (prm_updated_since_utc IS NULL OR v.updated_utc > prm_updated_since_utc);
$$;

CREATE OR REPLACE FUNCTION shared_local.configuration_select_by_uids(prm_configuration_uids citext, prm_list_delimiter citext)
RETURNS SETOF shared_local.vw_configurations
LANGUAGE sql STABLE AS $$
    SELECT * FROM shared_local.vw_configurations v
    WHERE v.configuration_id::text = ANY (string_to_array(lower(prm_configuration_uids::text), prm_list_delimiter::text));
$$;

-- The one configuration in force for a type, application, product and site: unexpired; a row naming the application, the
-- product or the site wins over one that leaves it open (NULL); then the most recently updated.
CREATE OR REPLACE FUNCTION shared_local.configuration_select_distinct(
    prm_configuration_type citext, prm_application citext, prm_product citext, prm_site_uid uuid)
RETURNS SETOF shared_local.vw_configurations
LANGUAGE sql STABLE AS $$
    SELECT * FROM shared_local.vw_configurations v
    WHERE v.configuration_type = prm_configuration_type
      AND (v.application IS NULL OR v.application = prm_application)
      AND (v.product IS NULL OR v.product = prm_product)
      AND (v.system_id IS NULL OR v.system_id = prm_site_uid)
      AND NOT v.is_expired
    ORDER BY (v.application IS NULL), (v.product IS NULL), (v.system_id IS NULL), v.updated_utc DESC
    LIMIT 1;
$$;

-- Configurations edited here and not yet sent upstream.
CREATE OR REPLACE FUNCTION shared_local.configuration_select_pending_updates(
    prm_configuration_types citext, prm_product citext, prm_list_delimiter citext)
RETURNS SETOF shared_local.vw_configurations
LANGUAGE sql STABLE AS $$
    SELECT * FROM shared_local.vw_configurations v
    WHERE v.is_edit_local
      AND (prm_configuration_types IS NULL
           OR v.configuration_type = ANY (string_to_array(prm_configuration_types::text, prm_list_delimiter::text)::citext[]))
      AND (prm_product IS NULL OR v.product = prm_product);
$$;
