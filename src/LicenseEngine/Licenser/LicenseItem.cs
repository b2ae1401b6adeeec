/*
 * Builds and writes one encrypted license file for one license provider type found in a licensed
 * assembly. The constructor looks up the name of a static non-public string array field from the
 * license mode GUID and reads that field from the provider type by reflection. It takes the
 * array's last entry as the license string and also reads the provider's static FileName field.
 * InstallLicenseFiles then builds a text from the license string, the major.minor version and a
 * fixed suffix, with a timestamp in eval mode. It passes that text to a static Encrypt method on
 * the helper type and writes the result as one ASCII line to the install directory plus FileName.
 * Every fatal problem goes through Licenser.WriteLog with exit set, which ends the process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;

using NationalInstruments;

namespace NationalInstruments.LicenseEngine
{
	public class LicenseItem
	{
		#region Private Constants
		private const string BetaLicenseRingName = "BetaLicenseRing";
		private const string EvalLicenseRingName = "EvalLicenseRing";
		private const string ReleaseLicenseRingName = "ReleaseLicenseRing";
        #endregion

        #region Private Static Readonly Variables
        /// <summary>
        /// Appended after a final comma as the last part of every license text, in both eval and
        /// non-eval formats.
        /// </summary>
        private static readonly string LicenseStringAdd = "NationalInstruments,MeasurementStudio";

        private static readonly Guid BetaGuid = new Guid("{F3995CB3-AE56-451E-AB2B-C9E2A2F5558E}");
        private static readonly Guid ReleaseGuid = new Guid("{BFD1C07B-FB06-4165-B643-B600D23BF7F1}");
        private static readonly Guid EvalGuid = new Guid("{701865A5-5D3D-4D4A-A504-8677F13A796F}");


        /// <summary>
        /// Declared after the three GUIDs so that, with static initializers running in textual
        /// order, they are already set when this constructor fills the table.
        /// </summary>
        private static readonly LicenseRingNameLookup LicenseRingLookup = new LicenseRingNameLookup();
        #endregion

        #region Private Member Variables
        private Version _version;
        private string _fileName;
        private string _licenseString;
		private Type _licenserHelper;
		/// <summary>
		/// Picks both which ring field is read and whether InstallLicenseFiles adds a timestamp.
		/// </summary>
		private Guid _licenseMode;
        /// <summary>
        /// Ends with a backslash unless null or empty, so FileName can be concatenated directly
        /// onto it.
        /// </summary>
        private string _installDir;
        #endregion

        #region The private LicenseRingNameLookup Class
        private class LicenseRingNameLookup
        {
            private System.Collections.Hashtable _lookup;

            public LicenseRingNameLookup()
            {
                _lookup = new System.Collections.Hashtable();
                _lookup.Add(BetaGuid, BetaLicenseRingName);
                _lookup.Add(EvalGuid, EvalLicenseRingName);
                _lookup.Add(ReleaseGuid, ReleaseLicenseRingName);
            }

            public string GetLicenseRingName(Guid licenseMode)
            {
                if (!_lookup.ContainsKey(licenseMode))
                {
                    // The exit flag ends the process here, so the indexer below only runs for one
                    // of the three known GUIDs.
                    Licenser.WriteLog(string.Format("The license mode represented by the GUID {0} is not recognized.", licenseMode), true);
                }
                return _lookup[licenseMode].ToString();
            }
        }
        #endregion

        #region Constructor
        public LicenseItem(Type licenseProvider, Type licenserHelper, Version version,  Guid licenseMode, string installDir)
		{
			_version = version;
			_licenserHelper = licenserHelper;
			_licenseMode = licenseMode;
			// For example, "C:\Lic" becomes "C:\Lic\", while "C:\Lic\" is kept as it is.
			_installDir = EnsureTrailingBackslash(installDir);

			// Besides returning the license string, this call sets _fileName as a side effect, and
			// InstallLicenseFiles needs that field.
			_licenseString = this.GetLicenseFromType(licenseProvider, licenseMode);
		}
		#endregion

        #region Helper Functions
        private string EnsureTrailingBackslash(string path)
        {
            if (path == null || path.Length == 0)
            {
                return path;
            }
            else if(path[path.Length-1] == '\\')
            {
                return path;
            }
            else
            {
                return path + '\\';
            }
        }

        private string GetLicenseFromType(Type licenseProvider, Guid licenseMode)
        {
            // The ring is read before FileName, so a missing ring field ends the process before
            // the FileName lookup is tried.
            string[] licenseRing = this.GetLicenseArray(licenseProvider, licenseMode);
            try
            {
                // GetField with a null target reads a static field, here a non-public one named
                // FileName.
                _fileName = (string)licenseProvider.InvokeMember("FileName",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.GetField, null, null, new object[0]);
            }
            catch (MissingFieldException)
            {
                Licenser.WriteLog(string.Format("The type {0} does not contain the required 'FileName' field.", licenseProvider.Name), true);
            }

            // The final element of the ring is the license string used; for a one-element ring
            // that is its only entry.
            return licenseRing[licenseRing.Length-1];
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Install the license files
        /// </summary>
		public void InstallLicenseFiles()
		{
            // Plain concatenation that relies on the trailing backslash, for example "C:\Lic\"
            // plus "a.lic" gives "C:\Lic\a.lic".
            string licenseFile = _installDir + _fileName;
			if(licenseFile == null)
                Licenser.WriteLog("Registry key not found", true);
			// The parent of the file path is the install directory itself, and a missing directory
			// ends the process.
			if(!System.IO.Directory.GetParent(licenseFile).Exists)
                Licenser.WriteLog("Install directory does not exist", true);
			
			string licenseText, licenseInfo;
			if(EvalGuid == _licenseMode)
			{
				DateTime now = DateTime.Now;
				// The invariant culture keeps the timestamp format independent of the machine's
				// regional settings.
				string today = now.ToString(CultureInfo.InvariantCulture);
				// For license string "ABC" and version 8.9, this gives "ABC8.9[timestamp],"
				// followed by LicenseStringAdd.
				licenseText = string.Format("{0}{1}.{2}[{3}],{4}", _licenseString, _version.Major, _version.Minor, today, LicenseStringAdd);
			}
			else
			{
				// For license string "ABC" and version 8.9, this gives "ABC8.9," followed by
				// LicenseStringAdd.
				licenseText = string.Format("{0}{1}.{2},{3}", _licenseString, _version.Major, _version.Minor, LicenseStringAdd);
			}

            // Encrypt is looked up as a static method, public or not, and called with the single
            // license text argument.
            licenseInfo = (string)_licenserHelper.InvokeMember("Encrypt",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod,
                null, null, new object[] { licenseText });

			// An existing read-only file ends the process with a message before the StreamWriter
			// would try to open it.
			if (File.Exists(licenseFile) 
				&& (File.GetAttributes(licenseFile) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
			{
                string errorMessage = string.Format("{0} is readonly", licenseFile);
                Licenser.WriteLog(errorMessage, true);
			}
			
			// Passing false for append overwrites any earlier license file with the single
			// encrypted line.
			using(StreamWriter sw = new System.IO.StreamWriter(licenseFile, false, Encoding.ASCII))
			{
				sw.WriteLine(licenseInfo);
			}
		}

        private string[] GetLicenseArray(Type licenseProvider, Guid licenseMode)
        {
            string licenseRingName = LicenseRingLookup.GetLicenseRingName(licenseMode);
            string[] licenseRing = null;
			try
			{
				licenseRing = (string[])licenseProvider.InvokeMember(licenseRingName, 
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | 
                    System.Reflection.BindingFlags.GetField, null, null, new object[0]);
			}
			catch (MissingFieldException)
			{
				Licenser.WriteLog(string.Format("The license ring field '{0}' cannot be found in {1}.", 
					licenseRingName, licenseProvider.Name), true);
			}

            return licenseRing;
        }
        #endregion
    }
}
