-- E-mail templates the e-mail service looks up by alias (Subject and Body are Razor templates).
insert into emailtype (name, alias, subject, body)
select v.name, v.alias, v.subject, v.body
from (values
    ('Отказана заявена промяна', 'GroupModificationDeclined',
     'Заявена промяна № @Model.GroupModificationNumber е върната',
     '<p>Заявена промяна № @Model.GroupModificationNumber (@Model.GroupModificationId) е върната за корекция.</p><p>Бележка: @Model.Note</p>'),
    ('Незавършена заявена промяна', 'NotFinishedGroupModification',
     'Незавършена заявена промяна',
     '<p>Имате заявена промяна, която не е подадена или е върната преди повече от 30 дни.</p>'),
    ('Заявление с код', 'ApplicationWithCode',
     'Код на заявление: @Model.Code',
     '<p>Вашето заявление (@Model.ApplicationType) е подадено с код <b>@Model.Code</b>.</p>')
) as v(name, alias, subject, body)
where not exists (select 1 from emailtype t where t.alias = v.alias);

-- Indicator types a new indicator report lists (criterion 1 primary, 2 additional).
insert into indicatortype (name, namealt, criterion, isactive, vieworder)
select v.name, v.namealt, v.criterion, true, v.vieworder
from (values
    ('Разходи за научни изследвания като дял от БВП (%)', 'R&D expenditure as a share of GDP (%)', 1, 1),
    ('Брой научни публикации на 1000 души население', 'Scientific publications per 1000 inhabitants', 1, 2),
    ('Дял на учените под 40 години (%)', 'Share of scientists under 40 (%)', 2, 1)
) as v(name, namealt, criterion, vieworder)
where not exists (select 1 from indicatortype t where t.name = v.name);
