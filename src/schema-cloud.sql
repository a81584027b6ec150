-- The cloud database: which database serves each device. SQLite and SQL Server both run this file.

-- an account's own database (a SQL Server connection string); state 0 turns the account off
CREATE TABLE Accounts (
    Account_id INT NOT NULL PRIMARY KEY,
    name NVARCHAR(100) NULL,
    state INT NOT NULL DEFAULT 1,
    ConnectionString NVARCHAR(500) NOT NULL
);

-- Device_id: the device's serial number
CREATE TABLE Devices (
    Device_id NVARCHAR(50) NOT NULL PRIMARY KEY,
    Account_id INT NOT NULL
);
