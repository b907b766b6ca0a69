using System;
using System.Linq;

namespace BrinoLin.Ec2
{
    public interface IErgometer
    {
        bool Connected { get; }

        /// <summary>
        /// Age of the most recent sample received from the device. Null if no sample has been received
        /// yet. Consumers can use this to detect a stopped data stream (e.g. dropped ANT+ link) even
        /// when the transport itself doesn't surface a disconnect.
        /// </summary>
        TimeSpan? DataAge => null;

        /// <summary>
        /// Power is the target in watts. Implementations may return null when the reply cannot be
        /// turned into a reading.
        /// </summary>
        ErgometerData SendAndReceive(int power);

        /// <summary>
        /// In contrast to SendAndReceive this method doesn't send anything to the ergometer; it only receives.
        /// Use this method when you need a higher receiving frequency than the (shared) serial interface provides.
        /// </summary>
        /// <returns></returns>
        ErgometerData Receive();

        void CloseConnection();

        /// <summary>
        /// Null when no device-reported limits are known.
        /// </summary>
        PowerRange? PowerRange { get; }
    }
}
