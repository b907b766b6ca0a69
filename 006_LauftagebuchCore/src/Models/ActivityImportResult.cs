/*
 * Carries one import's run entries and warnings, plus an optional file name.
 */
namespace Lauftagebuch.Core.Models;

public sealed record ActivityImportResult(
    string? FileName,
    IReadOnlyList<RunEntry> Entries,
    IReadOnlyList<string> Warnings);
