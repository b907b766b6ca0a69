/*
 * Immutable planned session for one weekday, with pace and heart rate held as text.
 */
namespace Lauftagebuch.Core.Models;

using Lauftagebuch.Core.Enums;

public sealed record TrainingSession(
    DayOfWeek Day,
    SessionType Type,
    string Title,
    double Kilometers,
    string Pace,
    string HeartRate,
    string Description);
