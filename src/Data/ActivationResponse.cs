/*
 * Holds the client credentials plus the machine and machine-user identifiers returned after
 * activation.
 */
namespace VelvaBex.Data
{
    public class ActivationResponse
    {
        public string clientId { get; set; }
        public string clientSecret { get; set; }
        public string machineId { get; set; } 
        public string machineUserId { get; set; }
    }
}
