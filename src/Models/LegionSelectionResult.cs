/*
 * Carries the legion number chosen in a selection, as an integer.
 */
namespace MobApp.Models;

public class LegionSelectionResult
{
    public int LegionNumber { get; set; }
}
