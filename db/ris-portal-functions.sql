-- T-SQL that the portal's given SQL uses, answered inside PostgreSQL.
-- A bit column compared with a number (ob.IsActive = 1): the boolean read as 1 or 0.
create or replace function bool_eq_int(boolean, integer) returns boolean
    language sql immutable as 'select $1::integer = $2';
create operator = (leftarg = boolean, rightarg = integer, function = bool_eq_int);

-- A number compared with text reads the text as a number, as SQL Server converts it; Dapper's
-- empty "in @list" sends one null text value.
create or replace function int_eq_text(integer, text) returns boolean
    language sql immutable as 'select $1 = $2::integer';
create operator = (leftarg = integer, rightarg = text, function = int_eq_text);

-- A date compared with its text ('2020-01-31 00:00:00.000'), as SQL Server converts the text.
create or replace function timestamp_lt_text(timestamp, text) returns boolean
    language sql immutable as 'select $1 < $2::timestamp';
create or replace function timestamp_le_text(timestamp, text) returns boolean
    language sql immutable as 'select $1 <= $2::timestamp';
create or replace function timestamp_gt_text(timestamp, text) returns boolean
    language sql immutable as 'select $1 > $2::timestamp';
create or replace function timestamp_ge_text(timestamp, text) returns boolean
    language sql immutable as 'select $1 >= $2::timestamp';
create operator < (leftarg = timestamp, rightarg = text, function = timestamp_lt_text);
create operator <= (leftarg = timestamp, rightarg = text, function = timestamp_le_text);
create operator > (leftarg = timestamp, rightarg = text, function = timestamp_gt_text);
create operator >= (leftarg = timestamp, rightarg = text, function = timestamp_ge_text);
