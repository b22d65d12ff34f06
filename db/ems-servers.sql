-- What the EMS document system keeps beyond the tables the back end maps (EmsDbContext), for the
-- EMS stand-in server; docid names a row of doc. No table here refers to those of EmsDbContext,
-- so this script loads with or before them.

-- A document's direction (1 incoming, 2 internal, 3 outgoing, 4 circular), status (1 draft,
-- 3 processed, 4 finished, 5 cancelled) and the document it follows up in its case; a document
-- without a row is an incoming draft that starts a case.
create table docdetail (
    docid int primary key,
    docdirection int not null default 1,
    docstatus int not null default 1,
    parentdocid int
);

create table docunit (
    id serial primary key,
    docid int not null,
    unitid int not null,
    name text not null,
    alias text,
    isactive boolean not null default true,
    isprocessed boolean not null default false
);

-- correspondenttype: 1 Bulgarian citizen, 2 foreigner, 3 legal entity, 4 foreign legal entity.
create table correspondent (
    correspondentid serial primary key,
    correspondenttype int not null,
    firstname text,
    middlename text,
    lastname text,
    bgcitizenuin text,
    foreigneruin text,
    birthdate date,
    name text,
    uin text,
    legalentityname text,
    countryid int,
    contactaddress text,
    contactpostcode text,
    contactphone text,
    alias text,
    isactive boolean not null default true,
    version int not null default 0
);

-- doccorrespondenttype: 1 correspondent, 2 applicant, 3 representative.
create table doccorrespondent (
    id serial primary key,
    docid int not null,
    correspondentid int not null references correspondent (correspondentid),
    doccorrespondenttype int not null default 1,
    isdocexchanged boolean
);

-- The structured data (JSON) an electronic document carries, read by the application import.
create table electronicdocument (
    docid int primary key,
    electronicserviceuri text,
    structureddata text not null
);
