-- Stand-in for the source database the service reads: the radio groups and the radio locations
-- tables, with a few groups and locations. Load it into a PostgreSQL database with psql; the
-- tables land in the schema first on the search path.
CREATE TABLE radio_groups (
    guid  uuid PRIMARY KEY,
    alias text NOT NULL
);

CREATE TABLE radio_locations (
    id          bigserial PRIMARY KEY,
    radio_id    text NOT NULL,
    radio_name  text,
    group_guid  uuid REFERENCES radio_groups (guid),
    latitude    double precision NOT NULL,
    longitude   double precision NOT NULL,
    recorded_at timestamptz NOT NULL DEFAULT now()
);

INSERT INTO radio_groups (guid, alias) VALUES
    ('6f1c1a52-8d2e-4c55-9a3e-0b7a1f2d4c01', 'Rangers North'),
    ('a3b9e7d4-1c2f-4e8a-b5d6-7f9e0c1a2b02', 'Rangers South'),
    ('c7d2f1e8-3a4b-4c5d-8e9f-0a1b2c3d4e03', 'Vehicles');

INSERT INTO radio_locations (radio_id, radio_name, group_guid, latitude, longitude, recorded_at) VALUES
    ('R-101', 'Ranger 101', '6f1c1a52-8d2e-4c55-9a3e-0b7a1f2d4c01', -1.2921, 36.8219, '2026-12-01 06:00:00+00'),
    ('R-102', 'Ranger 102', '6f1c1a52-8d2e-4c55-9a3e-0b7a1f2d4c01', -1.3001, 36.8102, '2026-12-01 06:05:00+00'),
    ('R-201', 'Ranger 201', 'a3b9e7d4-1c2f-4e8a-b5d6-7f9e0c1a2b02', -2.1540, 37.3080, '2026-12-01 06:10:00+00'),
    ('V-7',   'Land Cruiser 7', 'c7d2f1e8-3a4b-4c5d-8e9f-0a1b2c3d4e03', -1.9500, 37.1000, '2026-12-01 06:15:00+00'),
    ('R-103', 'Ranger 103', NULL, -1.2800, 36.8300, '2026-12-01 06:20:00+00');
