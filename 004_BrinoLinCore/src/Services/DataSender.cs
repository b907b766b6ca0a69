using BrinoLin.Core.Model;

namespace BrinoLin.Core.Services;

/// <summary>
/// Reicht Messwerte vom Ergometer oder vom Simulator an das Trainings- und das
/// Erholungspuls-Fenster weiter.
/// </summary>
public class DataSender
{
    public event Action<ErgometerData>? SendingData;

    /// <summary>
    /// Ohne eigene Ist-Leistung gilt die Leistung als Ist-Leistung.
    /// </summary>
    public void SendData(int cadence, int power, int pulse, int? powerActual = null) =>
        SendingData?.Invoke(new ErgometerData
        {
            Cadence = cadence,
            Power = power,
            Pulse = pulse,
            PowerActual = powerActual ?? power
        });
}
