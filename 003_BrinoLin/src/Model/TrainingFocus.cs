namespace BrinoLin.Model
{
    /// <summary>
    /// Schwerpunkt eines Trainings aus der Zeit in den Pulszonen; gespeichert wird der Name.
    /// </summary>
    public enum TrainingFocus
    {
        Undefined,
        Recovering,
        Basis,
        Threshold,
        Interval,
        Mixed
    }
}
