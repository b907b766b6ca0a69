/*
 * Seven kinds of planned session, numbered 0 to 6, Rest last.
 */
namespace Lauftagebuch.Core.Enums;

public enum SessionType
{
    Recovery = 0,
    Easy = 1,
    LongRun = 2,
    Tempo = 3,
    Intervals = 4,
    RacePace = 5,
    Rest = 6
}
