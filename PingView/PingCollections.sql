-- Schema of the SQL collection repository (SQLRepository, PingCollectionDataContext) for MariaDB or MySQL.
-- The context maps table "dbo.Collections", so the database is named dbo.
-- Create it with: mariadb < PingView/PingCollections.sql
CREATE DATABASE IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo.Collections (
    Guid varchar(50) NOT NULL PRIMARY KEY,
    IPAddress varchar(50) NOT NULL,
    EntryDate datetime NOT NULL,
    Collection longblob NULL
);
