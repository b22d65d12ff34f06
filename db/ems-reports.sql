-- Document types the EMS stand-in's documents name (EmsService reads the type of each linked document).
insert into doctype (name)
select v.name from (values ('Заявление за вписване'), ('Заявление за промяна')) as v(name)
where not exists (select 1 from doctype t where t.name = v.name);
