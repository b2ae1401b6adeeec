// Stand-in for a licensed Measurement Studio assembly: the input that Licenser installs license files for.
// Each provider carries the FileName and license rings that Licenser reads; GetLicense names
// LicenserHelper so that the reference to NationalInstruments.Common survives compilation.
using System;
using System.ComponentModel;
using NationalInstruments.Restricted;

namespace NationalInstruments.LicensedAssembly
{
    internal sealed class GraphLicenseProvider : LicenseProvider
    {
        private static string FileName = "Graph.lic";
        private static string[] BetaLicenseRing = { "GraphBeta1", "GraphBeta2" };
        private static string[] EvalLicenseRing = { "GraphEval1", "GraphEval2" };
        private static string[] ReleaseLicenseRing = { "GraphRelease1", "GraphRelease2" };

        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) { GC.KeepAlive(typeof(LicenserHelper)); return null; }
    }

    internal sealed class KnobLicenseProvider : LicenseProvider
    {
        private static string FileName = "Knob.lic";
        private static string[] BetaLicenseRing = { "KnobBeta1", "KnobBeta2" };
        private static string[] EvalLicenseRing = { "KnobEval1", "KnobEval2" };
        private static string[] ReleaseLicenseRing = { "KnobRelease1", "KnobRelease2" };

        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) { GC.KeepAlive(typeof(LicenserHelper)); return null; }
    }
}
