/*
 * An exception that carries a resource key and its format parameters instead of a message, so its
 * base message is left at the default.
 */
using System;

namespace BrinoLin.Ec2
{
    public class LanguageSpecificException : Exception
    {
        public string ResourceString { get; private set; }

        public string[] Parameters { get; private set; }

        public LanguageSpecificException(string resourceString, params string[] parameters)
        {
            ResourceString = resourceString;
            Parameters = parameters;
        }
    }
}
