-- Security schema (PostgreSQL 15): the tables, views and stored functions that the security data layer
-- (022_MeltavexSecurity/src/Data/Internal, InternalSecurityContext) reads and calls, in schema "shared".
--
-- Conventions the C# side relies on:
-- * Npgsql 4.1 calls each function as SELECT * FROM shared.fn(prm_x := $1, ...): the parameter names are the
--   ParameterName values of the wrappers, and every parameter is always sent (NULL as DBNull).
-- * A parameter the wrapper sends as citext is declared citext; one sent as plain text/varchar is declared text.
-- * Scalar wrappers read the first result column and unbox it exactly (integer, bigint, uuid, boolean).
-- * Timestamps are "timestamp" (no time zone) holding UTC.
-- The script can be run again on a database that already holds it (tables and seed rows are kept).

CREATE EXTENSION IF NOT EXISTS citext;
CREATE SCHEMA IF NOT EXISTS shared;

------------------------------------------------------------------------------------------------------------------
-- Tables
------------------------------------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS shared.products (
    product_id              serial PRIMARY KEY,
    product_name            citext NOT NULL UNIQUE,
    description             citext,
    short_name              citext,
    active_server           citext,
    preferred_backup_server citext
);

CREATE TABLE IF NOT EXISTS shared.people_users (
    user_id                       serial PRIMARY KEY,
    user_name                     citext NOT NULL,
    anonymous                     boolean NOT NULL DEFAULT false,
    first_name                    citext NOT NULL DEFAULT '',
    last_name                     citext NOT NULL DEFAULT '',
    home_phone                    citext,
    work_phone                    citext,
    domain                        citext,
    email                         citext,
    use_ad_authentication         boolean NOT NULL DEFAULT false,
    is_visible                    boolean NOT NULL DEFAULT true,
    non_human_account             boolean NOT NULL DEFAULT false,
    is_vendor                     boolean NOT NULL DEFAULT false,
    is_ldap_user                  boolean NOT NULL DEFAULT false,
    allow_auto_login              boolean NOT NULL DEFAULT false,
    account_is_locked             boolean NOT NULL DEFAULT false,
    password_requires_change      boolean NOT NULL DEFAULT false,
    last_login_date               timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    last_password_changed_date    timestamp,
    created_on_date               timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    sid                           citext,
    oid                           citext,
    account_type                  citext,
    second_factor_data            citext,
    password                      citext,
    password_salt                 citext,
    password_format               integer,
    failed_password_attempt_count integer NOT NULL DEFAULT 0,
    failed_password_attempt_date  timestamp,
    is_deleted                    boolean NOT NULL DEFAULT false
);
CREATE INDEX IF NOT EXISTS people_users_user_name ON shared.people_users (user_name);
-- Users are read by user name with Single: one live user a name (a soft-deleted user keeps its row).
CREATE UNIQUE INDEX IF NOT EXISTS people_users_live_user_name ON shared.people_users (user_name) WHERE NOT is_deleted;

CREATE TABLE IF NOT EXISTS shared.memberships (
    user_id          integer NOT NULL REFERENCES shared.people_users ON DELETE CASCADE,
    product_id       integer NOT NULL REFERENCES shared.products ON DELETE CASCADE,
    comment          citext,
    enabled          boolean NOT NULL DEFAULT true,
    accepted_license boolean,
    PRIMARY KEY (user_id, product_id)
);

CREATE TABLE IF NOT EXISTS shared.roles (
    role_id     serial PRIMARY KEY,
    product_id  integer NOT NULL REFERENCES shared.products ON DELETE CASCADE,
    role_name   citext NOT NULL,
    description citext,
    UNIQUE (product_id, role_name)
);

CREATE TABLE IF NOT EXISTS shared.role_groups (
    group_name citext NOT NULL,
    role_id    integer NOT NULL REFERENCES shared.roles ON DELETE CASCADE,
    PRIMARY KEY (group_name, role_id)
);

CREATE TABLE IF NOT EXISTS shared.users_in_roles (
    user_id integer NOT NULL REFERENCES shared.people_users ON DELETE CASCADE,
    role_id integer NOT NULL REFERENCES shared.roles ON DELETE CASCADE,
    PRIMARY KEY (user_id, role_id)
);

-- Role 0 holds the default session time-out and has no row in roles.
CREATE TABLE IF NOT EXISTS shared.role_options (
    role_id         integer PRIMARY KEY,
    session_timeout integer NOT NULL
);

CREATE TABLE IF NOT EXISTS shared.revoked_permissions (
    role_id    integer NOT NULL REFERENCES shared.roles ON DELETE CASCADE,
    permission citext NOT NULL,
    PRIMARY KEY (role_id, permission)
);

CREATE TABLE IF NOT EXISTS shared.role_license_stats (
    role_id       integer NOT NULL REFERENCES shared.roles ON DELETE CASCADE,
    report_date   timestamp NOT NULL,
    session_count integer NOT NULL,
    PRIMARY KEY (role_id, report_date)
);

CREATE TABLE IF NOT EXISTS shared.active_sessions (
    session_id               uuid PRIMARY KEY,
    user_id                  integer NOT NULL REFERENCES shared.people_users ON DELETE CASCADE,
    product_id               integer NOT NULL,
    ip_address               citext NOT NULL,
    created_on_date          timestamp NOT NULL,
    last_activity            timestamp NOT NULL,
    expiration               timestamp NOT NULL,
    authentication_method_id integer NOT NULL,
    root_session_id          uuid,
    session_scope            citext,
    limited_use_id           bigint,
    is_system                boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS shared.active_session_roles (
    session_id uuid NOT NULL REFERENCES shared.active_sessions ON DELETE CASCADE,
    role_id    integer NOT NULL REFERENCES shared.roles ON DELETE CASCADE,
    PRIMARY KEY (session_id, role_id)
);

CREATE TABLE IF NOT EXISTS shared.active_session_permissions (
    session_id uuid NOT NULL REFERENCES shared.active_sessions ON DELETE CASCADE,
    permission citext NOT NULL,
    PRIMARY KEY (session_id, permission)
);

CREATE TABLE IF NOT EXISTS shared.authentication_tickets (
    authentication_ticket_id uuid PRIMARY KEY,
    session_id               uuid NOT NULL REFERENCES shared.active_sessions ON DELETE CASCADE,
    expiration               timestamp NOT NULL
);

-- Read and written by AuthenticationCertificateProvider with plain SQL, and through EF.
CREATE TABLE IF NOT EXISTS shared.authentication_certificates (
    id             serial PRIMARY KEY,
    user_id        integer NOT NULL REFERENCES shared.people_users ON DELETE CASCADE,
    subject        citext NOT NULL,
    serial_no      citext NOT NULL,
    public_key     citext NOT NULL,
    thumbprint     citext NOT NULL,
    issuer         citext NOT NULL,
    not_before_utc timestamp,
    not_after_utc  timestamp
);

CREATE TABLE IF NOT EXISTS shared.patient_groups (
    patient_group_id serial PRIMARY KEY,
    name             citext,
    description      citext,
    is_default       boolean NOT NULL DEFAULT false
);
-- Patient groups are read by name with Single.
CREATE UNIQUE INDEX IF NOT EXISTS patient_groups_name ON shared.patient_groups (name);

CREATE TABLE IF NOT EXISTS shared.facilities (
    facility_id              serial PRIMARY KEY,
    name                     citext NOT NULL,
    description              citext,
    default_patient_group_id integer REFERENCES shared.patient_groups ON DELETE SET NULL,
    contact_name             citext,
    address_1                citext,
    address_2                citext,
    city                     citext,
    state                    citext,
    zip                      citext,
    phone                    citext,
    fax                      citext,
    email                    citext,
    web_address              citext,
    large_image              bytea,
    large_image_format       citext,
    small_image              bytea,
    small_image_format       citext,
    modified_time            timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    is_default               boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS shared.facility_aliases (
    facility_id integer NOT NULL REFERENCES shared.facilities ON DELETE CASCADE,
    alias       citext NOT NULL,
    PRIMARY KEY (facility_id, alias)
);
-- Facilities are read by alias with Single: an alias names one facility.
CREATE UNIQUE INDEX IF NOT EXISTS facility_aliases_alias ON shared.facility_aliases (alias);

-- Written through EF (FacilityDataProvider). A facility a user holds cannot be deleted.
CREATE TABLE IF NOT EXISTS shared.user_facilities (
    user_id     integer NOT NULL REFERENCES shared.people_users ON DELETE CASCADE,
    facility_id integer NOT NULL REFERENCES shared.facilities,
    PRIMARY KEY (user_id, facility_id)
);

CREATE TABLE IF NOT EXISTS shared.users_in_patient_groups (
    user_id          integer NOT NULL REFERENCES shared.people_users ON DELETE CASCADE,
    patient_group_id integer NOT NULL REFERENCES shared.patient_groups ON DELETE CASCADE,
    PRIMARY KEY (user_id, patient_group_id)
);

CREATE TABLE IF NOT EXISTS shared.medical_groups (
    medical_group_id   serial PRIMARY KEY,
    medical_group_name citext NOT NULL UNIQUE,
    description        citext,
    tenant_filter      citext
);

-- A facility that belongs to a medical group cannot be deleted; deleting the group drops the link.
CREATE TABLE IF NOT EXISTS shared.facilities_in_medical_groups (
    facility_id      integer NOT NULL REFERENCES shared.facilities,
    medical_group_id integer NOT NULL REFERENCES shared.medical_groups ON DELETE CASCADE,
    PRIMARY KEY (facility_id, medical_group_id)
);

CREATE TABLE IF NOT EXISTS shared.patient_groups_in_medical_groups (
    patient_group_id integer NOT NULL REFERENCES shared.patient_groups ON DELETE CASCADE,
    medical_group_id integer NOT NULL REFERENCES shared.medical_groups ON DELETE CASCADE,
    PRIMARY KEY (patient_group_id, medical_group_id)
);

CREATE TABLE IF NOT EXISTS shared.users_in_medical_groups (
    user_id          integer NOT NULL REFERENCES shared.people_users ON DELETE CASCADE,
    medical_group_id integer NOT NULL REFERENCES shared.medical_groups ON DELETE CASCADE,
    PRIMARY KEY (user_id, medical_group_id)
);

CREATE TABLE IF NOT EXISTS shared.medical_group_privileges (
    id               serial PRIMARY KEY,
    medical_group_id integer NOT NULL REFERENCES shared.medical_groups ON DELETE CASCADE,
    product_id       integer NOT NULL,
    name             citext NOT NULL,
    value            boolean NOT NULL,
    UNIQUE (medical_group_id, product_id, name)
);

CREATE TABLE IF NOT EXISTS shared.departments (
    department_id    serial PRIMARY KEY,
    department_name  citext NOT NULL,
    description      citext,
    medical_group_id integer NOT NULL REFERENCES shared.medical_groups ON DELETE CASCADE,
    enabled          boolean NOT NULL DEFAULT true
);
-- A department is read by its name and medical group with SingleOrDefault.
CREATE UNIQUE INDEX IF NOT EXISTS departments_medical_group_name ON shared.departments (medical_group_id, department_name);

CREATE TABLE IF NOT EXISTS shared.user_aliases (
    user_id integer NOT NULL REFERENCES shared.people_users ON DELETE CASCADE,
    alias   citext NOT NULL,
    PRIMARY KEY (user_id, alias)
);

CREATE TABLE IF NOT EXISTS shared.profiles (
    user_id                integer NOT NULL,
    product_id             integer NOT NULL,
    property_name          citext NOT NULL,
    property_values_string citext,
    property_values_binary bytea,
    last_updated_date      timestamp NOT NULL,
    PRIMARY KEY (user_id, product_id, property_name)
);

CREATE TABLE IF NOT EXISTS shared.profile_defaults (
    product_id             integer NOT NULL,
    property_name          citext NOT NULL,
    optional_key           citext NOT NULL DEFAULT '',
    property_values_string citext,
    property_values_binary bytea,
    last_updated_date      timestamp NOT NULL,
    PRIMARY KEY (product_id, property_name, optional_key)
);

CREATE TABLE IF NOT EXISTS shared.profile_archive (
    user_id                integer NOT NULL,
    product_id             integer NOT NULL,
    property_name          citext NOT NULL,
    archive_date           date NOT NULL,
    property_values_binary bytea,
    PRIMARY KEY (user_id, product_id, property_name, archive_date)
);

CREATE TABLE IF NOT EXISTS shared.limited_use_tokens (
    id                         bigserial PRIMARY KEY,
    key                        citext NOT NULL UNIQUE,
    parameter_uid              uuid,
    parameters                 text NOT NULL,
    required_response          citext,
    response_case_insensitive  boolean,
    required_response_attempts integer NOT NULL DEFAULT 0,
    lockout_utc                timestamp,
    lockout_attempt_threshold  integer DEFAULT 0,
    expiration_utc             timestamp,
    product_id                 integer NOT NULL,
    audit_as                   citext NOT NULL,
    total_uses                 integer NOT NULL DEFAULT 0,
    maximum_uses               integer,
    created_utc                timestamp NOT NULL,
    updated_utc                timestamp NOT NULL
);

CREATE TABLE IF NOT EXISTS shared.external_parameters_lookup (
    parameter_uid                     uuid PRIMARY KEY,
    parameters                        text NOT NULL,
    expiration_utc                    timestamp,
    product_id                        integer NOT NULL,
    audit_as                          citext NOT NULL,
    total_uses                        integer NOT NULL DEFAULT 0,
    maximum_uses                      integer,
    required_response                 citext,
    required_response_caseinsensitive boolean NOT NULL DEFAULT true
);

CREATE TABLE IF NOT EXISTS shared.ldap_directories (
    id                                serial PRIMARY KEY,
    server_address                    citext NOT NULL,
    server_port                       citext NOT NULL,
    secondary_server_address          citext,
    secondary_server_port             citext,
    user_dn                           citext NOT NULL,
    user_base_search_dn               citext,
    base_search_dn                    citext NOT NULL,
    display_name                      citext NOT NULL,
    authentication_type               integer NOT NULL,
    group_object_classes              citext,
    group_uid_attribute               citext,
    group_scope                       citext,
    user_security_id                  citext,
    user_account_name_attribute       citext,
    user_distinguished_name_attribute citext,
    user_name_attribute               citext,
    user_group_membership_attribute   citext,
    user_email_attribute              citext,
    user_businessphone_attribute      citext,
    user_scope                        citext,
    use_ssl                           boolean NOT NULL DEFAULT false,
    password                          citext,
    salt                              citext,
    encryption_format                 citext,
    modified_time_utc                 timestamp NOT NULL
);

CREATE TABLE IF NOT EXISTS shared.role_to_ldap_map (
    id                serial PRIMARY KEY,
    role_id           integer NOT NULL REFERENCES shared.roles ON DELETE CASCADE,
    object_guid       uuid NOT NULL,
    ldap_directory_id integer NOT NULL REFERENCES shared.ldap_directories ON DELETE CASCADE,
    modified_time_utc timestamp NOT NULL
);

CREATE TABLE IF NOT EXISTS shared.medical_group_to_ldap_map (
    id                serial PRIMARY KEY,
    medical_group_id  integer NOT NULL REFERENCES shared.medical_groups ON DELETE CASCADE,
    object_guid       uuid NOT NULL,
    ldap_directory_id integer NOT NULL REFERENCES shared.ldap_directories ON DELETE CASCADE,
    modified_time_utc timestamp NOT NULL
);

------------------------------------------------------------------------------------------------------------------
-- Views (the columns the entity configurations map)
------------------------------------------------------------------------------------------------------------------

CREATE OR REPLACE VIEW shared.vw_users AS
SELECT user_id, user_name, anonymous, first_name, last_name, home_phone, work_phone, domain, email,
       use_ad_authentication, is_visible, non_human_account, last_login_date, last_password_changed_date,
       created_on_date, account_is_locked, password_requires_change, allow_auto_login, is_vendor, is_ldap_user,
       sid, second_factor_data, oid, account_type
FROM shared.people_users
WHERE NOT is_deleted;

CREATE OR REPLACE VIEW shared.vw_user_aliases AS
SELECT a.user_id, u.user_name, a.alias, u.anonymous, u.first_name, u.last_name, u.home_phone, u.work_phone, u.domain,
       u.email, u.use_ad_authentication, u.is_visible, u.non_human_account, u.last_login_date,
       u.last_password_changed_date, u.created_on_date, u.account_is_locked, u.password_requires_change,
       u.allow_auto_login, u.is_vendor
FROM shared.user_aliases a
JOIN shared.vw_users u ON u.user_id = a.user_id;

CREATE OR REPLACE VIEW shared.vw_products AS
SELECT product_id, product_name, description, active_server, short_name, preferred_backup_server
FROM shared.products;

CREATE OR REPLACE VIEW shared.vw_membership AS
SELECT m.user_id, u.user_name, m.product_id, m.comment, m.enabled, m.accepted_license
FROM shared.memberships m
JOIN shared.vw_users u ON u.user_id = m.user_id;

CREATE OR REPLACE VIEW shared.vw_roles AS
SELECT product_id, role_id, role_name, description
FROM shared.roles;

CREATE OR REPLACE VIEW shared.vw_role_groups AS
SELECT g.group_name, g.role_id, r.role_name, r.product_id
FROM shared.role_groups g
JOIN shared.roles r ON r.role_id = g.role_id;

CREATE OR REPLACE VIEW shared.vw_users_in_roles AS
SELECT ur.user_id, u.user_name, ur.role_id, r.role_name, p.product_name, r.product_id, u.last_name, u.first_name,
       (u.first_name::text || ' ' || u.last_name::text) AS full_name, p.short_name
FROM shared.users_in_roles ur
JOIN shared.vw_users u ON u.user_id = ur.user_id
JOIN shared.roles r ON r.role_id = ur.role_id
JOIN shared.products p ON p.product_id = r.product_id;

CREATE OR REPLACE VIEW shared.vw_role_options AS
SELECT role_id, session_timeout
FROM shared.role_options;

CREATE OR REPLACE VIEW shared.vw_revoked_permissions AS
SELECT role_id, permission
FROM shared.revoked_permissions;

CREATE OR REPLACE VIEW shared.vw_role_license_stats AS
SELECT s.role_id, r.role_name, r.product_id, s.report_date, s.session_count, p.product_name, p.short_name
FROM shared.role_license_stats s
JOIN shared.roles r ON r.role_id = s.role_id
JOIN shared.products p ON p.product_id = r.product_id;

CREATE OR REPLACE VIEW shared.vw_active_sessions AS
SELECT authentication_method_id, created_on_date, expiration, ip_address, last_activity, product_id, root_session_id,
       session_id, user_id, session_scope, limited_use_id
FROM shared.active_sessions;

CREATE OR REPLACE VIEW shared.vw_active_session_info AS
SELECT s.user_id, u.user_name, s.session_id, s.expiration, s.is_system, s.session_scope, s.limited_use_id
FROM shared.active_sessions s
JOIN shared.people_users u ON u.user_id = s.user_id;

-- Unexpired sessions that count against licences (system sessions do not).
CREATE OR REPLACE VIEW shared.vw_active_session_licensing AS
SELECT user_id, ip_address, product_id, count(*)::bigint AS sessions
FROM shared.active_sessions
WHERE NOT is_system AND expiration >= (now() AT TIME ZONE 'utc')
GROUP BY user_id, ip_address, product_id;

CREATE OR REPLACE VIEW shared.vw_active_session_permissions AS
SELECT session_id, permission
FROM shared.active_session_permissions;

CREATE OR REPLACE VIEW shared.vw_active_session_roles AS
SELECT sr.session_id, sr.role_id, r.role_name, p.product_name, r.product_id, p.short_name
FROM shared.active_session_roles sr
JOIN shared.roles r ON r.role_id = sr.role_id
JOIN shared.products p ON p.product_id = r.product_id;

-- Users holding each role in unexpired non-system sessions, per address and product.
CREATE OR REPLACE VIEW shared.vw_active_session_roles_licensing AS
SELECT s.ip_address, s.product_id, sr.role_id, count(DISTINCT s.user_id)::bigint AS sessions
FROM shared.active_sessions s
JOIN shared.active_session_roles sr ON sr.session_id = s.session_id
WHERE NOT s.is_system AND s.expiration >= (now() AT TIME ZONE 'utc')
GROUP BY s.ip_address, s.product_id, sr.role_id;

CREATE OR REPLACE VIEW shared.vw_authentication_tickets AS
SELECT authentication_ticket_id, session_id, expiration
FROM shared.authentication_tickets;

CREATE OR REPLACE VIEW shared.vw_facilities AS
SELECT facility_id, name, description, default_patient_group_id, contact_name, address_1, address_2, city, state, zip,
       phone, fax, email, web_address, large_image, large_image_format, small_image, small_image_format,
       modified_time, is_default
FROM shared.facilities;

CREATE OR REPLACE VIEW shared.vw_facility_aliases AS
SELECT f.facility_id, a.alias, f.name, f.description, f.default_patient_group_id, f.contact_name, f.address_1,
       f.address_2, f.city, f.state, f.zip, f.phone, f.fax, f.email, f.web_address, f.large_image,
       f.large_image_format, f.small_image, f.small_image_format, f.modified_time, f.is_default
FROM shared.facility_aliases a
JOIN shared.facilities f ON f.facility_id = a.facility_id;

CREATE OR REPLACE VIEW shared.vw_facility_medical_groups AS
SELECT f.facility_id, f.name, f.description, f.default_patient_group_id, f.contact_name, f.address_1, f.address_2,
       f.city, f.state, f.zip, f.phone, f.fax, f.email, f.web_address, f.large_image, f.large_image_format,
       f.small_image, f.small_image_format, f.modified_time, f.is_default, g.medical_group_id, g.medical_group_name
FROM shared.facilities_in_medical_groups fg
JOIN shared.facilities f ON f.facility_id = fg.facility_id
JOIN shared.medical_groups g ON g.medical_group_id = fg.medical_group_id;

CREATE OR REPLACE VIEW shared.vw_patient_groups AS
SELECT patient_group_id, name, description, is_default
FROM shared.patient_groups;

CREATE OR REPLACE VIEW shared.vw_users_in_patient_groups AS
SELECT up.user_id, up.patient_group_id, pg.name AS patient_group_name, pg.description, pg.is_default
FROM shared.users_in_patient_groups up
JOIN shared.patient_groups pg ON pg.patient_group_id = up.patient_group_id;

CREATE OR REPLACE VIEW shared.vw_medical_groups AS
SELECT medical_group_id, medical_group_name, description, tenant_filter
FROM shared.medical_groups;

CREATE OR REPLACE VIEW shared.vw_medical_group_patient_groups AS
SELECT pm.patient_group_id, pg.name AS patient_group_name, pm.medical_group_id, g.medical_group_name
FROM shared.patient_groups_in_medical_groups pm
JOIN shared.patient_groups pg ON pg.patient_group_id = pm.patient_group_id
JOIN shared.medical_groups g ON g.medical_group_id = pm.medical_group_id;

CREATE OR REPLACE VIEW shared.vw_users_in_medical_groups AS
SELECT um.user_id, u.user_name, um.medical_group_id, g.medical_group_name
FROM shared.users_in_medical_groups um
JOIN shared.vw_users u ON u.user_id = um.user_id
JOIN shared.medical_groups g ON g.medical_group_id = um.medical_group_id;

CREATE OR REPLACE VIEW shared.vw_medical_groups_without_facilities AS
SELECT um.medical_group_id, um.user_id
FROM shared.users_in_medical_groups um
WHERE NOT EXISTS (SELECT 1 FROM shared.facilities_in_medical_groups fg WHERE fg.medical_group_id = um.medical_group_id);

CREATE OR REPLACE VIEW shared.vw_medical_groups_without_patient_groups AS
SELECT um.medical_group_id, um.user_id
FROM shared.users_in_medical_groups um
WHERE NOT EXISTS (SELECT 1 FROM shared.patient_groups_in_medical_groups pm WHERE pm.medical_group_id = um.medical_group_id);

CREATE OR REPLACE VIEW shared.vw_departments AS
SELECT d.department_id, d.department_name, d.description, d.medical_group_id, g.medical_group_name, d.enabled
FROM shared.departments d
JOIN shared.medical_groups g ON g.medical_group_id = d.medical_group_id;

CREATE OR REPLACE VIEW shared.vw_profile AS
SELECT user_id, product_id, property_name, property_values_string, property_values_binary, last_updated_date
FROM shared.profiles;

CREATE OR REPLACE VIEW shared.vw_profile_archive AS
SELECT user_id, product_id, property_name, property_values_binary, archive_date
FROM shared.profile_archive;

CREATE OR REPLACE VIEW shared.vw_limited_use_tokens AS
SELECT id, key, parameter_uid, parameters, required_response, response_case_insensitive, required_response_attempts,
       lockout_utc, lockout_attempt_threshold, expiration_utc, product_id, audit_as, total_uses, maximum_uses,
       created_utc, updated_utc
FROM shared.limited_use_tokens;

CREATE OR REPLACE VIEW shared.vw_external_parameters_lookup AS
SELECT parameter_uid, parameters, expiration_utc, product_id, audit_as, total_uses, maximum_uses, required_response,
       required_response_caseinsensitive
FROM shared.external_parameters_lookup;

CREATE OR REPLACE VIEW shared.vw_ldap_directories AS
SELECT id, server_address, server_port, user_dn, base_search_dn, display_name, authentication_type, modified_time_utc,
       group_object_classes, group_uid_attribute, group_scope, user_security_id, user_account_name_attribute,
       user_name_attribute, user_group_membership_attribute, user_email_attribute, user_businessphone_attribute,
       user_scope, use_ssl, user_base_search_dn, user_distinguished_name_attribute, secondary_server_address,
       secondary_server_port
FROM shared.ldap_directories;

CREATE OR REPLACE VIEW shared.vw_ldap_directory_passwords AS
SELECT id, password, salt, encryption_format, modified_time_utc
FROM shared.ldap_directories;

CREATE OR REPLACE VIEW shared.vw_role_to_ldap_map AS
SELECT id, role_id, object_guid, ldap_directory_id, modified_time_utc
FROM shared.role_to_ldap_map;

CREATE OR REPLACE VIEW shared.vw_medical_group_to_ldap_map AS
SELECT id, medical_group_id, object_guid, ldap_directory_id, modified_time_utc
FROM shared.medical_group_to_ldap_map;

------------------------------------------------------------------------------------------------------------------
-- Row types returned by the set-returning functions (read by column name)
------------------------------------------------------------------------------------------------------------------

DO $$
BEGIN
    IF to_regtype('shared.t_session') IS NULL THEN
        CREATE TYPE shared.t_session AS (
            user_id                    integer,
            user_name                  citext,
            session_id                 uuid,
            expiration                 timestamp,
            last_password_changed_date timestamp,
            non_human_account          boolean,
            product_id                 integer,
            is_system                  boolean,
            is_limited_use             boolean,
            session_scope              citext,
            limited_use_id             bigint
        );
    END IF;
    IF to_regtype('shared.t_profile') IS NULL THEN
        CREATE TYPE shared.t_profile AS (
            user_id                integer,
            product_id             integer,
            property_name          citext,
            property_values_string citext,
            property_values_binary bytea,
            last_updated_date      timestamp
        );
    END IF;
END
$$;

------------------------------------------------------------------------------------------------------------------
-- Sessions and authentication
------------------------------------------------------------------------------------------------------------------

-- True when the user may open a session for the product: the user exists, is not deleted or locked, and holds an
-- enabled membership of the product.
CREATE OR REPLACE FUNCTION shared._user_may_log_in(p_user_id integer, p_product_id integer) RETURNS boolean
LANGUAGE sql STABLE AS $$
    SELECT EXISTS (
        SELECT 1
        FROM shared.people_users u
        JOIN shared.memberships m ON m.user_id = u.user_id AND m.product_id = p_product_id AND m.enabled
        WHERE u.user_id = p_user_id AND NOT u.is_deleted AND NOT u.account_is_locked);
$$;

-- Opens a session and returns its row. Roles: the given ids, or (when NULL) the user's roles in the product.
-- Authentication methods: 1 password, 2 Windows, 3 ticket, 4 certificate, 5 limited use, 6 OIDC, 7 LDAP.
CREATE OR REPLACE FUNCTION shared._create_session(p_user_id integer, p_product_id integer, p_ip_address citext,
    p_expiration timestamp, p_is_system boolean, p_method integer, p_root_session_id uuid, p_session_scope citext,
    p_limited_use_id bigint, p_role_ids integer[]) RETURNS SETOF shared.t_session
LANGUAGE plpgsql AS $$
DECLARE
    v_now     timestamp := now() AT TIME ZONE 'utc';
    v_session uuid := gen_random_uuid();
BEGIN
    INSERT INTO shared.active_sessions (session_id, user_id, product_id, ip_address, created_on_date, last_activity,
        expiration, authentication_method_id, root_session_id, session_scope, limited_use_id, is_system)
    VALUES (v_session, p_user_id, p_product_id, coalesce(p_ip_address, ''), v_now, v_now,
        coalesce(p_expiration, v_now + interval '2 minutes'), p_method, p_root_session_id, p_session_scope,
        p_limited_use_id, coalesce(p_is_system, false));

    IF p_role_ids IS NULL THEN
        INSERT INTO shared.active_session_roles (session_id, role_id)
        SELECT v_session, ur.role_id
        FROM shared.users_in_roles ur
        JOIN shared.roles r ON r.role_id = ur.role_id
        WHERE ur.user_id = p_user_id AND r.product_id = p_product_id;
    ELSE
        INSERT INTO shared.active_session_roles (session_id, role_id)
        SELECT DISTINCT v_session, r.role_id
        FROM shared.roles r
        WHERE r.role_id = ANY (p_role_ids);
    END IF;

    UPDATE shared.people_users SET last_login_date = v_now WHERE user_id = p_user_id;

    RETURN QUERY
    SELECT u.user_id, u.user_name, s.session_id, s.expiration, u.last_password_changed_date, u.non_human_account,
           s.product_id, s.is_system, coalesce(btrim(s.session_scope::text), '') <> '', s.session_scope,
           s.limited_use_id
    FROM shared.active_sessions s
    JOIN shared.people_users u ON u.user_id = s.user_id
    WHERE s.session_id = v_session;
END
$$;

-- Sets the user's medical groups to exactly the given ones (NULL leaves them unchanged).
CREATE OR REPLACE FUNCTION shared._set_user_medical_groups(p_user_id integer, p_medical_groups integer[]) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    IF p_medical_groups IS NULL THEN
        RETURN;
    END IF;
    DELETE FROM shared.users_in_medical_groups
    WHERE user_id = p_user_id AND NOT (medical_group_id = ANY (p_medical_groups));
    INSERT INTO shared.users_in_medical_groups (user_id, medical_group_id)
    SELECT p_user_id, g.medical_group_id
    FROM shared.medical_groups g
    WHERE g.medical_group_id = ANY (p_medical_groups)
    ON CONFLICT DO NOTHING;
END
$$;

-- Windows/LDAP check shared by the SID logins: the stored SID must match when both are known; a user without one
-- takes the SID given.
CREATE OR REPLACE FUNCTION shared._accept_sid(p_user_id integer, p_sid citext) RETURNS boolean
LANGUAGE plpgsql AS $$
DECLARE
    v_sid citext;
BEGIN
    SELECT sid INTO v_sid FROM shared.people_users WHERE user_id = p_user_id;
    IF v_sid IS NOT NULL AND p_sid IS NOT NULL AND v_sid <> p_sid THEN
        RETURN false;
    END IF;
    IF v_sid IS NULL AND p_sid IS NOT NULL THEN
        UPDATE shared.people_users SET sid = p_sid WHERE user_id = p_user_id;
    END IF;
    RETURN true;
END
$$;

CREATE OR REPLACE FUNCTION shared.active_session_create_ticket(prm_session_id uuid) RETURNS uuid
LANGUAGE plpgsql AS $$
DECLARE
    v_now    timestamp := now() AT TIME ZONE 'utc';
    v_ticket uuid;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM shared.active_sessions WHERE session_id = prm_session_id AND expiration >= v_now) THEN
        RETURN NULL;
    END IF;
    v_ticket := gen_random_uuid();
    INSERT INTO shared.authentication_tickets (authentication_ticket_id, session_id, expiration)
    VALUES (v_ticket, prm_session_id, v_now + interval '2 minutes');
    RETURN v_ticket;
END
$$;

CREATE OR REPLACE FUNCTION shared.active_session_permissions_insert(prm_session_id uuid, prm_permission citext)
RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_count integer;
BEGIN
    INSERT INTO shared.active_session_permissions (session_id, permission)
    SELECT s.session_id, prm_permission
    FROM shared.active_sessions s
    WHERE s.session_id = prm_session_id AND prm_permission IS NOT NULL
    ON CONFLICT DO NOTHING;
    GET DIAGNOSTICS v_count = ROW_COUNT;
    RETURN v_count;
END
$$;

-- Ends a session together with the sessions opened from it by ticket; roles, permissions and tickets go with them.
CREATE OR REPLACE FUNCTION shared.sp_log_out(prm_session_id uuid) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_count integer;
BEGIN
    DELETE FROM shared.active_sessions WHERE session_id = prm_session_id OR root_session_id = prm_session_id;
    GET DIAGNOSTICS v_count = ROW_COUNT;
    RETURN v_count;
END
$$;

-- Removes expired tickets and expired sessions (with their roles, permissions and tickets); returns the sessions removed.
CREATE OR REPLACE FUNCTION shared.sp_meltavex_session_maintenance() RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_now   timestamp := now() AT TIME ZONE 'utc';
    v_count integer;
BEGIN
    DELETE FROM shared.authentication_tickets WHERE expiration < v_now;
    DELETE FROM shared.active_sessions WHERE expiration < v_now;
    GET DIAGNOSTICS v_count = ROW_COUNT;
    RETURN v_count;
END
$$;

CREATE OR REPLACE FUNCTION shared.sp_record_session_activity(prm_session_id uuid, prm_expiration timestamp)
RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_count integer;
BEGIN
    UPDATE shared.active_sessions
    SET last_activity = now() AT TIME ZONE 'utc', expiration = coalesce(prm_expiration, expiration)
    WHERE session_id = prm_session_id;
    GET DIAGNOSTICS v_count = ROW_COUNT;
    RETURN v_count;
END
$$;

-- Password login. prm_password is the typed password already encoded by the caller with the user's stored format
-- and salt, so it is compared with the stored value as text. A wrong password counts a failed attempt.
CREATE OR REPLACE FUNCTION shared.users_select_authenticate_custom(prm_user_id integer, prm_product_id integer,
    prm_password citext, prm_ip_address citext, prm_expiration timestamp) RETURNS SETOF shared.t_session
LANGUAGE plpgsql AS $$
DECLARE
    v_now timestamp := now() AT TIME ZONE 'utc';
    v_ok  boolean;
BEGIN
    IF NOT shared._user_may_log_in(prm_user_id, prm_product_id) THEN
        RETURN;
    END IF;
    SELECT u.password_format IS NOT NULL AND u.password IS NOT NULL AND u.password::text = prm_password::text
    INTO v_ok
    FROM shared.people_users u
    WHERE u.user_id = prm_user_id;
    IF NOT coalesce(v_ok, false) THEN
        UPDATE shared.people_users
        SET failed_password_attempt_count = failed_password_attempt_count + 1, failed_password_attempt_date = v_now
        WHERE user_id = prm_user_id;
        RETURN;
    END IF;
    UPDATE shared.people_users
    SET failed_password_attempt_count = 0, failed_password_attempt_date = NULL
    WHERE user_id = prm_user_id;
    RETURN QUERY SELECT * FROM shared._create_session(prm_user_id, prm_product_id, prm_ip_address, prm_expiration,
        false, 1, NULL, NULL, NULL, NULL);
END
$$;

CREATE OR REPLACE FUNCTION shared.users_select_authenticate_windows(prm_user_id integer, prm_product_id integer,
    prm_sid citext, prm_domain citext, prm_ip_address citext, prm_expiration timestamp, prm_is_system boolean)
RETURNS SETOF shared.t_session
LANGUAGE plpgsql AS $$
BEGIN
    IF NOT shared._user_may_log_in(prm_user_id, prm_product_id) OR NOT shared._accept_sid(prm_user_id, prm_sid) THEN
        RETURN;
    END IF;
    RETURN QUERY SELECT * FROM shared._create_session(prm_user_id, prm_product_id, prm_ip_address, prm_expiration,
        prm_is_system, 2, NULL, NULL, NULL, NULL);
END
$$;

CREATE OR REPLACE FUNCTION shared.users_select_authenticate_sid_with_roles(prm_user_id integer, prm_product_id integer,
    prm_sid citext, prm_domain citext, prm_ip_address citext, prm_expiration timestamp, prm_is_system boolean,
    prm_roles integer[]) RETURNS SETOF shared.t_session
LANGUAGE plpgsql AS $$
BEGIN
    IF NOT shared._user_may_log_in(prm_user_id, prm_product_id) OR NOT shared._accept_sid(prm_user_id, prm_sid) THEN
        RETURN;
    END IF;
    RETURN QUERY SELECT * FROM shared._create_session(prm_user_id, prm_product_id, prm_ip_address, prm_expiration,
        prm_is_system, 2, NULL, NULL, NULL, coalesce(prm_roles, '{}'));
END
$$;

CREATE OR REPLACE FUNCTION shared.users_select_authenticate_sid_with_roles_and_medical_groups(prm_user_id integer,
    prm_product_id integer, prm_sid citext, prm_domain citext, prm_ip_address citext, prm_expiration timestamp,
    prm_is_system boolean, prm_roles integer[], prm_medical_groups integer[]) RETURNS SETOF shared.t_session
LANGUAGE plpgsql AS $$
BEGIN
    IF NOT shared._user_may_log_in(prm_user_id, prm_product_id) OR NOT shared._accept_sid(prm_user_id, prm_sid) THEN
        RETURN;
    END IF;
    PERFORM shared._set_user_medical_groups(prm_user_id, prm_medical_groups);
    RETURN QUERY SELECT * FROM shared._create_session(prm_user_id, prm_product_id, prm_ip_address, prm_expiration,
        prm_is_system, 2, NULL, NULL, NULL, coalesce(prm_roles, '{}'));
END
$$;

CREATE OR REPLACE FUNCTION shared.users_select_authenticate_ldap_with_roles_and_medical_groups(prm_user_id integer,
    prm_product_id integer, prm_domain citext, prm_ip_address citext, prm_expiration timestamp,
    prm_is_system boolean, prm_roles integer[], prm_medical_groups integer[]) RETURNS SETOF shared.t_session
LANGUAGE plpgsql AS $$
BEGIN
    IF NOT shared._user_may_log_in(prm_user_id, prm_product_id) THEN
        RETURN;
    END IF;
    PERFORM shared._set_user_medical_groups(prm_user_id, prm_medical_groups);
    RETURN QUERY SELECT * FROM shared._create_session(prm_user_id, prm_product_id, prm_ip_address, prm_expiration,
        prm_is_system, 7, NULL, NULL, NULL, coalesce(prm_roles, '{}'));
END
$$;

-- One-time ticket: consumed on use; the new session continues the ticket's session (same user, scope and roles).
CREATE OR REPLACE FUNCTION shared.users_select_authenticate_ticket(prm_authentication_ticket_id uuid,
    prm_product_id integer, prm_ip_address citext, prm_expiration timestamp) RETURNS SETOF shared.t_session
LANGUAGE plpgsql AS $$
DECLARE
    v_now     timestamp := now() AT TIME ZONE 'utc';
    v_session shared.active_sessions%ROWTYPE;
    v_roles   integer[];
BEGIN
    SELECT s.* INTO v_session
    FROM shared.authentication_tickets t
    JOIN shared.active_sessions s ON s.session_id = t.session_id
    WHERE t.authentication_ticket_id = prm_authentication_ticket_id AND t.expiration >= v_now AND s.expiration >= v_now;
    DELETE FROM shared.authentication_tickets WHERE authentication_ticket_id = prm_authentication_ticket_id;
    IF v_session.session_id IS NULL OR NOT shared._user_may_log_in(v_session.user_id, prm_product_id) THEN
        RETURN;
    END IF;
    SELECT coalesce(array_agg(role_id), '{}') INTO v_roles
    FROM shared.active_session_roles WHERE session_id = v_session.session_id;
    RETURN QUERY SELECT * FROM shared._create_session(v_session.user_id, prm_product_id, prm_ip_address,
        prm_expiration, false, 3, coalesce(v_session.root_session_id, v_session.session_id), v_session.session_scope,
        v_session.limited_use_id, v_roles);
END
$$;

-- Client certificate login: the certificate registered in authentication_certificates, inside its validity period.
CREATE OR REPLACE FUNCTION shared.users_select_authenticate_certificate(prm_cert_subject_name citext,
    prm_cert_issuer citext, prm_cert_public_key citext, prm_cert_thumbprint citext, prm_product_id integer,
    prm_ip_address citext, prm_expiration timestamp) RETURNS SETOF shared.t_session
LANGUAGE plpgsql AS $$
DECLARE
    v_now     timestamp := now() AT TIME ZONE 'utc';
    v_user_id integer;
BEGIN
    SELECT c.user_id INTO v_user_id
    FROM shared.authentication_certificates c
    WHERE c.thumbprint = prm_cert_thumbprint AND c.issuer = prm_cert_issuer AND c.subject = prm_cert_subject_name
      AND c.public_key::text = prm_cert_public_key::text
      AND (c.not_before_utc IS NULL OR c.not_before_utc <= v_now)
      AND (c.not_after_utc IS NULL OR c.not_after_utc >= v_now)
    ORDER BY c.id
    LIMIT 1;
    IF v_user_id IS NULL OR NOT shared._user_may_log_in(v_user_id, prm_product_id) THEN
        RETURN;
    END IF;
    RETURN QUERY SELECT * FROM shared._create_session(v_user_id, prm_product_id, prm_ip_address, prm_expiration,
        false, 4, NULL, NULL, NULL, NULL);
END
$$;

-- The non-human account that limited-use sessions run as (their audit name comes from the token); made on first use.
CREATE OR REPLACE FUNCTION shared._limited_use_account() RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_user_id integer;
BEGIN
    SELECT user_id INTO v_user_id
    FROM shared.people_users
    WHERE user_name = 'LimitedUse' AND non_human_account AND NOT is_deleted
    ORDER BY user_id
    LIMIT 1;
    IF v_user_id IS NULL THEN
        INSERT INTO shared.people_users (user_name, first_name, last_name, non_human_account, is_visible)
        VALUES ('LimitedUse', 'Limited', 'Use', true, false)
        RETURNING user_id INTO v_user_id;
    END IF;
    RETURN v_user_id;
END
$$;

-- Limited-use token login by key (when given) or parameter uid. Refused when expired, used up or locked out; a
-- wrong challenge response counts an attempt and locks the token at its threshold. The session's scope is the
-- token's parameters.
CREATE OR REPLACE FUNCTION shared.users_select_authenticate_lut_parameter_uid_or_key(prm_parameter_uid uuid,
    prm_key citext, prm_product_id integer, prm_ip_address citext, prm_expiration_utc timestamp,
    prm_user_response citext) RETURNS SETOF shared.t_session
LANGUAGE plpgsql AS $$
DECLARE
    v_now   timestamp := now() AT TIME ZONE 'utc';
    v_token shared.limited_use_tokens%ROWTYPE;
BEGIN
    IF coalesce(btrim(prm_key::text), '') <> '' THEN
        SELECT * INTO v_token FROM shared.limited_use_tokens WHERE key = prm_key FOR UPDATE;
    ELSE
        SELECT * INTO v_token FROM shared.limited_use_tokens WHERE parameter_uid = prm_parameter_uid
        ORDER BY id LIMIT 1 FOR UPDATE;
    END IF;
    IF v_token.id IS NULL
       OR (v_token.expiration_utc IS NOT NULL AND v_token.expiration_utc < v_now)
       OR (v_token.maximum_uses IS NOT NULL AND v_token.total_uses >= v_token.maximum_uses)
       OR v_token.lockout_utc IS NOT NULL THEN
        RETURN;
    END IF;
    IF v_token.required_response IS NOT NULL
       AND prm_user_response::text IS DISTINCT FROM v_token.required_response::text THEN
        UPDATE shared.limited_use_tokens
        SET required_response_attempts = coalesce(required_response_attempts, 0) + 1,
            lockout_utc = CASE WHEN coalesce(lockout_attempt_threshold, 0) > 0
                                AND coalesce(required_response_attempts, 0) + 1 >= lockout_attempt_threshold
                               THEN v_now END,
            updated_utc = v_now
        WHERE id = v_token.id;
        RETURN;
    END IF;
    UPDATE shared.limited_use_tokens
    SET total_uses = total_uses + 1, required_response_attempts = 0, updated_utc = v_now
    WHERE id = v_token.id;
    RETURN QUERY SELECT * FROM shared._create_session(shared._limited_use_account(), prm_product_id, prm_ip_address,
        prm_expiration_utc, false, 5, NULL, v_token.parameters::citext, v_token.id, '{}');
END
$$;

-- The same for the older external parameters lookup (no challenge response is sent here).
CREATE OR REPLACE FUNCTION shared.users_select_authenticate_limited_use(prm_parameter_uid uuid, prm_product_id integer,
    prm_ip_address citext, prm_expiration_utc timestamp) RETURNS SETOF shared.t_session
LANGUAGE plpgsql AS $$
DECLARE
    v_now    timestamp := now() AT TIME ZONE 'utc';
    v_lookup shared.external_parameters_lookup%ROWTYPE;
BEGIN
    SELECT * INTO v_lookup FROM shared.external_parameters_lookup WHERE parameter_uid = prm_parameter_uid FOR UPDATE;
    IF v_lookup.parameter_uid IS NULL
       OR (v_lookup.expiration_utc IS NOT NULL AND v_lookup.expiration_utc < v_now)
       OR (v_lookup.maximum_uses IS NOT NULL AND v_lookup.total_uses >= v_lookup.maximum_uses)
       OR v_lookup.required_response IS NOT NULL THEN
        RETURN;
    END IF;
    UPDATE shared.external_parameters_lookup SET total_uses = total_uses + 1 WHERE parameter_uid = prm_parameter_uid;
    RETURN QUERY SELECT * FROM shared._create_session(shared._limited_use_account(), prm_product_id, prm_ip_address,
        prm_expiration_utc, false, 5, NULL, v_lookup.parameters::citext, NULL, '{}');
END
$$;

-- OIDC login: the user's object id must match (a user without one takes it); the session holds the given roles.
CREATE OR REPLACE FUNCTION shared.users_select_authenticate_oidc(prm_user_id integer, prm_product_id integer,
    prm_oid citext, prm_ip_address citext, prm_expiration timestamp, prm_roles integer[]) RETURNS SETOF shared.t_session
LANGUAGE plpgsql AS $$
DECLARE
    v_oid citext;
BEGIN
    IF NOT shared._user_may_log_in(prm_user_id, prm_product_id) THEN
        RETURN;
    END IF;
    SELECT oid INTO v_oid FROM shared.people_users WHERE user_id = prm_user_id;
    IF v_oid IS NOT NULL AND prm_oid IS NOT NULL AND v_oid <> prm_oid THEN
        RETURN;
    END IF;
    IF v_oid IS NULL AND prm_oid IS NOT NULL THEN
        UPDATE shared.people_users SET oid = prm_oid WHERE user_id = prm_user_id;
    END IF;
    RETURN QUERY SELECT * FROM shared._create_session(prm_user_id, prm_product_id, prm_ip_address, prm_expiration,
        false, 6, NULL, NULL, NULL, coalesce(prm_roles, '{}'));
END
$$;

-- What a login needs to know about a user before it checks the password. Accepts "name" or "DOMAIN\name".
CREATE OR REPLACE FUNCTION shared.user_select_pre_authenticate_isldapuser(prm_user_name citext)
RETURNS TABLE (user_id integer, password_salt citext, password_format integer, failed_password_attempt_count integer,
    failed_password_attempt_date timestamp, last_password_changed_date timestamp, account_is_locked boolean,
    password_requires_change boolean, use_ad_authentication boolean, domain citext, second_factor_data citext,
    created_on_date timestamp, is_ldap_user boolean)
LANGUAGE sql STABLE AS $$
    SELECT u.user_id, u.password_salt, u.password_format, u.failed_password_attempt_count,
           u.failed_password_attempt_date, u.last_password_changed_date, u.account_is_locked,
           u.password_requires_change, u.use_ad_authentication, u.domain, u.second_factor_data, u.created_on_date,
           u.is_ldap_user
    FROM shared.people_users u
    WHERE NOT u.is_deleted
      AND (u.user_name = prm_user_name
           OR (strpos(prm_user_name::text, '\') > 0
               AND u.user_name = split_part(prm_user_name::text, '\', 2)::citext
               AND (u.domain = split_part(prm_user_name::text, '\', 1)::citext OR u.is_ldap_user)))
    ORDER BY (u.user_name = prm_user_name) DESC, u.user_id
    LIMIT 1;
$$;

-- Returns the user's id when the (already encoded) password matches the stored one, else NULL.
CREATE OR REPLACE FUNCTION shared.users_select_validate_password(prm_user_id integer, prm_password citext)
RETURNS integer
LANGUAGE sql STABLE AS $$
    SELECT u.user_id
    FROM shared.people_users u
    WHERE u.user_id = prm_user_id AND NOT u.is_deleted AND u.password IS NOT NULL
      AND u.password::text = prm_password::text;
$$;

------------------------------------------------------------------------------------------------------------------
-- Users
------------------------------------------------------------------------------------------------------------------

-- Inserts when prm_user_id is NULL, 0 or unknown, else updates; returns the user's id. Used by the three
-- users_insert_or_update variants below.
CREATE OR REPLACE FUNCTION shared._users_insert_or_update(p_user_id integer, p_user_name citext, p_anonymous boolean,
    p_first_name citext, p_last_name citext, p_home_phone citext, p_work_phone citext, p_domain citext,
    p_use_ad_authentication boolean, p_email citext, p_is_ldap_user boolean, p_set_second_factor boolean,
    p_second_factor_data citext, p_set_account boolean, p_account_type citext, p_oid citext) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_user_id integer;
BEGIN
    UPDATE shared.people_users
    SET user_name = p_user_name,
        anonymous = coalesce(p_anonymous, false),
        first_name = coalesce(p_first_name, ''),
        last_name = coalesce(p_last_name, ''),
        home_phone = p_home_phone,
        work_phone = p_work_phone,
        domain = p_domain,
        use_ad_authentication = coalesce(p_use_ad_authentication, false),
        email = p_email,
        is_ldap_user = coalesce(p_is_ldap_user, false),
        second_factor_data = CASE WHEN p_set_second_factor THEN p_second_factor_data ELSE second_factor_data END,
        account_type = CASE WHEN p_set_account THEN p_account_type ELSE account_type END,
        oid = CASE WHEN p_set_account THEN p_oid ELSE oid END
    WHERE user_id = p_user_id AND coalesce(p_user_id, 0) <> 0 AND NOT is_deleted
    RETURNING user_id INTO v_user_id;
    IF v_user_id IS NULL THEN
        INSERT INTO shared.people_users (user_name, anonymous, first_name, last_name, home_phone, work_phone, domain,
            use_ad_authentication, email, is_ldap_user, second_factor_data, account_type, oid)
        VALUES (p_user_name, coalesce(p_anonymous, false), coalesce(p_first_name, ''), coalesce(p_last_name, ''),
            p_home_phone, p_work_phone, p_domain, coalesce(p_use_ad_authentication, false), p_email,
            coalesce(p_is_ldap_user, false), p_second_factor_data, p_account_type, p_oid)
        RETURNING user_id INTO v_user_id;
    END IF;
    RETURN v_user_id;
END
$$;

CREATE OR REPLACE FUNCTION shared.users_insert_or_update2(prm_user_id integer, prm_user_name citext,
    prm_anonymous boolean, prm_first_name citext, prm_last_name citext, prm_home_phone citext, prm_work_phone citext,
    prm_domain citext, prm_use_ad_authentication boolean, prm_email citext, prm_is_ldap_user boolean) RETURNS integer
LANGUAGE sql AS $$
    SELECT shared._users_insert_or_update(prm_user_id, prm_user_name, prm_anonymous, prm_first_name, prm_last_name,
        prm_home_phone, prm_work_phone, prm_domain, prm_use_ad_authentication, prm_email, prm_is_ldap_user,
        false, NULL, false, NULL, NULL);
$$;

CREATE OR REPLACE FUNCTION shared.users_insert_or_update3(prm_user_id integer, prm_user_name citext,
    prm_anonymous boolean, prm_first_name citext, prm_last_name citext, prm_home_phone citext, prm_work_phone citext,
    prm_domain citext, prm_use_ad_authentication boolean, prm_email citext, prm_is_ldap_user boolean,
    prm_second_factor_data citext) RETURNS integer
LANGUAGE sql AS $$
    SELECT shared._users_insert_or_update(prm_user_id, prm_user_name, prm_anonymous, prm_first_name, prm_last_name,
        prm_home_phone, prm_work_phone, prm_domain, prm_use_ad_authentication, prm_email, prm_is_ldap_user,
        true, prm_second_factor_data, false, NULL, NULL);
$$;

CREATE OR REPLACE FUNCTION shared.users_insert_or_update4(prm_user_id integer, prm_user_name text,
    prm_anonymous boolean, prm_first_name text, prm_last_name text, prm_home_phone text, prm_work_phone text,
    prm_domain text, prm_use_ad_authentication boolean, prm_email text, prm_is_ldap_user boolean,
    prm_account_type text, prm_oid text) RETURNS integer
LANGUAGE sql AS $$
    SELECT shared._users_insert_or_update(prm_user_id, prm_user_name::citext, prm_anonymous, prm_first_name::citext,
        prm_last_name::citext, prm_home_phone::citext, prm_work_phone::citext, prm_domain::citext,
        prm_use_ad_authentication, prm_email::citext, prm_is_ldap_user, false, NULL, true, prm_account_type::citext,
        prm_oid::citext);
$$;

-- A machine (system) account: non-human, named after the machine; returns its id.
CREATE OR REPLACE FUNCTION shared.users_insert_system_account(prm_user_name text, prm_is_visible boolean,
    prm_allow_auto_login boolean, prm_account_is_locked boolean) RETURNS integer
LANGUAGE sql AS $$
    INSERT INTO shared.people_users (user_name, non_human_account, is_visible, allow_auto_login, account_is_locked)
    VALUES (prm_user_name::citext, true, coalesce(prm_is_visible, true), coalesce(prm_allow_auto_login, false),
        coalesce(prm_account_is_locked, false))
    RETURNING user_id;
$$;

CREATE OR REPLACE FUNCTION shared.users_save_system_account(prm_userid integer, prm_allowautologin boolean,
    prm_accountislocked boolean) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.people_users
        SET allow_auto_login = coalesce(prm_allowautologin, allow_auto_login),
            account_is_locked = coalesce(prm_accountislocked, account_is_locked)
        WHERE user_id = prm_userid AND non_human_account
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- Deletes a user softly: the row stays (sessions and history refer to it) but leaves every view; memberships are
-- disabled and roles, groups and sessions dropped.
CREATE OR REPLACE FUNCTION shared.users_delete(prm_user_id integer) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_count integer;
BEGIN
    UPDATE shared.people_users SET is_deleted = true WHERE user_id = prm_user_id AND NOT is_deleted;
    GET DIAGNOSTICS v_count = ROW_COUNT;
    UPDATE shared.memberships SET enabled = false WHERE user_id = prm_user_id;
    DELETE FROM shared.users_in_roles WHERE user_id = prm_user_id;
    DELETE FROM shared.users_in_medical_groups WHERE user_id = prm_user_id;
    DELETE FROM shared.users_in_patient_groups WHERE user_id = prm_user_id;
    DELETE FROM shared.user_facilities WHERE user_id = prm_user_id;
    DELETE FROM shared.user_aliases WHERE user_id = prm_user_id;
    DELETE FROM shared.active_sessions WHERE user_id = prm_user_id;
    RETURN v_count;
END
$$;

CREATE OR REPLACE FUNCTION shared.user_change_password(prm_user_id integer, prm_new_password citext,
    prm_password_salt citext, prm_password_format integer, prm_password_requires_change boolean) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.people_users
        SET password = prm_new_password, password_salt = prm_password_salt, password_format = prm_password_format,
            password_requires_change = coalesce(prm_password_requires_change, false),
            last_password_changed_date = now() AT TIME ZONE 'utc',
            failed_password_attempt_count = 0, failed_password_attempt_date = NULL
        WHERE user_id = prm_user_id
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- Marks the passwords changed before prm_expiration as expired (accounts with their own password only).
CREATE OR REPLACE FUNCTION shared.users_expire_old_passwords(prm_expiration timestamp) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.people_users
        SET password_requires_change = true
        WHERE last_password_changed_date < prm_expiration AND NOT use_ad_authentication AND NOT is_ldap_user
          AND NOT non_human_account AND NOT is_deleted AND NOT password_requires_change
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.user_lock_by_id(prm_user_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.people_users SET account_is_locked = true WHERE user_id = prm_user_id RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.user_un_lock_by_id(prm_user_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.people_users
        SET account_is_locked = false, failed_password_attempt_count = 0, failed_password_attempt_date = NULL
        WHERE user_id = prm_user_id
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.user_require_password_change_by_id(prm_user_id integer,
    prm_password_requires_change boolean) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.people_users SET password_requires_change = coalesce(prm_password_requires_change, false)
        WHERE user_id = prm_user_id
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.user_set_is_vendor(prm_user_id integer, prm_is_vendor boolean) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.people_users SET is_vendor = coalesce(prm_is_vendor, false) WHERE user_id = prm_user_id RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- NULL clears the SID.
CREATE OR REPLACE FUNCTION shared.users_set_sid(prm_user_id integer, prm_new_sid citext) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.people_users SET sid = prm_new_sid WHERE user_id = prm_user_id RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.user_aliases_insert_or_update(prm_user_id integer, prm_alias citext) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.user_aliases (user_id, alias)
        SELECT user_id, prm_alias FROM shared.people_users WHERE user_id = prm_user_id AND prm_alias IS NOT NULL
        ON CONFLICT DO NOTHING
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.user_aliases_delete(prm_user_id integer, prm_alias citext) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.user_aliases WHERE user_id = prm_user_id AND alias = prm_alias RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- Users by first and last name: strict = equal (case-insensitive), else contains; a NULL or empty part matches any.
CREATE OR REPLACE FUNCTION shared.user_find_by_names(prm_first_name citext, prm_last_name citext,
    prm_strict_name_matching boolean) RETURNS SETOF integer
LANGUAGE sql STABLE AS $$
    SELECT u.user_id
    FROM shared.vw_users u
    WHERE (coalesce(prm_first_name, '') = ''
           OR CASE WHEN prm_strict_name_matching THEN u.first_name = prm_first_name
                   ELSE u.first_name::text ILIKE '%' || prm_first_name::text || '%' END)
      AND (coalesce(prm_last_name, '') = ''
           OR CASE WHEN prm_strict_name_matching THEN u.last_name = prm_last_name
                   ELSE u.last_name::text ILIKE '%' || prm_last_name::text || '%' END)
    ORDER BY u.user_id;
$$;

-- Users by login name: the name in the domain (or without a domain, or an LDAP user), then, when a full name is
-- given, those whose DOMAIN\name, name@domain or name equals it. Users of the given domain come first.
CREATE OR REPLACE FUNCTION shared.user_find_by_user_name(prm_user_name citext, prm_domain citext,
    prm_full_user_name citext) RETURNS SETOF integer
LANGUAGE sql STABLE AS $$
    SELECT m.user_id
    FROM (
        SELECT u.user_id,
               min(CASE WHEN u.user_name = prm_user_name AND u.domain = prm_domain THEN 0
                        WHEN u.user_name = prm_user_name THEN 1
                        ELSE 2 END) AS rank
        FROM shared.vw_users u
        WHERE (u.user_name = prm_user_name AND (u.domain = prm_domain OR u.domain IS NULL OR u.is_ldap_user))
           OR (coalesce(prm_full_user_name, '') <> ''
               AND ((u.domain::text || '\' || u.user_name::text)::citext = prm_full_user_name
                    OR (u.user_name::text || '@' || u.domain::text)::citext = prm_full_user_name
                    OR u.user_name = prm_full_user_name))
        GROUP BY u.user_id) m
    ORDER BY m.rank, m.user_id;
$$;

------------------------------------------------------------------------------------------------------------------
-- Roles, permissions, options
------------------------------------------------------------------------------------------------------------------

-- Inserts (role 0, NULL or unknown; an existing name in the product is reused) or updates; returns the role id.
CREATE OR REPLACE FUNCTION shared.roles_insert_or_update(prm_role_id integer, prm_product_id integer,
    prm_role_name citext, prm_description citext) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_role_id integer;
BEGIN
    UPDATE shared.roles
    SET product_id = prm_product_id, role_name = prm_role_name, description = prm_description
    WHERE role_id = prm_role_id AND coalesce(prm_role_id, 0) <> 0
    RETURNING role_id INTO v_role_id;
    IF v_role_id IS NULL THEN
        INSERT INTO shared.roles (product_id, role_name, description)
        VALUES (prm_product_id, prm_role_name, prm_description)
        ON CONFLICT (product_id, role_name) DO UPDATE SET description = EXCLUDED.description
        RETURNING role_id INTO v_role_id;
    END IF;
    RETURN v_role_id;
END
$$;

CREATE OR REPLACE FUNCTION shared.add_user_to_role(prm_user_id integer, prm_role_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.users_in_roles (user_id, role_id) VALUES (prm_user_id, prm_role_id)
        ON CONFLICT DO NOTHING
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.remove_user_from_role(prm_user_id integer, prm_role_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.users_in_roles WHERE user_id = prm_user_id AND role_id = prm_role_id RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.role_options_insert_or_update(prm_role_id integer, prm_session_timeout integer)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.role_options (role_id, session_timeout) VALUES (prm_role_id, prm_session_timeout)
        ON CONFLICT (role_id) DO UPDATE SET session_timeout = EXCLUDED.session_timeout
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.role_options_update_session_timeout_default(prm_session_time_out integer)
RETURNS integer
LANGUAGE sql AS $$
    SELECT shared.role_options_insert_or_update(0, prm_session_time_out);
$$;

CREATE OR REPLACE FUNCTION shared.revoked_permissions_insert(prm_role_id integer, prm_permission citext)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.revoked_permissions (role_id, permission) VALUES (prm_role_id, prm_permission)
        ON CONFLICT DO NOTHING
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- A NULL permission deletes every revocation of the role.
CREATE OR REPLACE FUNCTION shared.revoked_permissions_delete(prm_role_id integer, prm_permission citext)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.revoked_permissions
        WHERE role_id = prm_role_id AND (prm_permission IS NULL OR permission = prm_permission)
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- Records how many unexpired sessions hold the role now.
CREATE OR REPLACE FUNCTION shared.role_license_stats_insert(prm_role_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.role_license_stats (role_id, report_date, session_count)
        SELECT r.role_id, now() AT TIME ZONE 'utc',
               (SELECT count(*)::integer
                FROM shared.active_session_roles sr
                JOIN shared.active_sessions s ON s.session_id = sr.session_id
                WHERE sr.role_id = r.role_id AND NOT s.is_system AND s.expiration >= now() AT TIME ZONE 'utc')
        FROM shared.roles r
        WHERE r.role_id = prm_role_id
        ON CONFLICT DO NOTHING
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- Deletes the statistics between prm_start_date and prm_expiration_date (NULL = open), for one role or (NULL) all.
CREATE OR REPLACE FUNCTION shared.role_license_stats_delete(prm_expiration_date timestamp, prm_start_date timestamp,
    prm_role_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.role_license_stats
        WHERE (prm_role_id IS NULL OR role_id = prm_role_id)
          AND (prm_start_date IS NULL OR report_date >= prm_start_date)
          AND (prm_expiration_date IS NULL OR report_date <= prm_expiration_date)
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

------------------------------------------------------------------------------------------------------------------
-- Products and memberships
------------------------------------------------------------------------------------------------------------------

-- Inserts (product 0, NULL or unknown; an existing name is reused) or updates; returns the product id.
CREATE OR REPLACE FUNCTION shared.products_insert_or_update(prm_product_id integer, prm_product_name citext,
    prm_description citext) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_product_id integer;
BEGIN
    UPDATE shared.products SET product_name = prm_product_name, description = prm_description
    WHERE product_id = prm_product_id AND coalesce(prm_product_id, 0) <> 0
    RETURNING product_id INTO v_product_id;
    IF v_product_id IS NULL THEN
        INSERT INTO shared.products (product_name, description) VALUES (prm_product_name, prm_description)
        ON CONFLICT (product_name) DO UPDATE SET description = coalesce(EXCLUDED.description, products.description)
        RETURNING product_id INTO v_product_id;
    END IF;
    RETURN v_product_id;
END
$$;

CREATE OR REPLACE FUNCTION shared.products_set_active_server(prm_product_name citext, prm_active_server citext)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.products SET active_server = prm_active_server WHERE product_name = prm_product_name RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- Returns the number of rows changed (0 when the server was already the preferred backup).
CREATE OR REPLACE FUNCTION shared.products_set_preferred_backup_server(prm_product_name citext,
    prm_backup_server citext) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.products SET preferred_backup_server = prm_backup_server
        WHERE product_name = prm_product_name AND preferred_backup_server IS DISTINCT FROM prm_backup_server
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.products_swap_active_and_backup_server() RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.products
        SET active_server = preferred_backup_server, preferred_backup_server = active_server
        WHERE preferred_backup_server IS NOT NULL
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.add_user_to_product(prm_user_id integer, prm_product_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.memberships (user_id, product_id, enabled) VALUES (prm_user_id, prm_product_id, true)
        ON CONFLICT (user_id, product_id) DO UPDATE SET enabled = true
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.remove_user_from_product(prm_user_id integer, prm_product_id integer)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.memberships SET enabled = false
        WHERE user_id = prm_user_id AND product_id = prm_product_id
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.membership_update_license_acceptance_by_user_and_product(prm_user_id integer,
    prm_product_id integer, prm_accepted_license boolean) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.memberships SET accepted_license = prm_accepted_license
        WHERE user_id = prm_user_id AND product_id = prm_product_id
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- NULL when the user has no membership of the named product, else whether the membership is enabled.
CREATE OR REPLACE FUNCTION shared.membership_is_user_authorized(prm_user_id integer, prm_product_name citext)
RETURNS boolean
LANGUAGE sql STABLE AS $$
    SELECT m.enabled
    FROM shared.memberships m
    JOIN shared.products p ON p.product_id = m.product_id
    WHERE m.user_id = prm_user_id AND p.product_name = prm_product_name;
$$;

------------------------------------------------------------------------------------------------------------------
-- Profiles
------------------------------------------------------------------------------------------------------------------

CREATE OR REPLACE FUNCTION shared.profile_insert_or_update(prm_user_id integer, prm_product_id integer,
    prm_property_name citext, prm_property_values_string citext, prm_property_values_binary bytea,
    prm_last_updated_date timestamp) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.profiles (user_id, product_id, property_name, property_values_string,
            property_values_binary, last_updated_date)
        VALUES (prm_user_id, prm_product_id, prm_property_name, prm_property_values_string, prm_property_values_binary,
            coalesce(prm_last_updated_date, now() AT TIME ZONE 'utc'))
        ON CONFLICT (user_id, product_id, property_name) DO UPDATE
        SET property_values_string = EXCLUDED.property_values_string,
            property_values_binary = EXCLUDED.property_values_binary,
            last_updated_date = EXCLUDED.last_updated_date
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.profile_delete(prm_user_id integer, prm_product_id integer, prm_property_name citext)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.profiles
        WHERE user_id = prm_user_id AND product_id = prm_product_id AND property_name = prm_property_name
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- The user's value, or (when asked and the user has none) the product default for the optional key.
CREATE OR REPLACE FUNCTION shared.profile_select_by_name(prm_user_id integer, prm_product_id integer,
    prm_property_name citext, prm_check_for_default boolean, prm_optional_key citext) RETURNS SETOF shared.t_profile
LANGUAGE sql STABLE AS $$
    SELECT p.user_id, p.product_id, p.property_name, p.property_values_string, p.property_values_binary,
           p.last_updated_date
    FROM shared.profiles p
    WHERE p.user_id = prm_user_id AND p.product_id = prm_product_id AND p.property_name = prm_property_name
    UNION ALL
    SELECT prm_user_id, d.product_id, d.property_name, d.property_values_string, d.property_values_binary,
           d.last_updated_date
    FROM shared.profile_defaults d
    WHERE prm_check_for_default AND d.product_id = prm_product_id AND d.property_name = prm_property_name
      AND d.optional_key = coalesce(prm_optional_key, '')
      AND NOT EXISTS (SELECT 1 FROM shared.profiles p
                      WHERE p.user_id = prm_user_id AND p.product_id = prm_product_id
                        AND p.property_name = prm_property_name);
$$;

-- All the user's values, plus (when asked) the product defaults for the names the user has no value for.
CREATE OR REPLACE FUNCTION shared.profile_select_by_product_id(prm_user_id integer, prm_product_id integer,
    prm_check_for_default boolean, prm_optional_key citext) RETURNS SETOF shared.t_profile
LANGUAGE sql STABLE AS $$
    SELECT p.user_id, p.product_id, p.property_name, p.property_values_string, p.property_values_binary,
           p.last_updated_date
    FROM shared.profiles p
    WHERE p.user_id = prm_user_id AND p.product_id = prm_product_id
    UNION ALL
    SELECT prm_user_id, d.product_id, d.property_name, d.property_values_string, d.property_values_binary,
           d.last_updated_date
    FROM shared.profile_defaults d
    WHERE prm_check_for_default AND d.product_id = prm_product_id AND d.optional_key = coalesce(prm_optional_key, '')
      AND NOT EXISTS (SELECT 1 FROM shared.profiles p
                      WHERE p.user_id = prm_user_id AND p.product_id = prm_product_id
                        AND p.property_name = d.property_name);
$$;

-- The user's values for the names in prm_property_names, split at prm_delimiter.
CREATE OR REPLACE FUNCTION shared.profile_select_by_product_id_and_names(prm_user_id integer, prm_product_id integer,
    prm_property_names citext, prm_delimiter citext) RETURNS SETOF shared.t_profile
LANGUAGE sql STABLE AS $$
    SELECT p.user_id, p.product_id, p.property_name, p.property_values_string, p.property_values_binary,
           p.last_updated_date
    FROM shared.profiles p
    WHERE p.user_id = prm_user_id AND p.product_id = prm_product_id
      AND p.property_name = ANY (string_to_array(prm_property_names::text, prm_delimiter::text)::citext[]);
$$;

-- Archived values of one day (archives hold binary values only).
CREATE OR REPLACE FUNCTION shared.profile_select_archived_by_date_and_product_id(prm_user_id integer,
    prm_product_id integer, prm_archive_date date) RETURNS SETOF shared.t_profile
LANGUAGE sql STABLE AS $$
    SELECT a.user_id, a.product_id, a.property_name, NULL::citext, a.property_values_binary,
           a.archive_date::timestamp
    FROM shared.profile_archive a
    WHERE a.user_id = prm_user_id AND a.product_id = prm_product_id AND a.archive_date = prm_archive_date;
$$;

-- Archives the value for today (UTC); a second archive on the same day replaces the first.
CREATE OR REPLACE FUNCTION shared.profile_archive_insert_or_update(prm_user_id integer, prm_product_id integer,
    prm_property_name citext, prm_property_values_binary bytea) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.profile_archive (user_id, product_id, property_name, archive_date, property_values_binary)
        VALUES (prm_user_id, prm_product_id, prm_property_name, (now() AT TIME ZONE 'utc')::date,
            prm_property_values_binary)
        ON CONFLICT (user_id, product_id, property_name, archive_date) DO UPDATE
        SET property_values_binary = EXCLUDED.property_values_binary
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.profile_defaults_insert_or_update(prm_product_id integer, prm_property_name citext,
    prm_optional_key citext, prm_property_values_string citext, prm_property_values_binary bytea,
    prm_last_updated_date timestamp) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.profile_defaults (product_id, property_name, optional_key, property_values_string,
            property_values_binary, last_updated_date)
        VALUES (prm_product_id, prm_property_name, coalesce(prm_optional_key, ''), prm_property_values_string,
            prm_property_values_binary, coalesce(prm_last_updated_date, now() AT TIME ZONE 'utc'))
        ON CONFLICT (product_id, property_name, optional_key) DO UPDATE
        SET property_values_string = EXCLUDED.property_values_string,
            property_values_binary = EXCLUDED.property_values_binary,
            last_updated_date = EXCLUDED.last_updated_date
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.profile_defaults_delete(prm_product_id integer, prm_property_name citext,
    prm_optionalkey citext) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.profile_defaults
        WHERE product_id = prm_product_id AND property_name = prm_property_name
          AND optional_key = coalesce(prm_optionalkey, '')
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.profile_default_select_by_name(prm_product_id integer, prm_property_name citext,
    prm_optional_key citext) RETURNS SETOF shared.t_profile
LANGUAGE sql STABLE AS $$
    SELECT 0, d.product_id, d.property_name, d.property_values_string, d.property_values_binary, d.last_updated_date
    FROM shared.profile_defaults d
    WHERE d.product_id = prm_product_id AND d.property_name = prm_property_name
      AND d.optional_key = coalesce(prm_optional_key, '');
$$;

CREATE OR REPLACE FUNCTION shared.profile_default_select_by_product_id(prm_product_id integer, prm_optional_key citext)
RETURNS SETOF shared.t_profile
LANGUAGE sql STABLE AS $$
    SELECT 0, d.product_id, d.property_name, d.property_values_string, d.property_values_binary, d.last_updated_date
    FROM shared.profile_defaults d
    WHERE d.product_id = prm_product_id AND d.optional_key = coalesce(prm_optional_key, '');
$$;

------------------------------------------------------------------------------------------------------------------
-- Facilities, patient groups ("sites"), medical groups, departments
------------------------------------------------------------------------------------------------------------------

-- Inserts (facility 0, NULL or unknown) or updates; returns the facility id.
CREATE OR REPLACE FUNCTION shared.facilities_insert_or_update(prm_facility_id integer, prm_name citext,
    prm_description citext, prm_default_site_id integer, prm_contact_name citext, prm_address_1 citext,
    prm_address_2 citext, prm_city citext, prm_state citext, prm_zip citext, prm_phone citext, prm_fax citext,
    prm_email citext, prm_web_address citext, prm_large_image bytea, prm_large_image_format citext,
    prm_small_image bytea, prm_small_image_format citext) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_now         timestamp := now() AT TIME ZONE 'utc';
    v_facility_id integer;
BEGIN
    UPDATE shared.facilities
    SET name = prm_name, description = prm_description, default_patient_group_id = prm_default_site_id,
        contact_name = prm_contact_name, address_1 = prm_address_1, address_2 = prm_address_2, city = prm_city,
        state = prm_state, zip = prm_zip, phone = prm_phone, fax = prm_fax, email = prm_email,
        web_address = prm_web_address, large_image = prm_large_image, large_image_format = prm_large_image_format,
        small_image = prm_small_image, small_image_format = prm_small_image_format, modified_time = v_now
    WHERE facility_id = prm_facility_id AND coalesce(prm_facility_id, 0) <> 0
    RETURNING facility_id INTO v_facility_id;
    IF v_facility_id IS NULL THEN
        INSERT INTO shared.facilities (name, description, default_patient_group_id, contact_name, address_1, address_2,
            city, state, zip, phone, fax, email, web_address, large_image, large_image_format, small_image,
            small_image_format, modified_time)
        VALUES (prm_name, prm_description, prm_default_site_id, prm_contact_name, prm_address_1, prm_address_2,
            prm_city, prm_state, prm_zip, prm_phone, prm_fax, prm_email, prm_web_address, prm_large_image,
            prm_large_image_format, prm_small_image, prm_small_image_format, v_now)
        RETURNING facility_id INTO v_facility_id;
    END IF;
    RETURN v_facility_id;
END
$$;

-- Deletes a facility and its aliases; fails (foreign key violation) while a user or a medical group holds it.
CREATE OR REPLACE FUNCTION shared.facilities_delete(prm_facility_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.facilities WHERE facility_id = prm_facility_id RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.facility_set_default(prm_facility_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.facilities SET is_default = (facility_id = prm_facility_id)
        WHERE is_default OR facility_id = prm_facility_id
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.facility_aliases_insert_or_update(prm_facility_id integer, prm_alias citext)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.facility_aliases (facility_id, alias) VALUES (prm_facility_id, prm_alias)
        ON CONFLICT (facility_id, alias) DO NOTHING
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.facility_aliases_delete(prm_facility_id integer, prm_alias citext) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.facility_aliases WHERE facility_id = prm_facility_id AND alias = prm_alias RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.facility_is_being_used(prm_facility_id integer) RETURNS boolean
LANGUAGE sql STABLE AS $$
    SELECT EXISTS (SELECT 1 FROM shared.user_facilities WHERE facility_id = prm_facility_id)
        OR EXISTS (SELECT 1 FROM shared.facilities_in_medical_groups WHERE facility_id = prm_facility_id);
$$;

-- Inserts (patient group 0, NULL or unknown) or updates; returns the patient group id.
CREATE OR REPLACE FUNCTION shared.patient_group_insert_or_update(prm_patient_group_id integer, prm_name citext,
    prm_description citext) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_id integer;
BEGIN
    UPDATE shared.patient_groups SET name = prm_name, description = prm_description
    WHERE patient_group_id = prm_patient_group_id AND coalesce(prm_patient_group_id, 0) <> 0
    RETURNING patient_group_id INTO v_id;
    IF v_id IS NULL THEN
        INSERT INTO shared.patient_groups (name, description) VALUES (prm_name, prm_description)
        RETURNING patient_group_id INTO v_id;
    END IF;
    RETURN v_id;
END
$$;

CREATE OR REPLACE FUNCTION shared.patient_group_set_default(prm_patient_group_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.patient_groups SET is_default = (patient_group_id = prm_patient_group_id)
        WHERE is_default OR patient_group_id = prm_patient_group_id
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- Inserts (id 0, NULL or unknown; an existing name is reused) or updates; returns the medical group id.
CREATE OR REPLACE FUNCTION shared.medical_groups_insert_or_update(prm_medical_group_id bigint,
    prm_medical_group_name citext, prm_description citext, prm_tenant_filter citext) RETURNS bigint
LANGUAGE plpgsql AS $$
DECLARE
    v_id integer;
BEGIN
    UPDATE shared.medical_groups
    SET medical_group_name = prm_medical_group_name, description = prm_description, tenant_filter = prm_tenant_filter
    WHERE medical_group_id = prm_medical_group_id AND coalesce(prm_medical_group_id, 0) <> 0
    RETURNING medical_group_id INTO v_id;
    IF v_id IS NULL THEN
        INSERT INTO shared.medical_groups (medical_group_name, description, tenant_filter)
        VALUES (prm_medical_group_name, prm_description, prm_tenant_filter)
        ON CONFLICT (medical_group_name) DO UPDATE
        SET description = EXCLUDED.description, tenant_filter = EXCLUDED.tenant_filter
        RETURNING medical_group_id INTO v_id;
    END IF;
    RETURN v_id;
END
$$;

-- Deletes the group with its member, facility and patient group links, privileges, departments and LDAP maps.
CREATE OR REPLACE FUNCTION shared.medical_groups_delete(prm_medical_group_id bigint) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.medical_groups WHERE medical_group_id = prm_medical_group_id RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.facilities_in_medical_groups_insert(prm_facility_id integer,
    prm_medical_group_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.facilities_in_medical_groups (facility_id, medical_group_id)
        VALUES (prm_facility_id, prm_medical_group_id)
        ON CONFLICT DO NOTHING
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.facilities_in_medical_groups_delete(prm_facility_id integer,
    prm_medical_group_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.facilities_in_medical_groups
        WHERE facility_id = prm_facility_id AND medical_group_id = prm_medical_group_id
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- prm_site_id is a patient group id.
CREATE OR REPLACE FUNCTION shared.add_site_to_medical_group(prm_site_id integer, prm_medical_group_id integer)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.patient_groups_in_medical_groups (patient_group_id, medical_group_id)
        VALUES (prm_site_id, prm_medical_group_id)
        ON CONFLICT DO NOTHING
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.remove_site_from_medical_group(prm_site_id integer, prm_medical_group_id integer)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.patient_groups_in_medical_groups
        WHERE patient_group_id = prm_site_id AND medical_group_id = prm_medical_group_id
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.add_user_to_medical_group(prm_user_id integer, prm_medical_group_id integer)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.users_in_medical_groups (user_id, medical_group_id)
        VALUES (prm_user_id, prm_medical_group_id)
        ON CONFLICT DO NOTHING
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.remove_user_from_medical_group(prm_user_id integer, prm_medical_group_id integer)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.users_in_medical_groups
        WHERE user_id = prm_user_id AND medical_group_id = prm_medical_group_id
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- Updates the privilege with the given id, else the one with the same group, product and name, else inserts;
-- returns its id.
CREATE OR REPLACE FUNCTION shared.medical_group_privileges_insert_or_update_2(prm_id bigint,
    prm_medical_group_id integer, prm_product_id integer, prm_name citext, prm_value boolean) RETURNS bigint
LANGUAGE plpgsql AS $$
DECLARE
    v_id integer;
BEGIN
    UPDATE shared.medical_group_privileges
    SET medical_group_id = prm_medical_group_id, product_id = prm_product_id, name = prm_name, value = prm_value
    WHERE id = prm_id AND coalesce(prm_id, 0) <> 0
    RETURNING id INTO v_id;
    IF v_id IS NULL THEN
        INSERT INTO shared.medical_group_privileges (medical_group_id, product_id, name, value)
        VALUES (prm_medical_group_id, prm_product_id, prm_name, prm_value)
        ON CONFLICT (medical_group_id, product_id, name) DO UPDATE SET value = EXCLUDED.value
        RETURNING id INTO v_id;
    END IF;
    RETURN v_id;
END
$$;

-- Each non-NULL argument filters.
CREATE OR REPLACE FUNCTION shared.medical_group_privileges_select(prm_id bigint, prm_medical_group_id integer,
    prm_product_id integer, prm_name citext)
RETURNS TABLE (id integer, medical_group_id integer, product_id integer, name citext, value boolean)
LANGUAGE sql STABLE AS $$
    SELECT p.id, p.medical_group_id, p.product_id, p.name, p.value
    FROM shared.medical_group_privileges p
    WHERE (prm_id IS NULL OR p.id = prm_id)
      AND (prm_medical_group_id IS NULL OR p.medical_group_id = prm_medical_group_id)
      AND (prm_product_id IS NULL OR p.product_id = prm_product_id)
      AND (prm_name IS NULL OR p.name = prm_name)
    ORDER BY p.id;
$$;

CREATE OR REPLACE FUNCTION shared.medical_group_privileges_delete(prm_id bigint, prm_medical_group_id bigint,
    prm_product_id integer, prm_name citext) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.medical_group_privileges p
        WHERE (prm_id IS NULL OR p.id = prm_id)
          AND (prm_medical_group_id IS NULL OR p.medical_group_id = prm_medical_group_id)
          AND (prm_product_id IS NULL OR p.product_id = prm_product_id)
          AND (prm_name IS NULL OR p.name = prm_name)
          AND (prm_id IS NOT NULL OR prm_medical_group_id IS NOT NULL)
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

-- The medical-group restrictions of a user: facilities and patient groups of all the user's medical groups, and
-- (when peers are restricted) the members of those groups.
CREATE OR REPLACE FUNCTION shared.get_medical_group_restrictions(prm_user_id integer, prm_restrict_peers boolean)
RETURNS TABLE (user_id integer, restrict_facilities boolean, restrict_patient_groups boolean, restrict_peers boolean,
    facilities integer[], patient_groups text[], peers integer[])
LANGUAGE sql STABLE AS $$
    WITH groups AS (
        SELECT um.medical_group_id FROM shared.users_in_medical_groups um WHERE um.user_id = prm_user_id),
    f AS (
        SELECT coalesce(array_agg(DISTINCT fg.facility_id), '{}') AS ids
        FROM shared.facilities_in_medical_groups fg
        WHERE fg.medical_group_id IN (SELECT medical_group_id FROM groups)),
    pg AS (
        SELECT coalesce(array_agg(DISTINCT g.name::text) FILTER (WHERE g.name IS NOT NULL), '{}') AS names
        FROM shared.patient_groups_in_medical_groups pm
        JOIN shared.patient_groups g ON g.patient_group_id = pm.patient_group_id
        WHERE pm.medical_group_id IN (SELECT medical_group_id FROM groups)),
    peers AS (
        SELECT coalesce(array_agg(DISTINCT um.user_id), '{}') AS ids
        FROM shared.users_in_medical_groups um
        WHERE coalesce(prm_restrict_peers, false) AND um.medical_group_id IN (SELECT medical_group_id FROM groups))
    SELECT prm_user_id, cardinality(f.ids) > 0, cardinality(pg.names) > 0, coalesce(prm_restrict_peers, false),
           f.ids, pg.names, peers.ids
    FROM f, pg, peers;
$$;

-- Inserts (department 0, NULL or unknown) or updates; returns the department id.
CREATE OR REPLACE FUNCTION shared.departments_insert_or_update(prm_department_id integer, prm_department_name citext,
    prm_description citext, prm_medical_group_id integer, prm_enabled boolean) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_id integer;
BEGIN
    UPDATE shared.departments
    SET department_name = prm_department_name, description = prm_description,
        medical_group_id = prm_medical_group_id, enabled = coalesce(prm_enabled, enabled)
    WHERE department_id = prm_department_id AND coalesce(prm_department_id, 0) <> 0
    RETURNING department_id INTO v_id;
    IF v_id IS NULL THEN
        INSERT INTO shared.departments (department_name, description, medical_group_id, enabled)
        VALUES (prm_department_name, prm_description, prm_medical_group_id, coalesce(prm_enabled, true))
        RETURNING department_id INTO v_id;
    END IF;
    RETURN v_id;
END
$$;

------------------------------------------------------------------------------------------------------------------
-- Limited-use tokens and external parameter lookups
------------------------------------------------------------------------------------------------------------------

CREATE OR REPLACE FUNCTION shared.limited_use_tokens_insert(prm_key citext, prm_parameter_uid uuid,
    prm_parameters citext, prm_expiration_utc timestamp, prm_product_id integer, prm_audit_as citext,
    prm_maximum_uses integer, prm_required_response citext, prm_response_case_insensitive boolean,
    prm_lockout_attempt_threshold integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.limited_use_tokens (key, parameter_uid, parameters, required_response,
            response_case_insensitive, required_response_attempts, lockout_attempt_threshold, expiration_utc,
            product_id, audit_as, total_uses, maximum_uses, created_utc, updated_utc)
        VALUES (prm_key, prm_parameter_uid, prm_parameters, prm_required_response, prm_response_case_insensitive, 0,
            coalesce(prm_lockout_attempt_threshold, 0), prm_expiration_utc, prm_product_id, prm_audit_as, 0,
            prm_maximum_uses, now() AT TIME ZONE 'utc', now() AT TIME ZONE 'utc')
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.limited_use_tokens_update_parameters(prm_key citext, prm_parameters citext)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.limited_use_tokens SET parameters = prm_parameters, updated_utc = now() AT TIME ZONE 'utc'
        WHERE key = prm_key
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.limited_use_tokens_update_parameters_legacy(prm_parameter_uid uuid,
    prm_parameters citext) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.limited_use_tokens SET parameters = prm_parameters, updated_utc = now() AT TIME ZONE 'utc'
        WHERE parameter_uid = prm_parameter_uid
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.limited_use_tokens_delete_expired() RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.limited_use_tokens WHERE expiration_utc < now() AT TIME ZONE 'utc' RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.external_parameters_lookup_insert(prm_parameter_uid uuid, prm_parameters citext,
    prm_expiration_utc timestamp, prm_product_id integer, prm_audit_as citext, prm_total_uses integer,
    prm_maximum_uses integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.external_parameters_lookup (parameter_uid, parameters, expiration_utc, product_id, audit_as,
            total_uses, maximum_uses)
        VALUES (prm_parameter_uid, prm_parameters, prm_expiration_utc, prm_product_id, prm_audit_as,
            coalesce(prm_total_uses, 0), prm_maximum_uses)
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.external_parameters_lookup_with_security_challenge_insert(prm_parameter_uid uuid,
    prm_parameters citext, prm_expiration_utc timestamp, prm_product_id integer, prm_audit_as citext,
    prm_maximum_uses integer, prm_required_response citext, prm_required_response_caseinsensitive boolean)
RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        INSERT INTO shared.external_parameters_lookup (parameter_uid, parameters, expiration_utc, product_id, audit_as,
            maximum_uses, required_response, required_response_caseinsensitive)
        VALUES (prm_parameter_uid, prm_parameters, prm_expiration_utc, prm_product_id, prm_audit_as, prm_maximum_uses,
            prm_required_response, coalesce(prm_required_response_caseinsensitive, true))
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

------------------------------------------------------------------------------------------------------------------
-- LDAP directories and their role / medical group maps
------------------------------------------------------------------------------------------------------------------

-- Inserts (id 0, NULL or unknown) or updates; returns the directory id.
CREATE OR REPLACE FUNCTION shared.ldap_directory_insert_or_update_with_secondary_server(prm_id integer,
    prm_server_address citext, prm_server_port citext, prm_secondary_server_address citext,
    prm_secondary_server_port citext, prm_user_dn citext, prm_user_base_search_dn citext, prm_base_search_dn citext,
    prm_display_name citext, prm_authentication_type integer, prm_group_object_classes citext,
    prm_group_uid_attribute citext, prm_group_scope citext, prm_user_security_id citext,
    prm_user_account_name_attribute citext, prm_user_distinguished_name_attribute citext,
    prm_user_name_attribute citext, prm_user_group_membership_attribute citext, prm_user_email_attribute citext,
    prm_user_businessphone_attribute citext, prm_user_scope citext, prm_use_ssl boolean) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_now timestamp := now() AT TIME ZONE 'utc';
    v_id  integer;
BEGIN
    UPDATE shared.ldap_directories
    SET server_address = prm_server_address, server_port = prm_server_port,
        secondary_server_address = prm_secondary_server_address, secondary_server_port = prm_secondary_server_port,
        user_dn = prm_user_dn, user_base_search_dn = prm_user_base_search_dn, base_search_dn = prm_base_search_dn,
        display_name = prm_display_name, authentication_type = prm_authentication_type,
        group_object_classes = prm_group_object_classes, group_uid_attribute = prm_group_uid_attribute,
        group_scope = prm_group_scope, user_security_id = prm_user_security_id,
        user_account_name_attribute = prm_user_account_name_attribute,
        user_distinguished_name_attribute = prm_user_distinguished_name_attribute,
        user_name_attribute = prm_user_name_attribute,
        user_group_membership_attribute = prm_user_group_membership_attribute,
        user_email_attribute = prm_user_email_attribute,
        user_businessphone_attribute = prm_user_businessphone_attribute, user_scope = prm_user_scope,
        use_ssl = coalesce(prm_use_ssl, false), modified_time_utc = v_now
    WHERE id = prm_id AND coalesce(prm_id, 0) <> 0
    RETURNING id INTO v_id;
    IF v_id IS NULL THEN
        INSERT INTO shared.ldap_directories (server_address, server_port, secondary_server_address,
            secondary_server_port, user_dn, user_base_search_dn, base_search_dn, display_name, authentication_type,
            group_object_classes, group_uid_attribute, group_scope, user_security_id, user_account_name_attribute,
            user_distinguished_name_attribute, user_name_attribute, user_group_membership_attribute,
            user_email_attribute, user_businessphone_attribute, user_scope, use_ssl, modified_time_utc)
        VALUES (prm_server_address, prm_server_port, prm_secondary_server_address, prm_secondary_server_port,
            prm_user_dn, prm_user_base_search_dn, prm_base_search_dn, prm_display_name, prm_authentication_type,
            prm_group_object_classes, prm_group_uid_attribute, prm_group_scope, prm_user_security_id,
            prm_user_account_name_attribute, prm_user_distinguished_name_attribute, prm_user_name_attribute,
            prm_user_group_membership_attribute, prm_user_email_attribute, prm_user_businessphone_attribute,
            prm_user_scope, coalesce(prm_use_ssl, false), v_now)
        RETURNING id INTO v_id;
    END IF;
    RETURN v_id;
END
$$;

CREATE OR REPLACE FUNCTION shared.ldap_directories_delete(prm_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.ldap_directories WHERE id = prm_id RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.ldap_directory_change_password(prm_id integer, prm_new_password citext,
    prm_salt citext, prm_encryption_format citext) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        UPDATE shared.ldap_directories
        SET password = prm_new_password, salt = prm_salt, encryption_format = prm_encryption_format,
            modified_time_utc = now() AT TIME ZONE 'utc'
        WHERE id = prm_id
        RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.role_to_ldap_map_insert_or_update(prm_id integer, prm_role_id integer,
    prm_object_guid uuid, prm_ldap_directory_id integer) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_id integer;
BEGIN
    UPDATE shared.role_to_ldap_map
    SET role_id = prm_role_id, object_guid = prm_object_guid, ldap_directory_id = prm_ldap_directory_id,
        modified_time_utc = now() AT TIME ZONE 'utc'
    WHERE id = prm_id AND coalesce(prm_id, 0) <> 0
    RETURNING id INTO v_id;
    IF v_id IS NULL THEN
        INSERT INTO shared.role_to_ldap_map (role_id, object_guid, ldap_directory_id, modified_time_utc)
        VALUES (prm_role_id, prm_object_guid, prm_ldap_directory_id, now() AT TIME ZONE 'utc')
        RETURNING id INTO v_id;
    END IF;
    RETURN v_id;
END
$$;

CREATE OR REPLACE FUNCTION shared.role_to_ldap_map_delete(prm_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.role_to_ldap_map WHERE id = prm_id RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

CREATE OR REPLACE FUNCTION shared.medical_group_to_ldap_map_insert_or_update(prm_id integer,
    prm_medical_group_id integer, prm_object_guid uuid, prm_ldap_directory_id integer) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE
    v_id integer;
BEGIN
    UPDATE shared.medical_group_to_ldap_map
    SET medical_group_id = prm_medical_group_id, object_guid = prm_object_guid,
        ldap_directory_id = prm_ldap_directory_id, modified_time_utc = now() AT TIME ZONE 'utc'
    WHERE id = prm_id AND coalesce(prm_id, 0) <> 0
    RETURNING id INTO v_id;
    IF v_id IS NULL THEN
        INSERT INTO shared.medical_group_to_ldap_map (medical_group_id, object_guid, ldap_directory_id,
            modified_time_utc)
        VALUES (prm_medical_group_id, prm_object_guid, prm_ldap_directory_id, now() AT TIME ZONE 'utc')
        RETURNING id INTO v_id;
    END IF;
    RETURN v_id;
END
$$;

CREATE OR REPLACE FUNCTION shared.medical_group_to_ldap_map_delete(prm_id integer) RETURNS integer
LANGUAGE sql AS $$
    WITH changed AS (
        DELETE FROM shared.medical_group_to_ldap_map WHERE id = prm_id RETURNING 1)
    SELECT count(*)::integer FROM changed;
$$;

------------------------------------------------------------------------------------------------------------------
-- Seed: the default session time-out (role 0, 60 minutes), read with Single(r => r.RoleID == 0).
------------------------------------------------------------------------------------------------------------------

INSERT INTO shared.role_options (role_id, session_timeout) VALUES (0, 60) ON CONFLICT (role_id) DO NOTHING;

-- Seed: the product the Meltavex assembly names (Settings.ProductName when the library is the representative
-- assembly); other products are added by products_insert_or_update when first used.
INSERT INTO shared.products (product_name) VALUES ('Meltavex') ON CONFLICT (product_name) DO NOTHING;

-- Seed: the password rules and storage format the security settings read with no default of their own
-- (SecuritySettingsProvider), and the site's EncryptionKey (made once per database, like AuthenticationSystemID).
INSERT INTO shared.settings (name, value)
VALUES ('CurrentPasswordStorageFormat', '1'),
       ('PasswordLengthMin', '8'),
       ('PasswordLengthMax', '128'),
       ('PasswordStrengthRegularExpression', '\d'),
       ('PasswordRequirementsText', 'The password must contain at least one digit.'),
       ('EncryptionKey', replace(gen_random_uuid()::text, '-', ''))
ON CONFLICT (name) DO NOTHING;
