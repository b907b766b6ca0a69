/*
 * Immutable plan week with its number, start date, phase, kilometre target, recovery flag and
 * sessions.
 */
using Lauftagebuch.Core.Enums;

namespace Lauftagebuch.Core.Models;

public sealed record TrainingWeek(
    int Number,
    DateOnly StartDate,
    TrainingPhase Phase,
    double TargetKilometers,
    bool RecoveryWeek,
    IReadOnlyList<TrainingSession> Sessions);
