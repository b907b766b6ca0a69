/*
 * Joins an exception's message with those of its inner exceptions, outermost first, each later one
 * on a new line after an arrow.
 */
using System;

namespace BrinoLin.Model.Services
{
    public static class ExceptionExtensions
    {
        public static string Messages(this Exception ex)
        {
            var msg = "";
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (!String.IsNullOrEmpty(msg))
                {
                    msg += "\r\n--> ";
                }

                msg += e.Message;
            }

            return msg;
        }
    }
}
