-- Stand-in for the Cassandra/ScyllaDB keyspace schema: the 15 tables of src/Models/ScyllaDbModel.cs
-- as PostgreSQL tables for stubs/Cassandra.cs. UDT, list and tuple columns are jsonb. Safe to apply twice.

CREATE TABLE IF NOT EXISTS areas (
    area_id text NOT NULL,
    title text,
    specialities jsonb,
    PRIMARY KEY (area_id)
);

CREATE TABLE IF NOT EXISTS area_speciality (
    area_id text NOT NULL,
    area_name text,
    speciality_id text NOT NULL,
    speciality_name text,
    PRIMARY KEY (area_id, speciality_id)
);

CREATE TABLE IF NOT EXISTS client_machines (
    client_id text NOT NULL,
    machine_id text NOT NULL,
    is_active boolean,
    last_synced_on timestamp,
    PRIMARY KEY (client_id, machine_id)
);

CREATE TABLE IF NOT EXISTS client_modules (
    client_id text NOT NULL,
    module_id uuid NOT NULL,
    expires_on timestamp,
    PRIMARY KEY (client_id, module_id)
);

CREATE TABLE IF NOT EXISTS client_packages (
    client_id text NOT NULL,
    package_id uuid NOT NULL,
    expires_on timestamp,
    is_deleted boolean,
    created_by jsonb,
    created_on timestamp,
    PRIMARY KEY (client_id, package_id)
);

CREATE TABLE IF NOT EXISTS clients (
    client_id text NOT NULL,
    name text,
    type text,
    address jsonb,
    contacts jsonb,
    machines jsonb,
    is_active boolean,
    is_deleted boolean,
    created_by jsonb,
    created_on timestamp,
    updated_by jsonb,
    updated_on timestamp,
    PRIMARY KEY (client_id)
);

CREATE TABLE IF NOT EXISTS client_users (
    client_id uuid NOT NULL,
    user_id uuid NOT NULL,
    user_pin text,
    speciality text,
    year_batch text,
    PRIMARY KEY (client_id, user_id)
);

CREATE TABLE IF NOT EXISTS configuration_settings (
    client_id uuid NOT NULL,
    blob_storage_name text,
    blob_container_name text,
    storage_connection_string text,
    module_installation_path text,
    PRIMARY KEY (client_id)
);

CREATE TABLE IF NOT EXISTS module_practicals (
    module_id uuid NOT NULL,
    practical_id uuid NOT NULL,
    title text,
    description text,
    overview text,
    image_url text,
    build_info jsonb,
    practical_title text,
    practical_description text,
    practical_order integer,
    specialities jsonb,
    is_active boolean,
    is_deleted boolean,
    created_by jsonb,
    created_on timestamp,
    updated_by jsonb,
    updated_on timestamp,
    PRIMARY KEY (module_id, practical_id)
);

CREATE TABLE IF NOT EXISTS package_practicals (
    package_id uuid NOT NULL,
    topic_id uuid NOT NULL,
    practical_id uuid NOT NULL,
    title text,
    description text,
    image_url text,
    topic_title text,
    topic_order integer,
    topic_path jsonb,
    practical_title text,
    practical_description text,
    practical_order integer,
    specialities jsonb,
    is_active boolean,
    is_deleted boolean,
    created_by jsonb,
    created_on timestamp,
    updated_by jsonb,
    updated_on timestamp,
    PRIMARY KEY (package_id, topic_id, practical_id)
);

CREATE TABLE IF NOT EXISTS log_practicals (
    log_id uuid NOT NULL,
    client_id uuid,
    machine_id text,
    logged_in_user uuid,
    practical_user text,
    practical_id uuid,
    package_id uuid,
    module_id uuid,
    start_time timestamp,
    end_time timestamp,
    duration double precision,
    formatted_duration text,
    created_on timestamp,
    PRIMARY KEY (log_id)
);

CREATE TABLE IF NOT EXISTS log_sync (
    log_id uuid NOT NULL,
    client_id uuid,
    user_id uuid,
    machine_id text,
    entity_id text,
    table_name text,
    status text,
    modified_changes jsonb,
    created_on timestamp,
    last_tried timestamp,
    synced_on timestamp,
    PRIMARY KEY (log_id)
);

CREATE TABLE IF NOT EXISTS log_users (
    log_id uuid NOT NULL,
    client_id uuid,
    user_id uuid,
    module_id uuid,
    machine_id text,
    action text,
    created_on timestamp,
    PRIMARY KEY (log_id)
);

CREATE TABLE IF NOT EXISTS users (
    user_id uuid NOT NULL,
    user_name text,
    email text,
    password text,
    last_password timestamp,
    full_name jsonb,
    title text,
    type text,
    roles jsonb,
    address jsonb,
    contacts jsonb,
    is_active boolean,
    is_deleted boolean,
    is_locked boolean,
    is_terms_accepted boolean,
    is_user_guide boolean,
    last_login timestamp,
    created_by jsonb,
    created_on timestamp,
    updated_by jsonb,
    updated_on timestamp,
    PRIMARY KEY (user_id)
);

CREATE TABLE IF NOT EXISTS log_unity (
    log_id uuid NOT NULL,
    client_id uuid,
    user_pin text,
    module_id text,
    practical_id text,
    fps_drop real,
    device_model text,
    device_name text,
    vr_device_model text,
    session_duration real,
    engagement_time real,
    is_module_completed boolean,
    task_completion_rate real,
    task_skip_rate real,
    crash_report_data jsonb,
    location_data jsonb,
    assessment_data jsonb,
    task_data jsonb,
    start_time timestamp,
    end_time timestamp,
    PRIMARY KEY (log_id)
);
