/// <summary>
/// Exposes one fixed string constant, Sha, for use elsewhere in the program.
/// </summary>
internal static class GitInfo
{
    public const string Sha = "88fbd52";
}
