#region Using directives

using System;

#endregion

namespace NationalInstruments.Internal
{
    internal class MStudioAssemblyInfo
    {
        public const string Version = "8.9.35.302";

        internal static readonly DateTime StartDate = new DateTime(2009, 7, 1);
        internal static readonly DateTime ExpireDate = new DateTime(2010, 2, 1);
        public static bool IsBetaExpired()
        {
            DateTime now = DateTime.Now;
            return now >= ExpireDate || now < StartDate;
        }
    }
}
