-- Tables of the SdlBase stand-in (SQLite). Dates are 'yyyy-MM-dd', times 'HH:mm'.
CREATE TABLE SdContacts (
    ContactID INTEGER PRIMARY KEY,
    Firstname TEXT NOT NULL DEFAULT '',
    Lastname TEXT NOT NULL DEFAULT ''
);

-- One row a room; Name is what goes on the card.
CREATE TABLE SdProducts (
    ProductID INTEGER PRIMARY KEY,
    Name TEXT NOT NULL DEFAULT ''
);

CREATE TABLE SdReservations (
    ReservationID INTEGER PRIMARY KEY,
    ContactID INTEGER NOT NULL,
    ProductID INTEGER NOT NULL,
    DateArrival DATE NOT NULL,
    DateDeparture DATE NOT NULL,
    ETA TEXT NOT NULL DEFAULT '',
    ETD TEXT NOT NULL DEFAULT '',
    StartTime TEXT NOT NULL DEFAULT '',
    EndTime TEXT NOT NULL DEFAULT '',
    KeyCardCreated INTEGER NOT NULL DEFAULT 0
);

-- One row: the lock system settings. KeyCardProvider: 0 none, 1 SALTO, 2 VINGCARD, 3 ADEL,
-- 4 MIWA, 5 HOTELTRONIX.
CREATE TABLE SdInterfaces (
    KeyCardProvider INTEGER NOT NULL DEFAULT 0,
    AllowDuplicateKeyCards INTEGER NOT NULL DEFAULT 0,
    KeyCardHostName TEXT NOT NULL DEFAULT '',
    KeyCardPortNumber INTEGER NOT NULL DEFAULT 0,
    KeyCardDeviceID INTEGER NOT NULL DEFAULT 0,
    KeyCardUserType TEXT NOT NULL DEFAULT '',
    KeyCardUserGroup TEXT NOT NULL DEFAULT ''
);

-- The first row is the active venue.
CREATE TABLE SdVenues (
    VenueID INTEGER PRIMARY KEY,
    TimeArrive TEXT,
    TimeDepart TEXT
);

-- The first row is the active user.
CREATE TABLE SdUsers (
    UserID INTEGER PRIMARY KEY,
    Lastname TEXT NOT NULL DEFAULT ''
);
