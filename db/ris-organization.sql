-- Reference rows the organisation register points at: organisation and ownership types, research
-- areas and what a study programme names (educational form and qualification, statistical
-- classification, teaching language). A row is added only when no row of that name or code is there.

insert into organizationtype (name, namealt, isactive, vieworder)
select v.name, v.namealt, true, v.vieworder
from (values ('Висше училище', 'Higher education institution', 1),
             ('Научна организация', 'Research organisation', 2)) as v(name, namealt, vieworder)
where not exists (select 1 from organizationtype t where t.name = v.name);

insert into ownershiptype (name, namealt, isactive, vieworder)
select v.name, v.namealt, true, v.vieworder
from (values ('Държавна', 'State', 1),
             ('Частна', 'Private', 2)) as v(name, namealt, vieworder)
where not exists (select 1 from ownershiptype t where t.name = v.name);

insert into researcharea (code, codenumber, name, namealt, parentid, isactive, vieworder)
select v.code, v.codenumber, v.name, v.namealt, (select min(id) from researcharea p where p.code = '4'), true, v.vieworder
from (values ('4.1', '0401', 'Физически науки', 'Physical sciences', 1),
             ('4.2', '0402', 'Химически науки', 'Chemical sciences', 2)) as v(code, codenumber, name, namealt, vieworder)
where not exists (select 1 from researcharea t where t.code = v.code);

insert into educationalform (name, isactive, vieworder)
select v.name, true, v.vieworder
from (values ('Редовна', 1),
             ('Задочна', 2)) as v(name, vieworder)
where not exists (select 1 from educationalform t where t.name = v.name);

insert into educationalqualification (alias, name, isactive, vieworder)
select v.alias, v.name, true, v.vieworder
from (values ('bachelor', 'Бакалавър', 1),
             ('master', 'Магистър', 2),
             ('doctor', 'Доктор', 3)) as v(alias, name, vieworder)
where not exists (select 1 from educationalqualification t where t.alias = v.alias);

insert into nationalstatisticalinstitute (code, name, namealt, level, isactive, vieworder)
select v.code, v.name, v.namealt, 1, true, v.vieworder
from (values ('0533', 'Физика', 'Physics', 1)) as v(code, name, namealt, vieworder)
where not exists (select 1 from nationalstatisticalinstitute t where t.code = v.code);

insert into language (code, name, namealt, isactive, vieworder)
select v.code, v.name, v.namealt, true, v.vieworder
from (values ('bg', 'Български', 'Bulgarian', 1),
             ('en', 'Английски', 'English', 2)) as v(code, name, namealt, vieworder)
where not exists (select 1 from language t where t.code = v.code);
