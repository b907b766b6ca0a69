/*
 * Flattens an exception chain into numbered lines, outermost first. For example, message A with
 * inner B gives "(1) A" and "(2) B" joined by a newline, and a null exception gives an empty
 * string.
 */
using System;

namespace BrinoLin.Ec2
{
    public class Exceptions
    {
        public static string AsString(Exception ex)
        {
            string Nachricht = "";
            string Separator = "";
            int i = 1;
            Exception AktException = ex;

            while(AktException != null)
            {
                Nachricht += Separator + "(" + i.ToString() + ") " + AktException.Message;
                Separator = "\n";
                AktException = AktException.InnerException;
                i++;
            }
            return Nachricht;
        }
    }
}
