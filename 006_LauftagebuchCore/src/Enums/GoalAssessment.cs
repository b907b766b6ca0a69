/*
 * Four goal ratings, ordered Realistic to NotRecommended, numbered 0 to 3.
 */
namespace Lauftagebuch.Core.Enums;

public enum GoalAssessment
{
    Realistic = 0,
    Ambitious = 1,
    VeryAmbitious = 2,
    NotRecommended = 3
}
