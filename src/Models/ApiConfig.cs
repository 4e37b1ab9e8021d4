/*
 * Holds a settable base URL string for API configuration.
 */
namespace MobApp.Models;

public class ApiConfig
{
    public string BaseUrl { get; set; }
}
