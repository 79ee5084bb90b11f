-- Schema of the database W7CallerID.sdf (a SQLite file under the SQL Server Compact stand-in in
-- stubs/System.Data.SqlServerCe). The build runs this script into the empty template W7CallerID.md,
-- which the program copies to W7CallerID.sdf on its first start.
CREATE TABLE callers (caller_id int NOT NULL PRIMARY KEY, caller_name nvarchar(100), caller_number nvarchar(50) NOT NULL, caller_image blob, caller_blocked bit NOT NULL DEFAULT 0, caller_phonetype nvarchar(50));
CREATE TABLE logs (log_id int NOT NULL PRIMARY KEY, caller_id int NOT NULL REFERENCES callers (caller_id), log_time datetime NOT NULL, line varchar(50));
CREATE TABLE modems (name nvarchar(100) NOT NULL, port nvarchar(100) NOT NULL PRIMARY KEY, BaudRate int NOT NULL, IsActive bit NOT NULL, initString nvarchar(100), speech bit);
CREATE TABLE receivers (name nvarchar(255) NOT NULL PRIMARY KEY, port int NOT NULL, IsActive bit NOT NULL);
CREATE TABLE settings (account nvarchar(255) NOT NULL PRIMARY KEY, [key] nvarchar(50), activedate datetime NOT NULL, guid uniqueidentifier NOT NULL, hash nvarchar(5) NOT NULL);
CREATE TABLE emails (smtp nvarchar(255), [from] nvarchar(255), [to] nvarchar(255) NOT NULL PRIMARY KEY, password nvarchar(255), port int);
