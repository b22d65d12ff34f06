-- Users of the document system that the speciality list names as creators (SpecialityController
-- reads users from here by id): a register administrator and an organisation's representative.
insert into "user" (userid, username, fullname, email, isactive, usertype, islocked)
select v.userid, v.username, v.fullname, v.email, true, v.usertype, false
from (values (1, 'rnd.admin', 'Администратор на регистъра', 'rnd.admin@localhost', 'emsUser'),
             (2, 'rnd.representative', 'Представител на организация', 'rnd.representative@localhost', 'rndUser')) as v(userid, username, fullname, email, usertype)
where not exists (select 1 from "user" u where u.username = v.username);
