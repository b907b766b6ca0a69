/*
 * Two exception types that wrap an inner exception with a message, one for failed connection setup
 * and one for failed data reads.
 */
using System;

namespace BrinoLin.Ec2
{
    public class EstablishConnectionFailedException : Exception
    {
        public EstablishConnectionFailedException(string p_sMessage, Exception inner)
            : base(p_sMessage, inner)
        {
        }
    }

    public class ReceiveDataException : Exception
    {
        public ReceiveDataException(string p_sMessage, Exception inner)
            : base(p_sMessage, inner)
        {
        }
    }
}
