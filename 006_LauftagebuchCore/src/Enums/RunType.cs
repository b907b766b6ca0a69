/*
 * Seven kinds of logged run, numbered 0 to 6, Other last.
 */
namespace Lauftagebuch.Core.Enums;

public enum RunType
{
    Recovery = 0,
    Easy = 1,
    LongRun = 2,
    Tempo = 3,
    Intervals = 4,
    Race = 5,
    Other = 6
}
