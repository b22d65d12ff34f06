-- The RAS register (register of academic staff, also read as the dissertations register): one database
-- that the program writes institutions and their study programmes to and reads persons, ranks, degrees
-- and publications from (RegisterDissertationsConnectionString and RasDbConnectionString name it both),
-- and that the RAS stand-in servers answer from.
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
-- Research areas have ids of their own; the program matches them by code and copies missing ones.
-- A professional direction's field in the classification of 2011 used by WoS and Scopus
-- (scientificsubarea: 1 natural sciences ... 6 humanities) and its RNF entry, as the reports show them.
create table researcharea (id serial primary key, name text not null, namealt text, code text, alias text, isactive boolean not null default true, vieworder int not null default 0, version int not null default 0, parentid int,
    scientificsubarea int, rnf text);

-- Reference rows that study programmes point at, copied from the main database with the same ids;
-- the statistical classification takes each new entry of the main database too.
create table educationalform (id int primary key, name text not null, isactive boolean not null default true, version int not null default 0, vieworder int not null default 0);
create table educationalqualification (id int primary key, name text not null, isactive boolean not null default true, version int not null default 0, vieworder int not null default 0);
create table nationalstatisticalinstitute (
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

-- Institutions: the organisation lot id is the id (a faculty's parent is its organisation), written
-- when a modification of the organisation is entered (OrganizationLotRasService).
create table institution (
    id int primary key,
    uic text,
    name text,
    namealt text,
    institutiontype int,
    institutiontypename text,
    parentid int,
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

-- Study programmes (id = the speciality part's InitialPartId) with their accreditation periods.
create table speciality (
    id int primary key,
    name text,
    isactive boolean not null default true,
    createdate timestamp,
    institutionid int references institution (id),
    duration numeric,
    educationalformid int references educationalform (id),
    educationalqualificationid int references educationalqualification (id),
    isaccredited boolean not null default false,
    isforcadets boolean not null default false,
    _acadspecialityid bigint,
    isregulated boolean not null default false,
    nationalstatisticalinstituteid int references nationalstatisticalinstitute (id),
    nsiregionid int references nationalstatisticalinstitute (id),
    researchareaid int references researcharea (id),
    version int not null default 0
);

create table specialityaccrediteddate (
    id serial primary key,
    version int not null default 0,
    specialityid int not null references speciality (id),
    fromdate timestamp,
    todate timestamp
);

-- Persons: a commit of a person's lot (rascommit; commit states 3 and 4 are current) holds a person
-- part (personpart.id = the commit's id) and academic rank (positions held at an institution),
-- academic degree and publication parts (part states 3 and 4 are current). lotnumber is the public
-- register number (the lot id where none is given).
create table rascommit (
    id serial primary key,
    lotid int not null,
    state int not null
);

create table person (
    id serial primary key,
    lotnumber int,
    name text,
    namealt text,
    firstname text,
    middlename text,
    lastname text,
    firstnamealt text,
    middlenamealt text,
    lastnamealt text,
    uin text,
    isras boolean not null default false,
    isrnd boolean not null default false,
    isactive boolean not null default true,
    genderid int references gender (id),
    birthdate date,
    citizenshipid int references country (id),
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
    -- The person's h-index in Scopus and in Web of Science, and whether the person has given a
    -- character evaluation in Cybele.
    hindexscopus int,
    hindexwos int,
    hascharacterevaluationincybele boolean not null default false,
    version int not null default 0
);

create table personpart (
    id int primary key,
    commitid int,
    entityid int not null references person (id),
    state int not null
);

-- Scientific degrees with their diplomas; institutionregistertype: 1 register, 2 VAC, 3 outside.
create table academicdegree (
    id serial primary key,
    academicdegreetypeid int references academicdegreetype (id),
    diplomanumber text,
    diplomadate timestamp,
    protocolnumber text,
    protocoldate timestamp,
    researchareaid int,
    institutionid int,
    institutionbyparentid int,
    institutionregistertype int,
    organizationname text,
    organizationnamealt text,
    countryid int references country (id),
    sciencespecialty text,
    sciencespecialtyalt text,
    isras boolean not null default false,
    isrnd boolean not null default false
);

create table academicdegreepart (
    id serial primary key,
    commitid int not null,
    entityid int not null references academicdegree (id),
    state int not null
);

create table academicrank (
    id serial primary key,
    academicranktypeid int references academicranktype (id),
    numberofcontract text,
    dateofcontract timestamp,
    protocolnumber text,
    protocoldate timestamp,
    researchareaid int,
    institutionid int,
    institutionbyparentid int,
    institutionregistertype int,
    iscurrent boolean not null default false,
    dismissactdate timestamp,
    email text,
    phone text,
    fax text,
    additionalinformation text,
    isras boolean not null default false,
    isrnd boolean not null default false
);

create table academicrankpart (
    id serial primary key,
    commitid int not null,
    entityid int not null references academicrank (id),
    state int not null
);

create table dissertation (
    id int primary key,
    title text
);

create table publication (
    id serial primary key,
    typeid int references publicationtype (id),
    code text,
    originaltitle text,
    title text,
    titlealt text,
    coauthors text,
    coauthorsalt text,
    edition text,
    publicationindex text,
    year int,
    languageid int references language (id),
    -- Indexed in Scopus (with the journal's SJR and SNIP quartile: Median, Q1, Q2, Q3 or Q4) and in
    -- Web of Science (with its index: AIS, AIH, ESCI, CCR, SCIE, SSCI or AHCI).
    isscopus boolean not null default false,
    scopussjr text,
    scopussnip text,
    iswos boolean not null default false,
    wosindex text,
    isras boolean not null default false,
    isrnd boolean not null default false
);

create table publicationpart (
    id serial primary key,
    commitid int not null,
    entityid int not null references publication (id),
    state int not null
);

-- A study programme or a publication (known by the part's InitialPartId) chosen for an assignment
-- position; neither can then be erased in the main register.
create table assignmentpositionspeciality (
    id serial primary key,
    assignmentpositionid int,
    specialityid int not null
);

create table assignmentpositionpublication (
    id serial primary key,
    assignmentpositionid int,
    publicationid int not null
);

-- The register's persons by lot id and personal number (DiagnosticsController.LinkScientists).
create view peoples as
select rc.lotid as id, p.uin as egn
from rascommit rc
join personpart pp on pp.id = rc.id and pp.state in (3, 4)
join person p on p.id = pp.entityid
where rc.state in (3, 4);

-- Parts of a person that only the RAS stand-in shows, by the person row.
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

create table personresearcharea (
    id serial primary key,
    personid int not null references person (id) on delete cascade,
    researchareaid int not null references researcharea (id)
);

-- Representatives imported from the main register's applications, by the person's lot id; erasing
-- keeps the row.
create table authorizedrepresentative (
    id serial primary key,
    personid int not null,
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

-- The kinds of publication the research-area report counts go by alias.
insert into publicationtype (name, namealt, code, alias, vieworder) values
    ('Статия', 'Article', 'ART', null, 1),
    ('Монография', 'Monograph', 'MON', null, 2),
    ('Статия в нереферирано списание', 'Article in a journal without citation index', 'NCJ', 'noCitationsJournal', 3),
    ('Статия в реферирано списание', 'Article in a peer-reviewed indexed journal', 'FRJ', 'fullReportedPeerJournal', 4),
    ('Студия, монография или преподавателски учебник', 'Study, monograph or teaching textbook', 'MIT', 'monographicInterBookOllowTeach', 5),
    ('Издадена монография или учебник', 'Published monograph or textbook', 'MIP', 'monographicInterBookPublished', 6),
    ('Каталог', 'Catalogue', 'CAT', 'catalog', 7),
    ('Ръкопис', 'Manuscript', 'MAN', 'manuscript', 8),
    ('Авторски продукт', 'Work of art', 'ARTW', 'art', 9);

insert into honorabletitle (name, namealt, code, vieworder) values
    ('Почетен професор', 'Professor Emeritus', 'PE', 1),
    ('Доктор хонорис кауза', 'Doctor Honoris Causa', 'DHC', 2);

-- Rank types are counted by alias and degree types by id (1 doctor, 2 doctor of science) in the reports.
insert into academicranktype (name, namealt, code, alias, vieworder) values
    ('Професор', 'Professor', '1', 'professor', 1),
    ('Доцент', 'Associate Professor', '2', 'docent', 2),
    ('Главен асистент', 'Chief Assistant Professor', '3', 'chiefassistantprofessor', 3),
    ('Асистент', 'Assistant Professor', '4', 'assistant', 4),
    ('Трудов договор', 'Employment contract', '5', 'employmentcontract', 5);

insert into academicdegreetype (name, namealt, code, alias, vieworder) values
    ('Доктор', 'Doctor', '1', 'doctor', 1),
    ('Доктор на науките', 'Doctor of Science', '2', 'doctorOfScience', 2);

insert into researcharea (name, namealt, code, vieworder) values
    ('Природни науки, математика и информатика', 'Natural sciences, mathematics and informatics', '4', 1),
    ('Технически науки', 'Technical sciences', '5', 2);
insert into researcharea (name, namealt, code, vieworder, parentid) values
    ('Информатика и компютърни науки', 'Informatics and computer science', '4.6', 3, (select id from researcharea where code = '4')),
    ('Математика', 'Mathematics', '4.5', 4, (select id from researcharea where code = '4'));
