/*
 * Declares one calculation: a tip amount from a subtotal and an integer generosity.
 */
using System.Diagnostics.CodeAnalysis;

namespace BrinoLin.Core.Services
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public interface ICalculationService
    {
        double TipAmount(double subTotal, int generosity);
    }
}
