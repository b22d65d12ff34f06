-- T-SQL that the program's given SQL uses, answered inside PostgreSQL.
-- IsNull(a, b): the first value unless it is null.
create or replace function isnull(anycompatible, anycompatible) returns anycompatible
    language sql immutable as 'select coalesce($1, $2)';

-- String concatenation with +.
create or replace function text_plus(text, text) returns text
    language sql immutable as 'select $1 || $2';
create operator + (leftarg = text, rightarg = text, function = text_plus);

-- LIKE between a number and text compares the number's text (the SqlClient stand-in sends LIKE as ILIKE).
create or replace function int_like(integer, text) returns boolean
    language sql immutable as 'select $1::text ilike $2';
create operator ~~* (leftarg = integer, rightarg = text, function = int_like);
