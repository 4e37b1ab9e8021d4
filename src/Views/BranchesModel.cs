/*
 * Branch entry with a city name; its strings start empty, not null.
 */
namespace MobApp.Views
{
    public sealed class BranchesModel
    {
        public int branchId { get; set; }
        public string branchName { get; set; } = "";
        
        public string cityName { get; set; } = "";
    }
}
