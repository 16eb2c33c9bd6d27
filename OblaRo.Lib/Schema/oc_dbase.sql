-- Schema of a new case database (schema version 1.18, Constants.CaseDatabaseSchemaVersion).
-- New cases start from a copy of oc_dbase.sqlite, which is this script run on an empty file;
-- SqliteCaseDatabase.Initialize then adds the user, the case properties and the highlighters.
-- Columns are the data fields the records register (FillSerializableFields); Options and
-- Settings hold the records' attributes as JSON. Changes, Activity and the indices are as the
-- upgrade steps and RecreateIndices create them.

CREATE TABLE CaseProperties (
    AutoId    INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
    Version   TEXT,
    Id        TEXT,
    Name      TEXT,
    BriefName TEXT,
    CreatedBy INTEGER  DEFAULT (0),
    CreatedOn DATETIME,
    Settings  TEXT
);

CREATE TABLE Users (
    AutoId   INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
    Name     TEXT,
    Machine  TEXT,
    LastTime DATETIME
);

CREATE TABLE Highlighters (
    AutoId       INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
    Id           INTEGER,
    CreatedBy    INTEGER  DEFAULT (0),
    CreatedOn    DATETIME,
    ModifiedBy   INTEGER,
    ModifiedOn   DATETIME,
    Color        TEXT,
    DisplayOrder INTEGER  DEFAULT (0),
    GroupId      INTEGER  DEFAULT (0),
    Description  TEXT
);

CREATE TABLE L1Media (
    AutoId         INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
    ID             TEXT,
    Name           TEXT,
    MediaType      INTEGER  NOT NULL,
    Children       INTEGER  DEFAULT (0),
    Filename       TEXT,
    RelativePath   TEXT,
    RegisteredFrom TEXT,
    AdmittedOn     DATETIME,
    Flags          INTEGER  DEFAULT (0),
    Options        TEXT,
    CreatedBy      INTEGER  DEFAULT (0),
    CreatedOn      DATETIME,
    ModifiedBy     INTEGER,
    ModifiedOn     DATETIME
);

CREATE TABLE L2Media (
    AutoId       INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
    L1Id         INTEGER  NOT NULL,
    BarcodeId    INTEGER  DEFAULT (0),
    DisplayOrder INTEGER  DEFAULT (0),
    Name         TEXT,
    MediaType    INTEGER  NOT NULL,
    Children     INTEGER  DEFAULT (0),
    BatesNumber  TEXT,
    Filename     TEXT,
    RelativePath TEXT,
    SourceId     TEXT,
    SourceType   INTEGER  DEFAULT (0),
    WaitSeconds  REAL     DEFAULT (0),
    AdmittedOn   DATETIME,
    Flags        INTEGER  DEFAULT (0),
    Options      TEXT,
    CreatedBy    INTEGER  DEFAULT (0),
    CreatedOn    DATETIME,
    ModifiedBy   INTEGER,
    ModifiedOn   DATETIME
);

CREATE TABLE L3Media (
    AutoId        INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
    L2Id          INTEGER  NOT NULL,
    BarcodeId     INTEGER  DEFAULT (0),
    DisplayOrder  INTEGER  DEFAULT (0),
    Name          TEXT,
    MediaType     INTEGER  NOT NULL,
    Children      INTEGER  DEFAULT (0),
    Filename      TEXT,
    SourceId      TEXT,
    SourceType    INTEGER  DEFAULT (0),
    SplitScreenId INTEGER,
    Flags         INTEGER  DEFAULT (0),
    Options       TEXT,
    CreatedBy     INTEGER  DEFAULT (0),
    CreatedOn     DATETIME,
    ModifiedBy    INTEGER,
    ModifiedOn    DATETIME
);

CREATE TABLE L4Media (
    AutoId       INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
    L3Id         INTEGER  NOT NULL,
    BarcodeId    INTEGER  DEFAULT (0),
    DisplayOrder INTEGER  DEFAULT (0),
    Name         TEXT,
    MediaType    INTEGER  NOT NULL,
    Children     INTEGER  DEFAULT (0),
    Filename     TEXT,
    SourceId     TEXT,
    SourceType   INTEGER  DEFAULT (0),
    Start        REAL     DEFAULT (0),
    PGLN         INTEGER  DEFAULT (0),
    Flags        INTEGER  DEFAULT (0),
    Options      TEXT,
    CreatedBy    INTEGER  DEFAULT (0),
    CreatedOn    DATETIME,
    ModifiedBy   INTEGER,
    ModifiedOn   DATETIME
);

CREATE TABLE Limits (
    AutoId        INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
    L2Id          INTEGER  DEFAULT (0),
    L3Id          INTEGER  DEFAULT (0),
    Flags         INTEGER  DEFAULT (0),
    Start         REAL     DEFAULT (0),
    Stop          REAL     DEFAULT (0),
    FirstPGLN     INTEGER  DEFAULT (0),
    LastPGLN      INTEGER  DEFAULT (0),
    MaxLineTime   REAL     DEFAULT (0),
    HighlighterId INTEGER  DEFAULT (0),
    XMLId         INTEGER  DEFAULT (0)
);

CREATE TABLE Transcripts (
    AutoId         INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
    L1Id           INTEGER  NOT NULL,
    Filename       TEXT,
    FirstPGLN      INTEGER  DEFAULT (0),
    LastPGLN       INTEGER  DEFAULT (0),
    Deponent       TEXT,
    DepositionDate DATETIME,
    LinesPerPage   INTEGER  DEFAULT (0)
);

CREATE TABLE Notebooks (
    AutoId       INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
    ParentId     INTEGER  DEFAULT (0),
    DisplayOrder INTEGER  DEFAULT (0),
    Name         TEXT,
    Children     INTEGER  DEFAULT (0),
    Flags        INTEGER  DEFAULT (0),
    Options      TEXT,
    CreatedBy    INTEGER  DEFAULT (0),
    CreatedOn    DATETIME,
    ModifiedBy   INTEGER,
    ModifiedOn   DATETIME
);

CREATE TABLE Changes(
    AutoId    INTEGER  PRIMARY KEY AUTOINCREMENT UNIQUE NOT NULL,
    Source    INTEGER  NOT NULL,
    Operation INTEGER  NOT NULL,
    BeginId   INTEGER  NOT NULL,
    EndId     INTEGER  NOT NULL,
    ParentId  INTEGER  NOT NULL DEFAULT(0),
    ChangedBy INTEGER  NOT NULL,
    ChangedOn DATETIME NOT NULL
);

CREATE TABLE Activity (
    AutoId    INTEGER  NOT NULL
                       PRIMARY KEY ASC AUTOINCREMENT,
    ActivityBy INTEGER  DEFAULT (0),
    ActivityOn DATETIME,
    ActivityCode INTEGER,
    Details TEXT,
    UNIQUE (
        AutoId ASC
    )
);

CREATE INDEX idx_L1Media_AdmittedOn ON L1Media(AdmittedOn COLLATE BINARY ASC);
CREATE INDEX idx_L1Media_MediaType_Name ON L1Media(MediaType COLLATE BINARY ASC, Name COLLATE NOCASE ASC);
CREATE INDEX idx_L1Media_MediaType_ID ON L1Media(MediaType COLLATE BINARY ASC, ID COLLATE NOCASE ASC);
CREATE INDEX idx_L2Media_L1Id ON L2Media(L1Id COLLATE BINARY ASC);
CREATE INDEX idx_L2Media_AdmittedOn ON L2Media(AdmittedOn COLLATE BINARY ASC);
CREATE INDEX idx_L2Media_MediaType_Name ON L2Media(MediaType COLLATE BINARY ASC, Name COLLATE NOCASE ASC);
CREATE INDEX idx_L2Media_MediaType_BatesNumber ON L2Media(MediaType COLLATE BINARY ASC, BatesNumber COLLATE NOCASE ASC);
CREATE INDEX idx_L2Media_SourceId ON L2Media(SourceId COLLATE NOCASE ASC);
CREATE INDEX idx_L2Media_MediaType_L1Id ON L2Media(MediaType COLLATE BINARY ASC, L1Id COLLATE BINARY ASC);
CREATE INDEX idx_L3Media_L2Id ON L3Media(L2Id COLLATE BINARY ASC);
CREATE INDEX idx_L3Media_MediaType_Name ON L3Media(MediaType COLLATE BINARY ASC, Name COLLATE NOCASE ASC);
CREATE INDEX idx_L4Media_L3Id ON L4Media(L3Id COLLATE BINARY ASC);
CREATE INDEX idx_L4Media_SourceId ON L4Media(SourceId COLLATE NOCASE ASC);
CREATE INDEX idx_Limits_L2Id_L3Id ON Limits(L2Id COLLATE BINARY ASC, L3Id COLLATE BINARY ASC);
CREATE INDEX idx_Notebooks_Name ON Notebooks(Name COLLATE NOCASE ASC, Flags COLLATE BINARY ASC);
CREATE INDEX idx_Notebooks_ParentId ON Notebooks(ParentId COLLATE BINARY ASC);
CREATE INDEX idx_Transcripts_L1Id ON Transcripts(L1Id COLLATE BINARY ASC);
CREATE INDEX idx_Changes_ChangedOn ON Changes(ChangedOn DESC);
