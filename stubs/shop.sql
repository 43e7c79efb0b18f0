-- Stand-in for the shop platform's SQL Server database: the tables the feed module reads, on SQLite.
CREATE TABLE ISObject
(
    intIDISObject INTEGER PRIMARY KEY,
    intIDISObjectType INT,
    txtExternalID TEXT,
    txtName TEXT,
    decPrice NUMERIC,
    intAmountInStore INT,
    bitHidden INT,
    datChangedOn DATETIME
);

CREATE TABLE Discount
(
    intIDDiscount INTEGER PRIMARY KEY,
    intIDISObject INT NULL,
    bitAction INT,
    datValidFrom DATETIME,
    datValidTo DATETIME,
    datChangedOn DATETIME
);

CREATE TABLE SVRGarbage
(
    txtName TEXT PRIMARY KEY,
    txtValue TEXT
);
