/*
 * Holds the outcome of a workout import: its name, profile points, profile type and warnings. Both
 * lists start empty rather than null.
 */
using BrinoLin.Selections;
using System.Collections.Generic;

namespace BrinoLin.Model.Services;

public sealed class WorkoutImportResult
{
    public string Name { get; init; }

    public bool IsRelative { get; init; }

    /// <summary>
    /// PowbrinoLinled applies when the importer sets no type.
    /// </summary>
    public ProfileType ProfileType { get; init; } = ProfileType.PowbrinoLinled;

    public List<ProfilePoint> Points { get; init; } = [];

    public List<string> Warnings { get; init; } = [];
}
