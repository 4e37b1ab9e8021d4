/*
 * Carries the token, user identity fields and integer credit returned from a login.
 */
namespace MobApp.Models;

public class LoginResponse
{
    public string token { get; set; }
    public int userId { get; set; }
    public string userName { get; set; }
    public string userTitle { get; set; }
    public string userMemberCode { get; set; }
    public int userCredit { get; set; }
}
