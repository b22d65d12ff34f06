-- T-SQL's nvarchar type, as the given SQL casts to it (cast(x as nvarchar(max))): a text type that
-- takes any length modifier (max or a number) and converts to and from text freely. The SqlClient
-- stand-in reads its values as text.
do $$
begin
    if not exists (select 1 from pg_type where typname = 'nvarchar') then
        create type nvarchar;
        create function nvarchar_in(cstring) returns nvarchar language internal immutable strict as 'textin';
        create function nvarchar_out(nvarchar) returns cstring language internal immutable strict as 'textout';
        create function nvarchar_recv(internal) returns nvarchar language internal stable strict as 'textrecv';
        create function nvarchar_send(nvarchar) returns bytea language internal stable strict as 'textsend';
        create function nvarchar_typmod_in(cstring[]) returns integer language sql immutable strict as 'select -1';
        create type nvarchar (input = nvarchar_in, output = nvarchar_out, receive = nvarchar_recv, send = nvarchar_send,
            typmod_in = nvarchar_typmod_in, like = text, category = 'S', collatable = true);
        create cast (text as nvarchar) without function as implicit;
        create cast (nvarchar as text) without function as implicit;
        create cast (varchar as nvarchar) without function as implicit;
    end if;
end
$$;
