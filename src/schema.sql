-- The push server's database; SQLite and SQL Server both run this file.
-- Ids are GUID strings; dates are written 'yyyy-MM-dd HH:mm:ss'.

-- the terminals, entered by the operator
CREATE TABLE Devices (
    idDevices NVARCHAR(36) NOT NULL PRIMARY KEY,
    serialNumber NVARCHAR(50) NOT NULL,
    name NVARCHAR(100) NULL,
    ip NVARCHAR(50) NULL,
    pushVersion NVARCHAR(20) NULL,
    deviceTimeZone INT NOT NULL DEFAULT 0,
    updatedAt DATETIME NULL,
    isTimeDevice BIT NOT NULL DEFAULT 1,
    isAccessDevice BIT NOT NULL DEFAULT 0
);

CREATE TABLE Employees (
    idEmployees NVARCHAR(36) NOT NULL PRIMARY KEY,
    number INT NOT NULL,
    name NVARCHAR(100) NULL,
    devicename NVARCHAR(100) NULL,
    password NVARCHAR(50) NULL,
    birthDate DATETIME NULL,
    idDepartment NVARCHAR(36) NULL,
    idCity NVARCHAR(36) NULL,
    idCountry NVARCHAR(36) NULL,
    idNationality NVARCHAR(36) NULL
);

CREATE TABLE RfidCards (
    idRfidCards NVARCHAR(36) NOT NULL PRIMARY KEY,
    idEmployees NVARCHAR(36) NOT NULL,
    number NVARCHAR(50) NOT NULL,
    active BIT NOT NULL DEFAULT 1,
    idDevicesType NVARCHAR(36) NULL
);

-- which employees are on which device, with what they have there
CREATE TABLE EmployeesGPRS (
    idEmployees NVARCHAR(36) NOT NULL,
    idDevices NVARCHAR(36) NOT NULL,
    accessFlags INT NOT NULL,
    isAdmin INT NOT NULL,
    havePass INT NOT NULL,
    haveCard INT NOT NULL,
    haveFinger INT NOT NULL,
    haveFace INT NOT NULL,
    havePalm INT NOT NULL,
    active INT NOT NULL,
    number INT NOT NULL,
    PRIMARY KEY (idEmployees, idDevices)
);

CREATE TABLE FingerPrints (
    idFingerPrints NVARCHAR(36) NOT NULL PRIMARY KEY,
    idEmployees NVARCHAR(36) NOT NULL,
    [index] INT NOT NULL,
    template NTEXT NOT NULL,
    valid BIT NOT NULL,
    idTemplateType NVARCHAR(36) NULL
);

CREATE TABLE Faces (
    idFaces NVARCHAR(36) NOT NULL PRIMARY KEY,
    idEmployees NVARCHAR(36) NOT NULL,
    [index] INT NOT NULL,
    template NTEXT NOT NULL,
    valid BIT NOT NULL
);

CREATE TABLE Palms (
    idPalms NVARCHAR(36) NOT NULL PRIMARY KEY,
    idEmployees NVARCHAR(36) NOT NULL,
    [index] INT NOT NULL,
    template NTEXT NOT NULL,
    valid BIT NOT NULL
);

-- each attendance record as the device sent it
CREATE TABLE MovimentsFromDevice (
    idMovimentsFromDevice NVARCHAR(36) NOT NULL PRIMARY KEY,
    idDevices NVARCHAR(36) NOT NULL,
    pin NVARCHAR(20) NOT NULL,
    verify NVARCHAR(10) NULL,
    status NVARCHAR(10) NULL,
    workCode NVARCHAR(20) NULL,
    date DATETIME NOT NULL
);

-- the attendance of known employees
CREATE TABLE EmployeesMoviments (
    idEmployeesMoviments NVARCHAR(36) NOT NULL PRIMARY KEY,
    idEmployees NVARCHAR(36) NOT NULL,
    date DATETIME NOT NULL,
    idDevices NVARCHAR(36) NOT NULL,
    workCode NVARCHAR(20) NULL
);

CREATE TABLE TemperatureRecords (
    idTemperatureRecords NVARCHAR(36) NOT NULL PRIMARY KEY,
    idEmployees NVARCHAR(36) NOT NULL,
    idDevices NVARCHAR(36) NOT NULL,
    date DATETIME NOT NULL,
    pin NVARCHAR(20) NULL,
    mask NVARCHAR(10) NULL,
    temperature NVARCHAR(10) NULL
);

-- commands queued by the operator (idCommandsDevicesType: one of the oidCommands ids in src/AccessUtils/Oids.cs);
-- status 0 waits, 1 is done
CREATE TABLE CommandsDevices (
    idCommandsDevices NVARCHAR(36) NOT NULL PRIMARY KEY,
    idDevices NVARCHAR(36) NOT NULL,
    idCommandsDevicesType NVARCHAR(36) NOT NULL,
    command NTEXT NULL,
    createdAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    status INT NOT NULL DEFAULT 0,
    message NVARCHAR(255) NULL,
    result NTEXT NULL,
    executedAt DATETIME NULL
);

-- raw command lines queued for older firmware
CREATE TABLE CommandsGRPS (
    idCommandsGRPS NVARCHAR(36) NOT NULL PRIMARY KEY,
    serialNumber NVARCHAR(50) NOT NULL,
    Command NTEXT NOT NULL,
    createdAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    status INT NOT NULL DEFAULT 0,
    message NVARCHAR(255) NULL,
    result NTEXT NULL,
    executedAt DATETIME NULL
);

CREATE TABLE TimeZones (
    idTimeZones NVARCHAR(36) NOT NULL PRIMARY KEY,
    number INT NOT NULL,
    name NVARCHAR(100) NULL
);

-- the time zone an employee has on a device from startDate to endDate
CREATE TABLE TimeZonesEmployeesSchedules (
    idTimeZonesEmployeesSchedules NVARCHAR(36) NOT NULL PRIMARY KEY,
    idEmployees NVARCHAR(36) NOT NULL,
    idDevices NVARCHAR(36) NOT NULL,
    idTimeZones NVARCHAR(36) NOT NULL,
    startDate DATETIME NOT NULL,
    endDate DATETIME NOT NULL
);
