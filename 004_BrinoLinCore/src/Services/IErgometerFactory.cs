using BrinoLin.Ec2;
using BrinoLin.Model;

namespace BrinoLin.Core.Services;

/// <summary>
/// Erzeugt eine Ergometerverbindung und das passende Gerät aus einem
/// <see cref="AntInterfaceLauncher"/>.
/// </summary>
public interface IErgometerFactory
{
    /// <summary>
    /// Erzeugt die Ergometerverbindung und das Gerät.
    /// </summary>
    (IErgometer Ergometer, Device Device) Create(AntInterfaceLauncher launcher);
}
