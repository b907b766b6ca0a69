/*
 * Copies a Profile's points once into position-sorted parallel arrays, then answers height,
 * gradient and coordinate queries by binary search instead of sorting on every call as Profile
 * does. The arrays are a snapshot, so points added to or changed in the Profile later are not seen
 * until a new lookup is built. Missing coordinates are stored as 0, and HeightFactor is never
 * applied to heights.
 */
using System;
using System.Linq;

namespace BrinoLin.Model;

public sealed class ProfileLookup
{
    /* fast-path: reference to original Profile (optional, e.g. HeightFactor handling) */
    private readonly Profile profile;

    /* parallel, sorted arrays - SoA layout keeps cache lines tight */
    private readonly decimal[] positions;
    private readonly decimal[] heights;
    private readonly decimal[] latitudes;
    private readonly decimal[] longitudes;

    public ProfileLookup(Profile profile)
    {
        this.profile = profile;

        var sorted = profile.ProfilePoints
                            .OrderBy(p => p.Position)
                            .ToArray();

        positions = sorted.Select(p => p.Position).ToArray();
        heights = sorted.Select(p => p.Height).ToArray();
        latitudes = sorted.Select(p => p.Latitude ?? 0).ToArray();
        longitudes = sorted.Select(p => p.Longitude ?? 0).ToArray();
    }

    public Profile Profile => profile;
    public decimal Length => positions.Length == 0 ? 0 : positions[^1];

    #region lookups (one place, no Linq)
    /* --------------------------------------------------------------------- */
    public decimal HeightAt(decimal position)
    {
        if (positions.Length == 0) return 0;
        if (position >= positions[^1]) return heights[^1];

        int i = FirstIndexAtOrAfter(position);
        if (positions[i] == position) return heights[i];          // exact match
        // Before the first point, the first segment is extended backwards, as in Profile.HeightAt.
        // With a single point lying after position, the result is 0.
        if (i == 0)
        {
            if (positions.Length < 2) return 0;
            i = 1;
        }
        return                                             // interpolate
            heights[i] - (heights[i] - heights[i - 1]) *
            ((positions[i] - position) / (positions[i] - positions[i - 1]));
    }

    /// <summary>
    /// Uses the same 15-unit window and percent grade as Profile.Steigung, computed on the
    /// snapshot.
    /// </summary>
    public decimal Steigung(decimal position)
    {
        if (profile.ProfileType != BrinoLin.Selections.ProfileType.Topographic) return 0;
        decimal start = Math.Max(0, position - 15);
        decimal end = Math.Min(Length, position + 15);
        if (end <= start) return 0;
        return ((HeightAt(end) - HeightAt(start)) / (end - start)) * 100;
    }

    public (decimal lat, decimal lon) GetLatLonFromPosition(decimal position)
    {
        if (positions.Length == 0) return (0, 0);

        int i = FirstIndexAtOrAfter(position);
        if (i == positions.Length)
            return (latitudes[^1], longitudes[^1]);

        if (positions[i] == position)                       // exact
            return (latitudes[i], longitudes[i]);

        if (i == 0)                                        // before first point
            return (latitudes[0], longitudes[0]);

        // interpolate between i-1 and i
        decimal ratio = (position - positions[i - 1]) / (positions[i] - positions[i - 1]);
        decimal lat = latitudes[i - 1] + ratio * (latitudes[i] - latitudes[i - 1]);
        decimal lon = longitudes[i - 1] + ratio * (longitudes[i] - longitudes[i - 1]);
        return (lat, lon);
    }

    /* first array index whose position ≥ target (binary search) ------------ */
    private int FirstIndexAtOrAfter(decimal position)
    {
        int lo = 0, hi = positions.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (positions[mid] < position) lo = mid + 1;
            else hi = mid;
        }
        return lo; // == Length if none is >= target
    }
    #endregion
}
