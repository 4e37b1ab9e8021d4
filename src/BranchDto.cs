/*
 * Branch record pairing a numeric id with an optional name.
 */
namespace MobApp
{
    public class BranchDto
    {
        public int BranchId { get; set; }

        public string? BranchName { get; set; }
    }
}
