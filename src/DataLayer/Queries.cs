/*
 * Holds one method per SQL statement, grouped by table, each passing its text and name/value pairs
 * to a single DataLayer. Rows it creates get their primary key from NewId rather than from the
 * database. insertEmployeesGPRS and UpdateCommand fall back to a second statement only when their
 * UPDATE changes zero rows. GetCommands trims its result in memory after the query. Each DataLayer
 * call opens its own connection, so the statements of one method do not share a transaction.
 */
using System;
using System.Data;

namespace DataLayer
{
    // The statements the push server runs; each returns null (a table) or -1 (a count) when it fails.
    public class Queries
    {
        /// <summary>
        /// Shared by every method, and holds no connection between calls.
        /// </summary>
        private DataLayer _dal;

        public Queries(DataLayer dal)
        {
            _dal = dal;
        }

        /// <summary>
        /// Gives a lowercase, hyphenated 36-character GUID text, the same form as the Oids
        /// constants, so ids made here and those fixed ids compare alike.
        /// </summary>
        private static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        #region DEVICES

        public DataTable GetDevicesBySerialNumber(string serialNumber)
        {
            // An unknown serial number gives an empty table, not null, so callers must check
            // Rows.Count as well as null.
            return _dal.GetDataTable("SELECT * FROM Devices WHERE serialNumber = @serialNumber", "@serialNumber", serialNumber);
        }

        public int UpdateDeviceInformation(string serialNumber, string ip, string pushVersion)
        {
            // Gives 0 when no device has this serial number, and -1 only when the statement fails.
            return _dal.ExecuteNonQuery("UPDATE Devices SET ip = @ip, pushVersion = @pushVersion WHERE serialNumber = @serialNumber",
                "@ip", ip, "@pushVersion", pushVersion, "@serialNumber", serialNumber);
        }

        public int UpdateDevicesUpdateAt(string serialNumber)
        {
            // Stores DateTime.Now, the server's local time rather than UTC.
            return _dal.ExecuteNonQuery("UPDATE Devices SET updatedAt = @updatedAt WHERE serialNumber = @serialNumber",
                "@updatedAt", DateTime.Now, "@serialNumber", serialNumber);
        }

        #endregion

        #region EMPLOYEES

        // the push server always passes false as the second value
        public DataTable GetEmployeeFromNumber(string number, bool option)
        {
            // Matches the number as text, since @number is bound from a string.
            return _dal.GetDataTable("SELECT * FROM Employees WHERE number = @number", "@number", number);
        }

        // inserts (insert true) or updates the employee idEmployees; the new id, or "-1" when it fails
        public string AddOrUpdateEmployee(int number, string name, int value3, DateTime birthDate, string idDepartment, string text6, string text7,
            DateTime date8, string idCity, string text10, string idCountry, DateTime date12, string idNationality, string text14, string text15,
            string text16, string idCity2, string idCountry2, string text19, string text20, string text21, string text22, string text23,
            string text24, string photo, string text26, string text27, string text28, string text29, string text30, bool flag31,
            string text32, string idEmployees, bool insert, string text35, string deviceName, bool flag37, DateTime date38, bool flag39, bool flag40)
        {
            // The UPDATE is the default. With insert true, the idEmployees passed in is replaced
            // by a fresh id and the INSERT is used instead.
            string sql = "UPDATE Employees SET number = @number, name = @name, devicename = @devicename, birthDate = @birthDate, idDepartment = @idDepartment, " +
                "idCity = @idCity, idCountry = @idCountry, idNationality = @idNationality WHERE idEmployees = @idEmployees";
            if (insert)
            {
                idEmployees = NewId();
                sql = "INSERT INTO Employees (idEmployees, number, name, devicename, birthDate, idDepartment, idCity, idCountry, idNationality) " +
                    "VALUES (@idEmployees, @number, @name, @devicename, @birthDate, @idDepartment, @idCity, @idCountry, @idNationality)";
            }
            int rows = _dal.ExecuteNonQuery(sql, "@idEmployees", idEmployees, "@number", number, "@name", name, "@devicename", deviceName,
                "@birthDate", birthDate, "@idDepartment", idDepartment, "@idCity", idCity, "@idCountry", idCountry, "@idNationality", idNationality);
            // "-1" covers both a failed statement (-1) and an UPDATE whose idEmployees matches no
            // row (0). For example, an insert that adds one row returns the new id, while an
            // update of an unknown id returns "-1".
            return rows > 0 ? idEmployees : "-1";
        }

        public int UpdateUserPassword(string idEmployees, string password)
        {
            return _dal.ExecuteNonQuery("UPDATE Employees SET password = @password WHERE idEmployees = @idEmployees",
                "@password", password, "@idEmployees", idEmployees);
        }

        // one row per employee and device
        public int insertEmployeesGPRS(string idEmployees, string idDevices, int accessFlags, int isAdmin, int havePass, int haveCard,
            int haveFinger, int haveFace, int havePalm, int active, int number)
        {
            // Both statements below take their values from this one array. The parameters are
            // bound by name, so the INSERT, which names all eleven, and the UPDATE, which uses
            // them in another order, both read it correctly.
            object[] values = { "@idEmployees", idEmployees, "@idDevices", idDevices, "@accessFlags", accessFlags, "@isAdmin", isAdmin,
                "@havePass", havePass, "@haveCard", haveCard, "@haveFinger", haveFinger, "@haveFace", haveFace, "@havePalm", havePalm,
                "@active", active, "@number", number };
            int rows = _dal.ExecuteNonQuery("UPDATE EmployeesGPRS SET accessFlags = @accessFlags, isAdmin = @isAdmin, havePass = @havePass, " +
                "haveCard = @haveCard, haveFinger = @haveFinger, haveFace = @haveFace, havePalm = @havePalm, active = @active, number = @number " +
                "WHERE idEmployees = @idEmployees AND idDevices = @idDevices", values);
            // A positive count or a failure (-1) both return here, so a failed UPDATE never tries
            // the INSERT. Only 0, meaning no row yet for this employee and device, goes on. On a
            // first enrolment, the UPDATE gives 0 and the INSERT gives 1.
            if (rows != 0)
                return rows;
            return _dal.ExecuteNonQuery("INSERT INTO EmployeesGPRS (idEmployees, idDevices, accessFlags, isAdmin, havePass, haveCard, haveFinger, " +
                "haveFace, havePalm, active, number) VALUES (@idEmployees, @idDevices, @accessFlags, @isAdmin, @havePass, @haveCard, @haveFinger, " +
                "@haveFace, @havePalm, @active, @number)", values);
        }

        #endregion

        #region CARDS

        // active cards first
        public DataTable GetEmployeeRfidCard(string idEmployees)
        {
            // active DESC puts true (1) before false (0), so the first row is an active card
            // whenever the employee has one.
            return _dal.GetDataTable("SELECT * FROM RfidCards WHERE idEmployees = @idEmployees ORDER BY active DESC", "@idEmployees", idEmployees);
        }

        public int UpdateEmployeeRfidCard(string idRfidCards, string number)
        {
            return _dal.ExecuteNonQuery("UPDATE RfidCards SET number = @number WHERE idRfidCards = @idRfidCards",
                "@number", number, "@idRfidCards", idRfidCards);
        }

        public int AddRfidCard(string idEmployees, int employeeNumber, string number, bool active, string idDevicesType, string text6,
            double value7, int value8, string text9)
        {
            // Each card row gets a new id, so adding the same number twice makes two rows.
            return _dal.ExecuteNonQuery("INSERT INTO RfidCards (idRfidCards, idEmployees, number, active, idDevicesType) " +
                "VALUES (@idRfidCards, @idEmployees, @number, @active, @idDevicesType)",
                "@idRfidCards", NewId(), "@idEmployees", idEmployees, "@number", number, "@active", active, "@idDevicesType", idDevicesType);
        }

        #endregion

        #region BIOMETRICS

        // index -1: all of the employee's
        private DataTable GetTemplates(string table, string idEmployees, int index)
        {
            // The table name is joined into the text, and the three public getters pass
            // "FingerPrints", "Faces" or "Palms". With index -1 the first condition holds for
            // every row, so all templates come back in ascending index order. With index 3, only
            // rows with index 3 are returned. [index] is bracketed because INDEX is an SQL
            // keyword.
            return _dal.GetDataTable("SELECT * FROM " + table + " WHERE idEmployees = @idEmployees AND (@index = -1 OR [index] = @index) ORDER BY [index]",
                "@idEmployees", idEmployees, "@index", index);
        }

        private int AddTemplate(string table, string idEmployees, int index, string template, bool valid)
        {
            // The key column is named "id" plus the table, so "Faces" writes idFaces and "Palms"
            // writes idPalms. Any table passed here must have its key named that way.
            return _dal.ExecuteNonQuery("INSERT INTO " + table + " (id" + table + ", idEmployees, [index], template, valid) " +
                "VALUES (@id, @idEmployees, @index, @template, @valid)",
                "@id", NewId(), "@idEmployees", idEmployees, "@index", index, "@template", template, "@valid", valid);
        }

        public DataTable GetEmployeeFingerPrint(string idEmployees, int index)
        {
            return GetTemplates("FingerPrints", idEmployees, index);
        }

        public int AddFingerPrint(string idEmployees, int index, string template, bool valid, int value5, string idTemplateType, byte[] image)
        {
            // Written out instead of through AddTemplate because this table also stores
            // idTemplateType, which AddTemplate has no column for.
            return _dal.ExecuteNonQuery("INSERT INTO FingerPrints (idFingerPrints, idEmployees, [index], template, valid, idTemplateType) " +
                "VALUES (@id, @idEmployees, @index, @template, @valid, @idTemplateType)", "@id", NewId(), "@idEmployees", idEmployees,
                "@index", index, "@template", template, "@valid", valid, "@idTemplateType", idTemplateType);
        }

        public DataTable GetUserFace(string idEmployees, int index)
        {
            return GetTemplates("Faces", idEmployees, index);
        }

        public int AddFace(string idEmployees, int index, string template, bool valid)
        {
            return AddTemplate("Faces", idEmployees, index, template, valid);
        }

        public DataTable GetUserPalm(string idEmployees, int index)
        {
            return GetTemplates("Palms", idEmployees, index);
        }

        public int AddPalm(string idEmployees, int index, string template, bool valid)
        {
            return AddTemplate("Palms", idEmployees, index, template, valid);
        }

        #endregion

        #region MOVIMENTS

        // the record as the device sent it
        public int AddMovimentsFromDevice(string idDevices, string pin, string verify, string status, string workCode, DateTime date,
            string text7, string text8, string text9, int value10)
        {
            // The pin is stored as the device sent it, without looking up an employee.
            return _dal.ExecuteNonQuery("INSERT INTO MovimentsFromDevice (idMovimentsFromDevice, idDevices, pin, verify, status, workCode, date) " +
                "VALUES (@id, @idDevices, @pin, @verify, @status, @workCode, @date)", "@id", NewId(), "@idDevices", idDevices, "@pin", pin,
                "@verify", verify, "@status", status, "@workCode", workCode, "@date", date);
        }

        public DataTable GetUserMoviment(string idEmployees, DateTime date)
        {
            // Matches the exact timestamp only. An empty table means the employee has no movement
            // at that moment.
            return _dal.GetDataTable("SELECT * FROM EmployeesMoviments WHERE idEmployees = @idEmployees AND date = @date",
                "@idEmployees", idEmployees, "@date", date);
        }

        // 0 when stored
        public int insertEmployeesMoviment(string idEmployees, DateTime date, string idDevices, string workCode)
        {
            int rows = _dal.ExecuteNonQuery("INSERT INTO EmployeesMoviments (idEmployeesMoviments, idEmployees, date, idDevices, workCode) " +
                "VALUES (@id, @idEmployees, @date, @idDevices, @workCode)", "@id", NewId(), "@idEmployees", idEmployees, "@date", date,
                "@idDevices", idDevices, "@workCode", workCode);
            // Unlike the other Add methods, which return the row count, this gives 0 for the one
            // inserted row, and -1 both on failure and for any other count.
            return rows == 1 ? 0 : -1;
        }

        public DataTable CheckDuplicateTemperatureRecord(DateTime date)
        {
            // Matches on the date alone, whatever the employee or device.
            return _dal.GetDataTable("SELECT * FROM TemperatureRecords WHERE date = @date", "@date", date);
        }

        public int AddTemperatureRecord(string idEmployees, string idDevices, DateTime date, string pin, string mask, string temperature)
        {
            return _dal.ExecuteNonQuery("INSERT INTO TemperatureRecords (idTemperatureRecords, idEmployees, idDevices, date, pin, mask, temperature) " +
                "VALUES (@id, @idEmployees, @idDevices, @date, @pin, @mask, @temperature)", "@id", NewId(), "@idEmployees", idEmployees,
                "@idDevices", idDevices, "@date", date, "@pin", pin, "@mask", mask, "@temperature", temperature);
        }

        #endregion

        #region COMMANDS

        // the device's commands not executed (executed false) or done, oldest first, at most maxCommands; the push server leaves the other filters empty
        public DataTable GetCommands(int maxCommands, DateTime dateFrom, DateTime dateTo, string filter4, string filter5, bool executed, string serialNumber)
        {
            // Devices is joined to reach the commands by serial number rather than by idDevices.
            // executed true reads status 1, and false reads status 0.
            DataTable table = _dal.GetDataTable("SELECT c.* FROM CommandsDevices c, Devices d WHERE c.idDevices = d.idDevices " +
                "AND d.serialNumber = @serialNumber AND c.status = @status ORDER BY c.createdAt", "@serialNumber", serialNumber, "@status", executed ? 1 : 0);
            // Removing at index maxCommands repeatedly keeps the first, oldest rows. For 5 rows
            // and a limit of 3, index 3 is removed twice, leaving rows 0 to 2, and a limit of 0
            // empties the table. maxCommands must not be negative, or RemoveAt receives a negative
            // index and throws.
            while (table != null && table.Rows.Count > maxCommands)
            {
                table.Rows.RemoveAt(maxCommands);
            }
            return table;
        }

        // id is a queued command's, or an older-firmware line's
        public int UpdateCommand(string id, int status, string message, string result)
        {
            // Both UPDATEs share this array, and executedAt is the server's local time when this
            // method runs.
            object[] values = { "@status", status, "@message", message, "@result", result, "@executedAt", DateTime.Now, "@id", id };
            int rows = _dal.ExecuteNonQuery("UPDATE CommandsDevices SET status = @status, message = @message, result = @result, executedAt = @executedAt " +
                "WHERE idCommandsDevices = @id", values);
            // As in insertEmployeesGPRS, a failure (-1) also returns here, so CommandsGRPS is
            // tried only when no CommandsDevices row has this id.
            if (rows != 0)
                return rows;
            return _dal.ExecuteNonQuery("UPDATE CommandsGRPS SET status = @status, message = @message, result = @result, executedAt = @executedAt " +
                "WHERE idCommandsGRPS = @id", values);
        }

        public DataTable getCommandsToExecute(string serialNumber)
        {
            // Returns every pending row, oldest first, with no limit on the count.
            return _dal.GetDataTable("SELECT * FROM CommandsGRPS WHERE serialNumber = @serialNumber AND status = 0 ORDER BY createdAt",
                "@serialNumber", serialNumber);
        }

        #endregion

        #region TIME ZONES

        public DataTable GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(string idEmployees, DateTime date, string idDevices)
        {
            // Both ends of the range are inclusive, so a schedule starting or ending exactly at
            // date still matches.
            return _dal.GetDataTable("SELECT * FROM TimeZonesEmployeesSchedules WHERE idEmployees = @idEmployees AND idDevices = @idDevices " +
                "AND startDate <= @date AND endDate >= @date", "@idEmployees", idEmployees, "@idDevices", idDevices, "@date", date);
        }

        public DataTable GetTimeZones(string idTimeZones)
        {
            return _dal.GetDataTable("SELECT * FROM TimeZones WHERE idTimeZones = @idTimeZones", "@idTimeZones", idTimeZones);
        }

        #endregion
    }
}
