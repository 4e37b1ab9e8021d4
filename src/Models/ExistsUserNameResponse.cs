/*
 * Carries one flag telling whether a user name already exists.
 */
namespace MobApp.Models;

public class ExistsUserNameResponse
{
    public bool existsUserName { get; set; }
}
