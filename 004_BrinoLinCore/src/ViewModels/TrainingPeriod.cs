/*
 * Time ranges for selecting trainings, from all to a custom range.
 */
namespace BrinoLin.Core.ViewModels;

public enum TrainingPeriod
{
    All,
    Week,
    Month,
    Last30Days,
    Year,
    Custom
}
