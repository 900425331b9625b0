-- Initial schema. GUIDs are stored as CHAR(36) "D" strings, times as DATETIME(6) in UTC.
-- Runs outside a transaction, in one batch: no user variables, no parameters.

CREATE TABLE rolling_stock_libraries (
    id CHAR(36) NOT NULL PRIMARY KEY,
    name VARCHAR(120) NOT NULL,
    slug VARCHAR(80) NOT NULL,
    description VARCHAR(2000) NOT NULL DEFAULT '',
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    CONSTRAINT uq_rolling_stock_libraries_slug UNIQUE (slug)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE track_plans (
    id CHAR(36) NOT NULL PRIMARY KEY,
    name VARCHAR(120) NOT NULL,
    slug VARCHAR(80) NOT NULL,
    description VARCHAR(2000) NOT NULL DEFAULT '',
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    CONSTRAINT uq_track_plans_slug UNIQUE (slug)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE track_panels (
    id CHAR(36) NOT NULL PRIMARY KEY,
    track_plan_id CHAR(36) NOT NULL,
    name VARCHAR(120) NOT NULL,
    slug VARCHAR(80) NOT NULL,
    description VARCHAR(2000) NOT NULL DEFAULT '',
    sort_order INT NOT NULL DEFAULT 0,
    revision BIGINT NOT NULL DEFAULT 1,
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    CONSTRAINT uq_track_panels_slug UNIQUE (track_plan_id, slug),
    KEY ix_track_panels_plan (id, track_plan_id),
    CONSTRAINT fk_track_panels_plan FOREIGN KEY (track_plan_id) REFERENCES track_plans (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE setups (
    id CHAR(36) NOT NULL PRIMARY KEY,
    name VARCHAR(120) NOT NULL,
    slug VARCHAR(80) NOT NULL,
    description VARCHAR(2000) NOT NULL DEFAULT '',
    rolling_stock_library_id CHAR(36) NOT NULL,
    track_plan_id CHAR(36) NULL,
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    CONSTRAINT uq_setups_slug UNIQUE (slug),
    CONSTRAINT fk_setups_library FOREIGN KEY (rolling_stock_library_id) REFERENCES rolling_stock_libraries (id),
    CONSTRAINT fk_setups_plan FOREIGN KEY (track_plan_id) REFERENCES track_plans (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE digital_systems (
    id CHAR(36) NOT NULL PRIMARY KEY,
    name VARCHAR(120) NOT NULL,
    slug VARCHAR(80) NOT NULL,
    description VARCHAR(2000) NOT NULL DEFAULT '',
    system_type VARCHAR(80) NOT NULL,
    adapter_id CHAR(36) NOT NULL,
    enabled BOOLEAN NOT NULL DEFAULT TRUE,
    turnout_command_interval_ms INT NOT NULL DEFAULT 100,
    connection_host VARCHAR(253) NULL,
    connection_port INT NULL,
    control_policy VARCHAR(40) NULL,
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    CONSTRAINT uq_digital_systems_slug UNIQUE (slug),
    CONSTRAINT uq_digital_systems_adapter UNIQUE (adapter_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE setup_digital_systems (
    setup_id CHAR(36) NOT NULL,
    digital_system_id CHAR(36) NOT NULL,
    locomotive_control BOOLEAN NOT NULL DEFAULT FALSE,
    accessory_control BOOLEAN NOT NULL DEFAULT FALSE,
    feedback BOOLEAN NOT NULL DEFAULT FALSE,
    track_power BOOLEAN NOT NULL DEFAULT FALSE,
    system_index INT NOT NULL DEFAULT 1,
    PRIMARY KEY (setup_id, digital_system_id),
    CONSTRAINT uq_setup_digital_systems_index UNIQUE (setup_id, system_index),
    CONSTRAINT fk_setup_digital_systems_setup FOREIGN KEY (setup_id) REFERENCES setups (id) ON DELETE CASCADE,
    CONSTRAINT fk_setup_digital_systems_system FOREIGN KEY (digital_system_id) REFERENCES digital_systems (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE locomotives (
    id CHAR(36) NOT NULL PRIMARY KEY,
    rolling_stock_library_id CHAR(36) NOT NULL,
    name VARCHAR(120) NOT NULL,
    short_name VARCHAR(120) NOT NULL DEFAULT '',
    manufacturer VARCHAR(120) NOT NULL DEFAULT '',
    model VARCHAR(120) NOT NULL DEFAULT '',
    railway_company VARCHAR(120) NOT NULL DEFAULT '',
    road_number VARCHAR(120) NOT NULL DEFAULT '',
    description VARCHAR(2000) NOT NULL DEFAULT '',
    length_mm INT NULL,
    scale VARCHAR(16) NOT NULL DEFAULT 'unknown',
    favorite BOOLEAN NOT NULL DEFAULT FALSE,
    active BOOLEAN NOT NULL DEFAULT TRUE,
    sort_order INT NOT NULL DEFAULT 0,
    locomotive_type VARCHAR(40) NOT NULL,
    visual_type VARCHAR(40) NOT NULL,
    symbol_key VARCHAR(80) NOT NULL,
    symbol_color CHAR(7) NOT NULL,
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    KEY ix_locomotives_library (id, rolling_stock_library_id),
    KEY ix_locomotives_list (rolling_stock_library_id, sort_order, name),
    CONSTRAINT fk_locomotives_library FOREIGN KEY (rolling_stock_library_id) REFERENCES rolling_stock_libraries (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE locomotive_decoders (
    id CHAR(36) NOT NULL PRIMARY KEY,
    locomotive_id CHAR(36) NOT NULL,
    manufacturer VARCHAR(120) NOT NULL DEFAULT '',
    model VARCHAR(120) NOT NULL DEFAULT '',
    protocol VARCHAR(40) NOT NULL,
    address INT NULL,
    speed_steps INT NULL,
    notes VARCHAR(2000) NOT NULL DEFAULT '',
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    CONSTRAINT uq_locomotive_decoders_locomotive UNIQUE (locomotive_id),
    CONSTRAINT fk_locomotive_decoders_locomotive FOREIGN KEY (locomotive_id) REFERENCES locomotives (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE custom_function_icons (
    id CHAR(36) NOT NULL PRIMARY KEY,
    rolling_stock_library_id CHAR(36) NOT NULL,
    storage_key VARCHAR(255) NOT NULL,
    original_file_name VARCHAR(255) NOT NULL,
    content_type VARCHAR(100) NOT NULL,
    file_size BIGINT NOT NULL,
    width INT NOT NULL,
    height INT NOT NULL,
    created_at_utc DATETIME(6) NOT NULL,
    KEY ix_custom_function_icons_library (id, rolling_stock_library_id),
    CONSTRAINT fk_custom_function_icons_library FOREIGN KEY (rolling_stock_library_id) REFERENCES rolling_stock_libraries (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE locomotive_functions (
    id CHAR(36) NOT NULL PRIMARY KEY,
    locomotive_id CHAR(36) NOT NULL,
    rolling_stock_library_id CHAR(36) NOT NULL,
    function_number INT NOT NULL,
    name VARCHAR(120) NOT NULL,
    icon_type VARCHAR(40) NOT NULL,
    icon_key VARCHAR(80) NULL,
    custom_icon_id CHAR(36) NULL,
    mode VARCHAR(40) NOT NULL,
    sort_order INT NOT NULL DEFAULT 0,
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    CONSTRAINT uq_locomotive_functions_number UNIQUE (locomotive_id, function_number),
    CONSTRAINT fk_locomotive_functions_locomotive FOREIGN KEY (locomotive_id, rolling_stock_library_id)
        REFERENCES locomotives (id, rolling_stock_library_id) ON DELETE CASCADE,
    CONSTRAINT fk_locomotive_functions_icon FOREIGN KEY (custom_icon_id, rolling_stock_library_id)
        REFERENCES custom_function_icons (id, rolling_stock_library_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE locomotive_collections (
    id CHAR(36) NOT NULL PRIMARY KEY,
    rolling_stock_library_id CHAR(36) NOT NULL,
    name VARCHAR(120) NOT NULL,
    description VARCHAR(2000) NOT NULL DEFAULT '',
    sort_order INT NOT NULL DEFAULT 0,
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    KEY ix_locomotive_collections_library (id, rolling_stock_library_id),
    CONSTRAINT fk_locomotive_collections_library FOREIGN KEY (rolling_stock_library_id) REFERENCES rolling_stock_libraries (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE locomotive_collection_members (
    collection_id CHAR(36) NOT NULL,
    locomotive_id CHAR(36) NOT NULL,
    rolling_stock_library_id CHAR(36) NOT NULL,
    PRIMARY KEY (collection_id, locomotive_id),
    KEY ix_locomotive_collection_members_locomotive (locomotive_id),
    CONSTRAINT fk_locomotive_collection_members_collection FOREIGN KEY (collection_id, rolling_stock_library_id)
        REFERENCES locomotive_collections (id, rolling_stock_library_id) ON DELETE CASCADE,
    CONSTRAINT fk_locomotive_collection_members_locomotive FOREIGN KEY (locomotive_id, rolling_stock_library_id)
        REFERENCES locomotives (id, rolling_stock_library_id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE locomotive_images (
    id CHAR(36) NOT NULL PRIMARY KEY,
    locomotive_id CHAR(36) NOT NULL,
    storage_key VARCHAR(255) NOT NULL,
    original_file_name VARCHAR(255) NOT NULL,
    content_type VARCHAR(100) NOT NULL,
    file_size BIGINT NOT NULL,
    width INT NOT NULL,
    height INT NOT NULL,
    is_primary BOOLEAN NOT NULL DEFAULT FALSE,
    sort_order INT NOT NULL DEFAULT 0,
    created_at_utc DATETIME(6) NOT NULL,
    external_database_id VARCHAR(120) NULL,
    external_image_sha256 CHAR(64) NULL,
    external_updated_at_utc DATETIME(6) NULL,
    external_image_key VARCHAR(40) NOT NULL DEFAULT 'main',
    KEY ix_locomotive_images_locomotive (locomotive_id, is_primary),
    CONSTRAINT fk_locomotive_images_locomotive FOREIGN KEY (locomotive_id) REFERENCES locomotives (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE media_deletions (
    storage_key VARCHAR(255) NOT NULL PRIMARY KEY
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE function_templates (
    id CHAR(36) NOT NULL PRIMARY KEY,
    revision CHAR(36) NOT NULL,
    name VARCHAR(120) NOT NULL,
    name_en VARCHAR(120) NOT NULL DEFAULT '',
    manufacturer VARCHAR(120) NOT NULL DEFAULT '',
    description VARCHAR(2000) NOT NULL DEFAULT '',
    description_en VARCHAR(2000) NOT NULL DEFAULT '',
    source_url VARCHAR(500) NOT NULL DEFAULT '',
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE function_template_functions (
    template_id CHAR(36) NOT NULL,
    function_number INT NOT NULL,
    name VARCHAR(120) NOT NULL,
    name_en VARCHAR(120) NOT NULL DEFAULT '',
    icon_key VARCHAR(80) NOT NULL,
    mode VARCHAR(40) NOT NULL,
    sort_order INT NOT NULL DEFAULT 0,
    PRIMARY KEY (template_id, function_number),
    CONSTRAINT fk_function_template_functions_template FOREIGN KEY (template_id) REFERENCES function_templates (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE rolling_stock_transfer_definitions (
    id CHAR(36) NOT NULL PRIMARY KEY,
    name VARCHAR(120) NOT NULL,
    format VARCHAR(8) NOT NULL,
    delimiter VARCHAR(4) NOT NULL,
    has_header BOOLEAN NOT NULL DEFAULT TRUE,
    sheet_name VARCHAR(120) NULL,
    mappings_json TEXT NOT NULL,
    is_built_in BOOLEAN NOT NULL DEFAULT FALSE,
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE rolling_stock_transfer_references (
    transfer_definition_id CHAR(36) NOT NULL,
    locomotive_id CHAR(36) NOT NULL,
    external_reference VARCHAR(120) NOT NULL,
    PRIMARY KEY (transfer_definition_id, locomotive_id),
    KEY ix_rolling_stock_transfer_references_locomotive (locomotive_id),
    CONSTRAINT fk_rolling_stock_transfer_references_definition FOREIGN KEY (transfer_definition_id) REFERENCES rolling_stock_transfer_definitions (id) ON DELETE CASCADE,
    CONSTRAINT fk_rolling_stock_transfer_references_locomotive FOREIGN KEY (locomotive_id) REFERENCES locomotives (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE accessories (
    id CHAR(36) NOT NULL PRIMARY KEY,
    track_plan_id CHAR(36) NOT NULL,
    name VARCHAR(120) NOT NULL,
    short_name VARCHAR(120) NOT NULL DEFAULT '',
    description VARCHAR(2000) NOT NULL DEFAULT '',
    accessory_type VARCHAR(40) NOT NULL,
    turnout_type VARCHAR(40) NULL,
    active BOOLEAN NOT NULL DEFAULT TRUE,
    sort_order INT NOT NULL DEFAULT 0,
    signal_aspect_count INT NOT NULL DEFAULT 2,
    state_mappings_json TEXT NULL,
    signal_type VARCHAR(40) NOT NULL DEFAULT 'main',
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    KEY ix_accessories_plan (id, track_plan_id),
    CONSTRAINT fk_accessories_plan FOREIGN KEY (track_plan_id) REFERENCES track_plans (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE accessory_addresses (
    accessory_id CHAR(36) NOT NULL,
    output_index INT NOT NULL,
    address INT NOT NULL,
    output INT NULL,
    PRIMARY KEY (accessory_id, output_index),
    CONSTRAINT fk_accessory_addresses_accessory FOREIGN KEY (accessory_id) REFERENCES accessories (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE accessory_routes (
    id CHAR(36) NOT NULL PRIMARY KEY,
    track_plan_id CHAR(36) NOT NULL,
    name VARCHAR(120) NOT NULL,
    description VARCHAR(2000) NOT NULL DEFAULT '',
    sort_order INT NOT NULL DEFAULT 0,
    toggleable BOOLEAN NOT NULL DEFAULT TRUE,
    button_color CHAR(7) NULL,
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    KEY ix_accessory_routes_plan (id, track_plan_id),
    CONSTRAINT fk_accessory_routes_plan FOREIGN KEY (track_plan_id) REFERENCES track_plans (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE accessory_route_commands (
    id CHAR(36) NOT NULL PRIMARY KEY,
    accessory_route_id CHAR(36) NOT NULL,
    track_plan_id CHAR(36) NOT NULL,
    accessory_id CHAR(36) NOT NULL,
    target_state VARCHAR(40) NOT NULL,
    sequence INT NOT NULL,
    CONSTRAINT uq_accessory_route_commands_sequence UNIQUE (accessory_route_id, sequence),
    CONSTRAINT fk_accessory_route_commands_route FOREIGN KEY (accessory_route_id, track_plan_id)
        REFERENCES accessory_routes (id, track_plan_id) ON DELETE CASCADE,
    CONSTRAINT fk_accessory_route_commands_accessory FOREIGN KEY (accessory_id, track_plan_id)
        REFERENCES accessories (id, track_plan_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE track_elements (
    id CHAR(36) NOT NULL PRIMARY KEY,
    track_plan_id CHAR(36) NOT NULL,
    track_panel_id CHAR(36) NOT NULL,
    element_type VARCHAR(40) NOT NULL,
    x DOUBLE NOT NULL,
    y DOUBLE NOT NULL,
    rotation DOUBLE NOT NULL DEFAULT 0,
    width DOUBLE NOT NULL,
    height DOUBLE NOT NULL,
    layer INT NOT NULL,
    sort_order INT NOT NULL DEFAULT 0,
    accessory_id CHAR(36) NULL,
    accessory_route_id CHAR(36) NULL,
    target_track_panel_id CHAR(36) NULL,
    configuration TEXT NOT NULL,
    created_at_utc DATETIME(6) NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL,
    KEY ix_track_elements_plan (track_plan_id),
    CONSTRAINT fk_track_elements_panel FOREIGN KEY (track_panel_id, track_plan_id)
        REFERENCES track_panels (id, track_plan_id) ON DELETE CASCADE,
    CONSTRAINT fk_track_elements_accessory FOREIGN KEY (accessory_id, track_plan_id)
        REFERENCES accessories (id, track_plan_id),
    CONSTRAINT fk_track_elements_route FOREIGN KEY (accessory_route_id, track_plan_id)
        REFERENCES accessory_routes (id, track_plan_id),
    CONSTRAINT fk_track_elements_target FOREIGN KEY (target_track_panel_id, track_plan_id)
        REFERENCES track_panels (id, track_plan_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE locomotive_digital_bindings (
    locomotive_id CHAR(36) NOT NULL,
    digital_system_id CHAR(36) NOT NULL,
    external_reference VARCHAR(120) NULL,
    protocol VARCHAR(40) NOT NULL,
    address INT NOT NULL,
    speed_steps INT NULL,
    PRIMARY KEY (locomotive_id, digital_system_id),
    KEY ix_locomotive_digital_bindings_system (digital_system_id),
    CONSTRAINT fk_locomotive_digital_bindings_locomotive FOREIGN KEY (locomotive_id) REFERENCES locomotives (id) ON DELETE CASCADE,
    CONSTRAINT fk_locomotive_digital_bindings_system FOREIGN KEY (digital_system_id) REFERENCES digital_systems (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE accessory_digital_bindings (
    accessory_id CHAR(36) NOT NULL,
    digital_system_id CHAR(36) NOT NULL,
    external_reference VARCHAR(120) NULL,
    protocol VARCHAR(40) NOT NULL DEFAULT 'dcc',
    PRIMARY KEY (accessory_id, digital_system_id),
    KEY ix_accessory_digital_bindings_system (digital_system_id),
    CONSTRAINT fk_accessory_digital_bindings_accessory FOREIGN KEY (accessory_id) REFERENCES accessories (id) ON DELETE CASCADE,
    CONSTRAINT fk_accessory_digital_bindings_system FOREIGN KEY (digital_system_id) REFERENCES digital_systems (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE accessory_digital_binding_commands (
    accessory_id CHAR(36) NOT NULL,
    digital_system_id CHAR(36) NOT NULL,
    logical_state VARCHAR(40) NOT NULL,
    sequence INT NOT NULL,
    address INT NOT NULL,
    closed BOOLEAN NOT NULL,
    active BOOLEAN NOT NULL DEFAULT TRUE,
    PRIMARY KEY (accessory_id, digital_system_id, logical_state, sequence),
    CONSTRAINT fk_accessory_digital_binding_commands_binding FOREIGN KEY (accessory_id, digital_system_id)
        REFERENCES accessory_digital_bindings (accessory_id, digital_system_id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE system_settings (
    setting_key VARCHAR(64) NOT NULL PRIMARY KEY,
    setting_value TEXT NOT NULL,
    updated_at_utc DATETIME(6) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE web_users (
    id CHAR(36) NOT NULL PRIMARY KEY,
    name VARCHAR(120) NOT NULL,
    password_hash VARCHAR(255) NULL,
    edit_rolling_stock BOOLEAN NOT NULL DEFAULT FALSE,
    edit_track_plans BOOLEAN NOT NULL DEFAULT FALSE,
    edit_system_settings BOOLEAN NOT NULL DEFAULT FALSE,
    edit_setups BOOLEAN NOT NULL DEFAULT FALSE,
    activate_setups BOOLEAN NOT NULL DEFAULT FALSE,
    version BIGINT NOT NULL DEFAULT 1,
    CONSTRAINT uq_web_users_name UNIQUE (name)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE web_user_sessions (
    token_hash VARCHAR(128) NOT NULL PRIMARY KEY,
    user_id CHAR(36) NOT NULL,
    expires_at_utc DATETIME(6) NOT NULL,
    KEY ix_web_user_sessions_expiry (expires_at_utc),
    CONSTRAINT fk_web_user_sessions_user FOREIGN KEY (user_id) REFERENCES web_users (id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- User changes serialize on this single row (SELECT ... FOR UPDATE).
CREATE TABLE web_user_mutation_lock (
    id TINYINT NOT NULL PRIMARY KEY CHECK (id = 1)
) ENGINE=InnoDB;

INSERT INTO web_user_mutation_lock (id) VALUES (1);

-- At least one user must be allowed to edit system settings; a new installation starts with one, without password.
INSERT INTO web_users (id, name, password_hash, edit_rolling_stock, edit_track_plans, edit_system_settings, edit_setups, activate_setups, version)
VALUES (UUID(), 'Admin', NULL, TRUE, TRUE, TRUE, TRUE, TRUE, 1);
