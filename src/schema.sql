-- Alarm database for Alarm.DBManager (Evrito form: MySqlConnector to MariaDB/MySQL on port 3306).
-- Exactly the tables and columns DBManager names. Load into the database named by DBName in
-- ProviderDispatcher.xml:  mariadb alarm < schema.sql
-- DBManager passes every value as a string parameter. Flags are plain TINYINT 0/1: MySqlConnector
-- would read TINYINT(1) back as "True", which strict mode refuses when written back.

CREATE TABLE IF NOT EXISTS sonderziele (
    Telefon  VARCHAR(64)  NOT NULL PRIMARY KEY,
    RufZiel  VARCHAR(255) NULL,
    Codewort VARCHAR(255) NULL,
    Deaktiv  TINYINT      NOT NULL DEFAULT 0
) DEFAULT CHARSET = utf8mb4;

-- Shared by UpdateAtasAlarmTypeTable (AlarmId only) and UpdateAlarmtypeTable (AlarmType, Name, Sorting).
CREATE TABLE IF NOT EXISTS alarmtypen (
    AlarmId   INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    AlarmType INT          NULL UNIQUE,
    Name      VARCHAR(255) NULL,
    Sorting   INT          NULL
) DEFAULT CHARSET = utf8mb4;

-- OFFSET is a reserved word in MariaDB 10.6 and later: quote it.
CREATE TABLE IF NOT EXISTS recipient_offset_1 (
    SYS_ID   INT NOT NULL PRIMARY KEY,
    `Offset` INT NOT NULL DEFAULT 0
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE IF NOT EXISTS recipient_offset_2 (
    SYS_ID   INT NOT NULL PRIMARY KEY,
    `Offset` INT NOT NULL DEFAULT 0
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE IF NOT EXISTS do_zone (
    id   INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(255) NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE IF NOT EXISTS atas_alarm_group (
    ZoneId INT NOT NULL PRIMARY KEY
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE IF NOT EXISTS do_dect_cell (
    id        INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    base_dect VARCHAR(64)  NULL,
    base_name VARCHAR(255) NULL,
    base_mac  VARCHAR(64)  NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE IF NOT EXISTS do_room (
    id            INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    zone_id       INT          NULL,
    name          VARCHAR(255) NULL,
    one_way_audio TINYINT      NOT NULL DEFAULT 0,
    description   VARCHAR(255) NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE IF NOT EXISTS tel_notruf_whitelist (
    name     VARCHAR(64) NOT NULL PRIMARY KEY,
    disabled TINYINT     NOT NULL DEFAULT 0
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE IF NOT EXISTS do_source_dect (
    SYS_ID   INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name     VARCHAR(255) NULL,
    hardware VARCHAR(255) NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE IF NOT EXISTS tas_alarm_group (
    ZoneId   INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ZoneName VARCHAR(255) NULL,
    InAlarm  TINYINT      NOT NULL DEFAULT 0
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE IF NOT EXISTS espa_md800 (
    debug_enable TINYINT    NOT NULL PRIMARY KEY,
    debug_level  INT        NOT NULL DEFAULT 0
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE IF NOT EXISTS X_Rooms (
    `id`      INT          NOT NULL PRIMARY KEY,
    `name`    VARCHAR(255) NULL,
    `zone`    VARCHAR(255) NULL,
    `map_url` VARCHAR(255) NULL
) DEFAULT CHARSET = utf8mb4;

-- kontakte is the optional custom field (UpdateX_Nurse with m_CustomX_NurseFieldKontakte true);
-- without it the column stays NULL.
CREATE TABLE IF NOT EXISTS X_Nurse (
    `telefon`   VARCHAR(64)  NOT NULL PRIMARY KEY,
    `name`      VARCHAR(255) NULL,
    `sammelfax` VARCHAR(64)  NULL,
    `kontakte`  TEXT         NULL
) DEFAULT CHARSET = utf8mb4;

-- Listed by GetTableAsJSON when it is called with isEvrito false.
CREATE TABLE IF NOT EXISTS paragraph (
    id    INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name  VARCHAR(255) NULL,
    value TEXT         NULL
) DEFAULT CHARSET = utf8mb4;
