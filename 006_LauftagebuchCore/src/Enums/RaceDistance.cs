/*
 * Four race distances, from 6 km to marathon, numbered 0 to 3.
 */
namespace Lauftagebuch.Core.Enums;

public enum RaceDistance
{
    Km6 = 0,
    Km10 = 1,
    HalfMarathon = 2,
    Marathon = 3
}
