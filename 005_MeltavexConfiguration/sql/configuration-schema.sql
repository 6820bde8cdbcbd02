-- Configuration schema of the main database (PostgreSQL 15), schema "shared": the settings table and functions that
-- 005_MeltavexConfiguration (MainSettingsContext, SettingsContextBase, DatabaseSettingsStore, ConfigurationStore.SystemID)
-- reads and calls, and the tool configurations that ConfigurationContext / ToolConfigurationStore read, upsert and remove.
-- The local database's schema ("shared_local", main port + 1) is in sql/local/.
--
-- Conventions the C# side relies on:
-- * Npgsql 4.1 calls each function as SELECT * FROM shared.fn(prm_x := $1, ...): the parameter names are the ParameterName
--   values of the wrappers; a scalar result is read from the first result column (unboxed as int4).
-- * Text is citext (the wrappers send citext); timestamps are "timestamp" (no time zone) holding UTC.
-- The script can be run again on a database that already holds it. shared.products has the same layout as in
-- 022_MeltavexSecurity/sql/security-schema.sql (which is applied after this file).

CREATE EXTENSION IF NOT EXISTS citext;
CREATE SCHEMA IF NOT EXISTS shared;

CREATE TABLE IF NOT EXISTS shared.settings (
    setting_id       serial PRIMARY KEY,
    name             citext NOT NULL UNIQUE,
    value            citext,
    created_on_date  timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    last_update_date timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc')
);

-- The site's system ID (ConfigurationStore.SystemID, SecuritySettingsProvider.SystemID): made once per database.
INSERT INTO shared.settings (name, value)
SELECT 'AuthenticationSystemID', gen_random_uuid()::text
WHERE NOT EXISTS (SELECT 1 FROM shared.settings WHERE name = 'AuthenticationSystemID');

CREATE OR REPLACE FUNCTION shared.settings_set_value_by_name(prm_name citext, prm_value citext) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO shared.settings (name, value) VALUES (prm_name, prm_value)
    ON CONFLICT (name) DO UPDATE SET value = EXCLUDED.value, last_update_date = now() AT TIME ZONE 'utc';
$$;

CREATE OR REPLACE FUNCTION shared.settings_delete_by_name(prm_name citext) RETURNS void
LANGUAGE sql AS $$
    DELETE FROM shared.settings WHERE name = prm_name;
$$;

CREATE TABLE IF NOT EXISTS shared.products (
    product_id              serial PRIMARY KEY,
    product_name            citext NOT NULL UNIQUE,
    description             citext,
    short_name              citext,
    active_server           citext,
    preferred_backup_server citext
);

CREATE TABLE IF NOT EXISTS shared.tool_configurations (
    id               serial PRIMARY KEY,
    product_id       integer NOT NULL REFERENCES shared.products ON DELETE CASCADE,
    display_name     citext NOT NULL,
    description      citext,
    tool_type        integer NOT NULL,
    permission_type  integer NOT NULL,
    parameter_format citext,
    mappings         citext,
    file_path        citext,
    file_format      citext,
    location         citext,
    write_to_file    smallint NOT NULL DEFAULT 0,
    disable_tool     boolean NOT NULL DEFAULT false,
    UNIQUE (product_id, display_name)
);

CREATE OR REPLACE VIEW shared.vw_tool_configurations AS
SELECT t.id, t.description, t.display_name, t.file_format, t.file_path, t.location, t.mappings, t.parameter_format,
       t.permission_type, t.product_id, t.tool_type, t.write_to_file, t.disable_tool, p.product_name, p.short_name
FROM shared.tool_configurations t
JOIN shared.products p ON p.product_id = t.product_id;

-- Adds or replaces the tool named prm_name of product prm_product (a product name); returns the tool's id.
CREATE OR REPLACE FUNCTION shared.tool_configurations_update(
    prm_name citext, prm_description citext, prm_tool_type integer, prm_permission_type integer, prm_product citext,
    prm_parameter_format citext, prm_mappings citext, prm_file_path citext, prm_file_format citext, prm_location citext,
    prm_write_to_file smallint, prm_disable_tool boolean) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_product_id integer;
    v_id integer;
BEGIN
    SELECT product_id INTO v_product_id FROM shared.products WHERE product_name = prm_product;
    IF v_product_id IS NULL THEN
        RAISE EXCEPTION 'Product % does not exist.', prm_product USING ERRCODE = 'foreign_key_violation';
    END IF;
    INSERT INTO shared.tool_configurations (product_id, display_name, description, tool_type, permission_type, parameter_format,
                                            mappings, file_path, file_format, location, write_to_file, disable_tool)
    VALUES (v_product_id, prm_name, prm_description, prm_tool_type, prm_permission_type, prm_parameter_format,
            prm_mappings, prm_file_path, prm_file_format, prm_location, coalesce(prm_write_to_file, 0), coalesce(prm_disable_tool, false))
    ON CONFLICT (product_id, display_name) DO UPDATE SET
        description = EXCLUDED.description, tool_type = EXCLUDED.tool_type, permission_type = EXCLUDED.permission_type,
        parameter_format = EXCLUDED.parameter_format, mappings = EXCLUDED.mappings, file_path = EXCLUDED.file_path,
        file_format = EXCLUDED.file_format, location = EXCLUDED.location, write_to_file = EXCLUDED.write_to_file,
        disable_tool = EXCLUDED.disable_tool
    RETURNING id INTO v_id;
    RETURN v_id;
END
$$;

-- Removes the tool prm_display_name of product prm_product_name; returns the number of rows removed.
CREATE OR REPLACE FUNCTION shared.tool_configuration_remove(prm_product_name citext, prm_display_name citext) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_count integer;
BEGIN
    DELETE FROM shared.tool_configurations t
    USING shared.products p
    WHERE p.product_id = t.product_id AND p.product_name = prm_product_name AND t.display_name = prm_display_name;
    GET DIAGNOSTICS v_count = ROW_COUNT;
    RETURN v_count;
END
$$;
