-- The tables ElsaLor.Data.TimescaleDb reads (NpgsqlSymbolCatalogSource, NpgsqlTickSource).
-- Plain PostgreSQL: the queries use no TimescaleDB feature, so ticks may stay an ordinary table.

CREATE TYPE symbol_type AS ENUM ('index', 'option');
CREATE TYPE option_right AS ENUM ('call', 'put');

-- One index row per underlying (name = its symbol, exchange = its catalog exchange), and one row
-- per option named in compact OCC form: root, yyMMdd, C or P, strike x 1000 in 8 digits.
CREATE TABLE symbols (
    id integer PRIMARY KEY,
    name text NOT NULL,
    type symbol_type NOT NULL,
    exchange text,
    expiration timestamptz,   -- its UTC date is the expiry
    "right" option_right,
    strike double precision   -- dollars
);

-- Index rows carry only last_price (the spot); option rows carry the quote and greeks.
CREATE TABLE ticks (
    "timestamp" timestamptz NOT NULL,
    symbol_id integer NOT NULL REFERENCES symbols (id),
    last_price double precision,
    bid_price double precision,
    bid_size integer,
    ask_price double precision,
    ask_size integer,
    delta real,
    gamma real,
    vega real,
    theta real,
    rho real,
    iv real
);

CREATE INDEX ON ticks (symbol_id, "timestamp");
