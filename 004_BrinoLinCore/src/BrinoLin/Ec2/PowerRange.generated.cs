namespace BrinoLin.Ec2
{
    /// <summary>
    /// ANT+ FE-C Power Range; raw device-reported limits for target power in watts.
    /// </summary>
    public sealed record PowerRange(int Min, int Max, int Increment);
}
