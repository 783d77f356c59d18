-- Schema of nhData.db, the app's SQLite database (embedded in the LanriRa assembly as "nhData.db").
-- Made with: sqlite3 LanriRa/src/nhData.db < LanriRa/src/nhData.sql
-- One table per class in LanriRa/src/Models/DB, named after the class; one column per
-- public property, same name, same order. CRUDdb<T> builds its INSERT and UPDATE from all public
-- properties of T, so a column missing here makes every Add/Edit of that class fail.
-- Types: Guid TEXT, DateTime DATETIME, enum INTEGER, string TEXT, bool INTEGER, int INTEGER,
-- byte[] BLOB.

-- Person.ID is an INTEGER PRIMARY KEY (the rowid): Person.Add(true) inserts NULL for it and the
-- database picks the number. AUTOINCREMENT so that the ID of a deleted user is never given again
-- (IDs travel to clients as serverID and are kept in other users' BlockList).
CREATE TABLE Person (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    serverID INTEGER,
    UserName TEXT,
    ConnectionCode TEXT,
    Sex INTEGER,
    Number TEXT,
    SignUp DATETIME,
    LastOnline DATETIME,
    userState INTEGER,
    isLogedIn INTEGER,
    Password TEXT,
    isServer INTEGER,
    BlockList TEXT
);

-- The app keeps one row (it empties the table before each Add); ID is inserted as given (0).
CREATE TABLE LastPage (
    ID INTEGER PRIMARY KEY,
    Page TEXT,
    MaxSize INTEGER,
    AutoDownload INTEGER,
    IPServer TEXT,
    PortServer INTEGER,
    userID INTEGER,
    UserName TEXT,
    Password TEXT,
    secWort TEXT,
    ConnectCode TEXT
);

-- Messages the server keeps for users; ID is the message's Guid code.
CREATE TABLE Message (
    ID TEXT PRIMARY KEY NOT NULL,
    DataCore BLOB,
    dataType INTEGER,
    fk_person_sender_id INTEGER,
    fk_person_reciever_id INTEGER,
    RecieveTime DATETIME,
    isDeliverd INTEGER,
    Changes INTEGER
);

-- A client's chat history; ID is the message's Guid code.
CREATE TABLE RecievedMessage (
    ID TEXT PRIMARY KEY NOT NULL,
    MessageType INTEGER,
    sendType INTEGER,
    mediaType INTEGER,
    deliveryType INTEGER,
    RecieveTime DATETIME,
    PriorityTransferring DATETIME,
    Message TEXT,
    fk_userReciever_rm_id INTEGER,
    Seen INTEGER
);

-- User 1 is the server's own pseudo-user: "show files" sent to it lists the server's shared files,
-- it counts as always online, and it never gets messages stored. It is found by name search
-- (isServer = 1) and shown with its name and sex (2 = Sex.Neutral). Its Password is NULL, so no
-- sign-in can match it.
INSERT INTO Person (ID, UserName, Sex, isServer, BlockList) VALUES (1, 'Server', 2, 1, '');
