/*
 * Wraps a single status string, the only PascalCase property among these data classes.
 */
namespace VelvaBex.Data
{
    public class UsersyncResponse
    {
        public string ResponseStatus { get; set; }
    }
}
