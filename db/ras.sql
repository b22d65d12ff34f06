-- The RAS register (register of academic staff) database, kept by the RAS stand-in server and
-- written by the back end's own SQL (SpecialityController updates speciality.name by id).
-- Reference lists share one shape: id, name, namealt, code, alias, isactive, vieworder, version.

create table gender (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0);
create table country (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0);
create table district (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0);
create table municipality (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0);
create table settlement (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0);
create table language (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0);
create table languageskilllevel (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0);
create table publicationtype (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0);
create table honorabletitle (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0);
create table academicranktype (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0);
create table academicdegreetype (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0);
create table researcharea (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0, parentid int references researcharea (id));

-- Institutions carry the lot id of the organisation in the main register as their id.
create table institution (
    id int primary key,
    uic text,
    name text not null,
    namealt text,
    institutiontype int,
    institutiontypename text,
    parentid int references institution (id),
    isactive boolean not null default true,
    version int not null default 0,
    lotnumber int,
    state int,
    isonlyras boolean not null default false,
    settlementid int,
    districtid int,
    municipalityid int,
    ownershiptypename text
);

create table speciality (
    id int primary key,
    name text not null,
    isactive boolean not null default true,
    createdate timestamp,
    institutionid int references institution (id),
    duration numeric,
    educationalformid int,
    educationalqualificationid int,
    isaccredited boolean,
    isforcadets boolean,
    isregulated boolean,
    nationalstatisticalinstituteid int,
    nsiregionid int,
    _acadspecialityid bigint,
    researchareaid int references researcharea (id),
    version int not null default 0
);

-- A person of the register; id is the person's lot id, lotnumber the public register number.
create table person (
    id serial primary key,
    lotnumber int not null unique,
    commitid int,
    state int not null default 3,
    name text not null,
    namealt text,
    uin text,
    genderid int references gender (id),
    birthdate date,
    citizenshipid int references country (id),
    isactive boolean not null default true,
    countryid int references country (id),
    districtid int references district (id),
    municipalityid int references municipality (id),
    settlementid int references settlement (id),
    postcode text,
    phone text,
    fax text,
    email text,
    professionalexperience text,
    professionalexperiencealt text,
    keywords text,
    keywordsalt text,
    version int not null default 0
);

-- Scientific degrees with their diplomas; institutionregistertype: 1 register, 2 VAC, 3 outside.
create table personacademicdegree (
    id serial primary key,
    personid int not null references person (id) on delete cascade,
    academicdegreetypeid int references academicdegreetype (id),
    institutionid int references institution (id),
    institutionregistertype int not null default 1,
    organizationname text,
    organizationnamealt text,
    countryid int references country (id),
    diplomanum text,
    diplomadate date,
    sciencespecialty text,
    sciencespecialtyalt text
);

-- Academic positions held at an institution (a faculty's parent is its organisation).
create table personacademicrank (
    id serial primary key,
    personid int not null references person (id) on delete cascade,
    academicranktypeid int references academicranktype (id),
    institutionid int references institution (id),
    researchareaid int references researcharea (id),
    contractdate date,
    contractnum text,
    email text,
    phone text,
    fax text,
    additionalinformation text,
    iscurrent boolean not null default true
);

create table personhonorabletitle (
    id serial primary key,
    personid int not null references person (id) on delete cascade,
    honorabletitleid int references honorabletitle (id),
    organizationname text,
    contractdate date
);

create table personlanguage (
    id serial primary key,
    personid int not null references person (id) on delete cascade,
    languageid int references language (id),
    readingid int references languageskilllevel (id),
    writingid int references languageskilllevel (id),
    speakingid int references languageskilllevel (id)
);

create table personpublication (
    id serial primary key,
    personid int not null references person (id) on delete cascade,
    publicationtypeid int references publicationtype (id),
    code text,
    originaltitle text,
    title text,
    titlealt text,
    coauthors text,
    coauthorsalt text,
    edition text,
    publicationindex text,
    year int,
    languageid int references language (id)
);

create table personresearcharea (
    id serial primary key,
    personid int not null references person (id) on delete cascade,
    researchareaid int not null references researcharea (id)
);

-- Representatives imported from the main register's applications; erasing keeps the row.
create table authorizedrepresentative (
    id serial primary key,
    personid int not null references person (id),
    email text not null,
    fullname text,
    phone text,
    representativetype int not null,
    isactive boolean not null default true,
    createdate timestamp not null,
    erasedate timestamp
);

-- Applications posted through the public portal, found again by their code.
create table application (
    id serial primary key,
    code text not null unique,
    electronicserviceuri text,
    servicecode text,
    parentdocnumber text,
    applicant text,
    representative text,
    structureddata text,
    attachedfiles text,
    submissiondate timestamp not null
);

insert into gender (name, namealt, code, vieworder) values
    ('Мъж', 'Male', 'M', 1),
    ('Жена', 'Female', 'F', 2);

insert into country (name, namealt, code, vieworder) values
    ('България', 'Bulgaria', 'BG', 1),
    ('Германия', 'Germany', 'DE', 2),
    ('Великобритания', 'United Kingdom', 'GB', 3);

insert into district (name, namealt, code, vieworder) values ('София-град', 'Sofia City', 'SOF', 1);
insert into municipality (name, namealt, code, vieworder) values ('Столична', 'Stolichna', 'SOF46', 1);
insert into settlement (name, namealt, code, vieworder) values ('гр. София', 'Sofia', '68134', 1);

insert into language (name, namealt, code, vieworder) values
    ('Български', 'Bulgarian', 'bg', 1),
    ('Английски', 'English', 'en', 2),
    ('Немски', 'German', 'de', 3);

insert into languageskilllevel (name, namealt, code, vieworder) values
    ('Основно', 'Basic', 'A', 1),
    ('Добро', 'Good', 'B', 2),
    ('Отлично', 'Excellent', 'C', 3);

insert into publicationtype (name, namealt, code, vieworder) values
    ('Статия', 'Article', 'ART', 1),
    ('Монография', 'Monograph', 'MON', 2);

insert into honorabletitle (name, namealt, code, vieworder) values
    ('Почетен професор', 'Professor Emeritus', 'PE', 1),
    ('Доктор хонорис кауза', 'Doctor Honoris Causa', 'DHC', 2);

insert into academicranktype (name, namealt, code, alias, vieworder) values
    ('Професор', 'Professor', '1', 'professor', 1),
    ('Доцент', 'Associate Professor', '2', 'associateProfessor', 2),
    ('Главен асистент', 'Chief Assistant Professor', '3', 'chiefAssistant', 3),
    ('Асистент', 'Assistant Professor', '4', 'assistant', 4);

insert into academicdegreetype (name, namealt, code, alias, vieworder) values
    ('Доктор', 'Doctor', '1', 'doctor', 1),
    ('Доктор на науките', 'Doctor of Science', '2', 'doctorOfScience', 2);

insert into researcharea (name, namealt, code, vieworder) values
    ('Природни науки, математика и информатика', 'Natural sciences, mathematics and informatics', '4', 1),
    ('Технически науки', 'Technical sciences', '5', 2);
insert into researcharea (name, namealt, code, vieworder, parentid) values
    ('Информатика и компютърни науки', 'Informatics and computer science', '4.6', 3, (select id from researcharea where code = '4')),
    ('Математика', 'Mathematics', '4.5', 4, (select id from researcharea where code = '4'));
