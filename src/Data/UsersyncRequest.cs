/*
 * User sync body carrying one system object. Its nested System has the same eight fields as the
 * ActivationRequest and UpdateDeviceRequest versions but is a distinct type, so values must be
 * copied field by field.
 */
namespace VelvaBex.Data
{
    public class UsersyncRequest
    {
        public class System
        {
            public string agentVersion { get; set; }
            public string machineName { get; set; }
            public string model { get; set; }
            public string os { get; set; }
            public string osName { get; set; }
            public string osVersion { get; set; }
            public string serialNumber { get; set; }
            public string vendor { get; set; }
        }

        public System system { get; set; }
    }
}
