/*
 * Grouping choices for trainings: none, by month, or by type.
 */
namespace BrinoLin.Core.ViewModels;

public enum TrainingGroupMode
{
    None,
    Month,
    Type
}
