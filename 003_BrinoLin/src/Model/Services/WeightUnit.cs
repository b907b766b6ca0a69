using MvvmCross;

namespace BrinoLin.Model.Services
{
    /// <summary>
    /// Declaration order fixes each member's underlying value, starting at zero.
    /// </summary>
    public enum WeightUnit
    {
        System,   // Usa la configuración del sistema
        Kilograms, // Kilogramos (kg)
        Pounds,    // Libras (lb)
        Stones    // Stones and Pounds (st lb)
    }
}
