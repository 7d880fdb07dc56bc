-- A small made-up market for the standard source, loaded after 008's schema.sql:
-- the SPX index and SPXW options expiring 2025-03-12, 03-13, 03-14 and 03-21 (strikes 5550 to 5650
-- every 25, calls and puts), one tick a minute from 09:30 to 16:00 ET on 2025-03-11, 12 and 13.
-- The index wanders around 5600; each option is priced by Black-Scholes from it (rate 4%, a small
-- put skew), quoted around that price on 0.05 steps, with its greeks.

INSERT INTO symbols (id, name, type, exchange) VALUES (1, 'SPX', 'index', 'CBOE');

INSERT INTO symbols (id, name, type, expiration, "right", strike)
SELECT 1 + row_number() OVER (ORDER BY e, r, k),
       'SPXW' || to_char(e, 'YYMMDD') || upper(left(r::text, 1)) || lpad((k * 1000)::text, 8, '0'),
       'option', (e + time '16:00') AT TIME ZONE 'America/New_York', r, k
FROM unnest(array[date '2025-03-12', '2025-03-13', '2025-03-14', '2025-03-21']) e,
     unnest(array['call', 'put']::option_right[]) r,
     generate_series(5550, 5650, 25) k;

INSERT INTO ticks ("timestamp", symbol_id, last_price)
SELECT t AT TIME ZONE 'America/New_York', 1,
       round((5590 + 15 * n + 20 * sin(m / 60.0 + n) - 5 * cos(m / 23.0))::numeric, 2)
FROM generate_series(0, 2) n,
     generate_series(0, 390) m,
     LATERAL (SELECT date '2025-03-11' + n + time '09:30' + m * interval '1 minute') AS at(t);

-- The normal CDF is approximated as 1 / (1 + exp(-1.5976 x - 0.070566 x^3)), with d1 and d2 held
-- within +-8 so that exp stays in range.
INSERT INTO ticks ("timestamp", symbol_id, bid_price, bid_size, ask_price, ask_size,
                   delta, gamma, vega, theta, rho, iv)
SELECT s."timestamp", o.id,
       greatest(floor((p.mid - p.half) * 20) / 20, 0), 10 + (o.id * 7 + m.minute) % 40,
       ceil((p.mid + p.half) * 20) / 20, 10 + (o.id * 11 + m.minute) % 40,
       (CASE WHEN c THEN nd1 ELSE nd1 - 1 END)::real,
       (pd1 / (spot * v.iv * sqrt(y)))::real,
       (spot * pd1 * sqrt(y) / 100)::real,
       ((-spot * pd1 * v.iv / (2 * sqrt(y))
         + CASE WHEN c THEN -0.04 * k * df * nd2 ELSE 0.04 * k * df * (1 - nd2) END) / 365)::real,
       (CASE WHEN c THEN k * y * df * nd2 ELSE -k * y * df * (1 - nd2) END / 100)::real,
       v.iv::real
FROM ticks s
JOIN symbols o ON o.type = 'option' AND o.expiration >= s."timestamp"
CROSS JOIN LATERAL (SELECT s.last_price AS spot, o.strike AS k, o."right" = 'call' AS c,
                           extract(epoch FROM s."timestamp")::bigint / 60 AS minute,
                           greatest(extract(epoch FROM o.expiration - s."timestamp"), 900) / 31536000.0 AS y) m
CROSS JOIN LATERAL (SELECT 0.15 - 0.8 * ln(k / spot) AS iv, exp(-0.04 * y) AS df) v
CROSS JOIN LATERAL (SELECT (ln(spot / k) + (0.04 + v.iv * v.iv / 2) * y) / (v.iv * sqrt(y)) AS raw) r
CROSS JOIN LATERAL (SELECT greatest(least(raw, 8), -8) AS d1) d
CROSS JOIN LATERAL (SELECT greatest(least(raw - v.iv * sqrt(y), 8), -8) AS d2, exp(-d1 * d1 / 2) / sqrt(2 * pi()) AS pd1,
                           1 / (1 + exp(-1.5976 * d1 - 0.070566 * d1 ^ 3)) AS nd1) e
CROSS JOIN LATERAL (SELECT 1 / (1 + exp(-1.5976 * d2 - 0.070566 * d2 ^ 3)) AS nd2) f
CROSS JOIN LATERAL (SELECT CASE WHEN c THEN spot * nd1 - k * df * nd2
                                ELSE k * df * (1 - nd2) - spot * (1 - nd1) END AS mid) q
CROSS JOIN LATERAL (SELECT greatest(q.mid, 0) AS mid, 0.10 + 0.005 * greatest(q.mid, 0) AS half) p
WHERE s.symbol_id = 1;
