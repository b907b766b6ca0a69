/*
 * Scanner set up with the heart rate service UUID and exposed through both scanner interfaces.
 */
using Microsoft.Extensions.Logging;

namespace BrinoLin.Core.Services.Ble;

public class BleHrsScanner(ILogger<BleHrsScanner> logger)
    : BleScanner(logger, BleHeartRateUuids.Service), IBleHrsScanner, IBleFtmsScanner;
