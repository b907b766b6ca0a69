/*
 * Design-time text lookup that returns the key wrapped in brackets, ignoring format arguments, so
 * bound labels show which key they use.
 */
using MvvmCross.Localization;
using MvvmCross.Views;

namespace BrinoLin.Core
{
    internal class DesignTimeMvxLanguageBinder : IMvxLanguageBinder
    {
        public string GetText(string entryKey)
        {
            return "[" + entryKey + "]";
        }
        public string GetText(string entryKey, params object[] args)
        {
            return "[" + entryKey + "]";
        }
    }
}
