namespace BrinoLin.Core.Services.Ble;

/// <summary>
/// Sucht BLE-Pulsmesser (Heart Rate Service); wie der Ergometer-Scanner, nur nach einem anderen
/// Dienst gefiltert.
/// </summary>
public interface IBleHrsScanner : IBleFtmsScanner;
