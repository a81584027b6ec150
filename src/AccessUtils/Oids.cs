// Ids of the fixed rows this server knows: command types, the device type of cards it records,
// and the department, city, country, nationality, employee and device it gives records it cannot place.
namespace AccessUtils
{
    /// <summary>
    /// Every value is a GUID text in the lowercase, hyphenated 36-character form that
    /// Guid.ToString() gives, the same form Queries.NewId writes. That lets these values be
    /// compared as text with ids read from the database.
    /// </summary>
    public class Oids
    {
        /// <summary>
        /// Being const, each value is compiled into every assembly that uses it, so a change
        /// reaches that assembly only when it is rebuilt. A changed value also no longer matches
        /// the row already stored under the old id.
        /// </summary>
        public const string oidCommandsConnect = "b8e30ff5-0aab-4bea-91e3-01af72e564ba";
        public const string oidCommandsDeleteAdministrators = "8688a2b8-9108-4461-905f-1e611cc96313";
        public const string oidCommandsDeleteEvents = "d16a4dc6-bdbf-4ad4-8e19-27c5a18afc25";
        public const string oidCommandsDeleteMovements = "87297b21-a435-450b-b822-e6669eb210dd";
        public const string oidCommandsDeleteMulticard = "2e29f292-bfc6-42c6-952a-d11f29f781ae";
        public const string oidCommandsDeleteUsers = "7a78cab5-75be-47f6-bf4d-bce413cd1582";
        public const string oidCommandsDisconnect = "974a55e1-b7dc-4ecb-9ead-6c91d8ff7fcd";
        public const string oidCommandsEnrollUsers = "5cf662ff-bc4c-470a-9fc1-b3948ed7d38f";
        public const string oidCommandsGetMovements = "ef631e51-1d10-4f40-a769-b1e0ca5568c0";
        public const string oidCommandsGetStatus = "5a35e159-9bfb-42cf-a6c1-0ed0e7b0444a";
        public const string oidCommandsGetUsers = "5d9f97d7-2cf3-4d26-819b-5fc439d9195f";
        public const string oidCommandsGrantAccess = "da5f90c3-849e-4c5e-9e92-e52d8165e17c";
        public const string oidCommandsReadCard = "b6f5ef7b-3268-4a2a-b71e-f939baf4d9c9";
        public const string oidCommandsReadConfig = "1f76e9cc-5968-45dd-a927-4baf63421204";
        public const string oidCommandsReadSystemInfo = "99c9a492-d97b-42d3-8fe1-89923c245576";
        public const string oidCommandsSendUser = "d432fb3f-44a0-4d94-95a9-e9956ca1a935";
        public const string oidCommandsSetAccessTime = "d4b4d7cc-8df8-4d59-8ce2-551593daa664";
        public const string oidCommandsSetClockTime = "be4ab6a6-eb2f-4173-b97d-71cc88157db3";
        public const string oidCommandsSetDeviceSchedule = "29d5e54c-549d-44c2-98a5-2b468a0f01fd";
        public const string oidCommandsSetEvents = "df1df272-a4eb-42d8-8ae2-fbcb51d27914";
        public const string oidCommandsSetInbioData = "d28f2ca6-b3d9-45fe-b570-c893829e5f07";
        public const string oidCommandsSetMulticard = "73614c55-6b44-4457-a7e8-127b395cee92";
        public const string oidCommandsSetParameters = "88caf3b0-1af5-493c-a33c-89bfb0e32297";
        public const string oidCommandsSetSchedule = "b4e817ed-5100-4a9c-8c30-39aaf9bd1318";
        public const string oidCommandsSetSystemInfo = "f6bd0612-56de-4dd3-a987-6c2b723434f6";
        public const string oidCommandsSetUserSchedule = "d75e31de-d8ab-4b9d-8ac1-3a5000b08666";
        public const string oidCommandsRestart = "c926f59a-aaaf-4ba8-a768-3eb6b16e4ca0";

        public const string oidDevicesTypeZKBio = "c40a002a-f477-4cfe-93bc-dc803e41ffcb";
        /// <summary>
        /// Nothing here creates these rows. A database without the row for one of these ids leaves
        /// whatever refers to it pointing at nothing.
        /// </summary>
        public const string oidDepartment = "45bddbc3-7f2f-4224-b195-69310d4785f5";
        public const string oidCity = "df3d16dd-8d14-45e7-b1de-36f90a8794d4";
        public const string oidCountry = "b76f4d55-305b-426f-93ff-1b2c98cf4ad6";
        public const string oidNationality = "6a02383e-a073-479b-89bb-83edb80ea861";
        public const string oidEmployee = "2bc0d27a-e902-48df-9a60-415808cd5192";
        public const string oidDevices = "bde146d9-6f4d-4c74-abd6-bde4de069a91";
    }
}
