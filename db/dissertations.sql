-- The dissertations register: the statistical classification it keeps with the same ids as the main
-- database (NationalStatisticalInstituteController inserts each new entry into both).

create table if not exists nationalstatisticalinstitute (
    id int primary key,
    name text not null,
    isactive boolean not null default true,
    version int not null default 0,
    vieworder int not null default 0,
    code text,
    namealt text,
    oldcode text,
    parentid int,
    rootid int,
    level int,
    fordoctors boolean
);
