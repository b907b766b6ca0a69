namespace BrinoLin.Core.Services
{
    public class CalculationService : ICalculationService
    {
        /// <summary>
        /// generosity ist der Prozentsatz von subTotal.
        /// </summary>
        public double TipAmount(double subTotal, int generosity) => subTotal * generosity / 100.0;
    }
}
