/*
 * UpdateDeviceRequest itself has no instance members. The body is RootUpdateDeviceRequest, which
 * wraps a System object describing the agent version, machine, operating system and hardware.
 */
namespace VelvaBex.Data
{
    public class UpdateDeviceRequest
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

        /// <summary>
        /// Serialize this nested class, not the outer one, to get a body with a system property.
        /// </summary>
        public class RootUpdateDeviceRequest
        {
            public UpdateDeviceRequest.System system { get; set; }
        }
    }
}
