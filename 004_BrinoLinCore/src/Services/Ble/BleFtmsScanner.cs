/*
 * Scanner whose base receives the fitness machine and Tacx FE-C service UUIDs.
 */
using Microsoft.Extensions.Logging;

namespace BrinoLin.Core.Services.Ble;

public class BleFtmsScanner(ILogger<BleFtmsScanner> logger)
    : BleScanner(logger, BleFtmsUuids.FitnessMachineService, TacxFecUuids.Service);
