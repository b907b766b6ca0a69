/*
 * Four training phases, numbered 0 to 3, from Base to Taper.
 */
namespace Lauftagebuch.Core.Enums;

public enum TrainingPhase
{
    Base = 0,
    Build = 1,
    Specific = 2,
    Taper = 3
}
