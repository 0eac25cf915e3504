-- The Cordel tables that HTServer writes, in their plainest form, one statement each.
create table htermimport (
    importnr integer primary key,
    idkode integer,
    type integer,
    merknad varchar(255),
    datoogtid timestamp
);
create table htermordre (
    importnr integer not null,
    linjenr integer not null,
    ordrenr integer,
    type integer,
    medarbnr integer,
    kundenr integer,
    kundenavn varchar(100),
    adresse1 varchar(100),
    adresse2 varchar(100),
    postnr varchar(20),
    poststed varchar(100),
    orgnr varchar(20),
    kundeordreref varchar(100),
    kundebestillingsnr varchar(100),
    kundeprosjektnr varchar(100),
    autofaktdate timestamp,
    startdate timestamp,
    enddate timestamp,
    primary key (importnr, linjenr)
);
create table htermitem (
    importnr integer not null,
    ordrelinjenr integer not null,
    linjenr integer not null,
    posttype integer,
    varenr varchar(50),
    antall double,
    pris double,
    rabattfaktor double,
    selvkost double,
    beskrivelse varchar(255),
    enhet varchar(20),
    kundelinjeref varchar(100),
    punktnr varchar(50),
    lagerid smallint,
    dato timestamp,
    medarbnr integer,
    notat varchar(255),
    primary key (importnr, ordrelinjenr, linjenr)
);
create table notatlinje (
    importnr integer not null,
    linjenr integer not null,
    ordrenr integer,
    tekst varchar(255),
    primary key (importnr, linjenr)
);
