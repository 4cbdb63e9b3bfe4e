/*
 * Returns only the machine user identifier assigned to a newly registered user.
 */
namespace VelvaBex.Data
{
    public class RegisterNewUserResponse
    {
        public string machineUserId { get; set; }
    }
}
