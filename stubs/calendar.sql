-- Stand-in for the Oracle database's time calendar: the four tables that src/CurrentEKBTime.cs
-- reads, with only the columns its queries use, and a small sample calendar laid around the day
-- it is loaded: levels DAY (the core), WEEK and MONTH; the days and weeks of the current month
-- (week n starts on day 7n-6); two months before and after it.
DROP TABLE IF EXISTS pf_md_dimlevel, bembrrel4, bembr4, level_definition;

CREATE TABLE level_definition
(
    member_def_tech_key integer PRIMARY KEY,
    id                  varchar(30) NOT NULL,
    distance_from_core  integer NOT NULL
);

-- a5 is the member's start date; timestamp, as Oracle's DATE holds a time of day too.
CREATE TABLE bembr4
(
    member_tech_key    integer GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    id                 varchar(30) NOT NULL,
    a5                 timestamp(0) NOT NULL,
    level_def_tech_key integer NOT NULL REFERENCES level_definition
);

CREATE TABLE bembrrel4
(
    ancestor_member_tech_key      integer NOT NULL REFERENCES bembr4,
    descendent_member_tech_key    integer NOT NULL REFERENCES bembr4,
    ancestor_distance_from_core   integer NOT NULL,
    descendent_distance_from_core integer NOT NULL
);

CREATE TABLE pf_md_dimlevel
(
    level_name        varchar(30) NOT NULL,
    cur_time_memb_key integer REFERENCES bembr4
);

INSERT INTO level_definition VALUES (1, 'DAY', 0), (2, 'WEEK', 1), (3, 'MONTH', 2);

INSERT INTO bembr4 (id, a5, level_def_tech_key)
SELECT to_char(d, 'YYYY-MM-DD'), d, 1
FROM   generate_series(date_trunc('month', current_date),
                       date_trunc('month', current_date) + interval '1 month - 1 day', interval '1 day') d
UNION ALL
SELECT to_char(d, 'YYYY-MM') || '-W' || (extract(day FROM d)::integer + 6) / 7, d, 2
FROM   generate_series(date_trunc('month', current_date),
                       date_trunc('month', current_date) + interval '1 month - 1 day', interval '7 days') d
UNION ALL
SELECT to_char(d, 'YYYY-MM'), d, 3
FROM   generate_series(date_trunc('month', current_date) - interval '2 months',
                       date_trunc('month', current_date) + interval '2 months', interval '1 month') d;

INSERT INTO bembrrel4
SELECT w.member_tech_key, d.member_tech_key, 1, 0
FROM   bembr4 d, bembr4 w
WHERE  d.level_def_tech_key = 1 AND w.level_def_tech_key = 2 AND d.a5 BETWEEN w.a5 AND w.a5 + interval '6 days'
UNION ALL
SELECT m.member_tech_key, w.member_tech_key, 2, 1
FROM   bembr4 w, bembr4 m
WHERE  w.level_def_tech_key = 2 AND m.level_def_tech_key = 3 AND date_trunc('month', w.a5) = m.a5;

-- Each level's current member is its latest member that has started.
INSERT INTO pf_md_dimlevel
SELECT l.id,
       (SELECT b.member_tech_key FROM bembr4 b
        WHERE  b.level_def_tech_key = l.member_def_tech_key AND b.a5 <= current_date
        ORDER  BY b.a5 DESC LIMIT 1)
FROM   level_definition l;
