/*
 * Entry point of a command-line tool that installs license files for every license provider in a
 * given assembly. Main opens a log in the temp directory, then ValidateArgs stores the mode GUID,
 * assembly path and install directory in static fields. LoadAssemblies loads that assembly and the
 * common assembly it references, and Main takes the helper type from the common assembly. For each
 * LicenseProvider subclass, Main builds a LicenseItem and writes its file. Any fatal problem calls
 * WriteLog with exit set, which prints the message, closes the log and ends the process, so each
 * later step can rely on the earlier ones having run.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;

using NationalInstruments;

namespace NationalInstruments.LicenseEngine
{
	internal sealed class Licenser
	{
        #region Private Constants
        /// <summary>
        /// Exactly this many arguments are required: mode GUID, licensed assembly path, install
        /// directory.
        /// </summary>
        private static readonly int ValidArgsNumber = 3;
        private static readonly string Usage = "[GUID] [LicenseAssemblyPath] [InstallDir]";
        private static readonly string LogFile = @"MSLicErrorLog.txt";
        #endregion

        #region Private Static Variables
        private static string _licensedPath;
        private static string _installDir;
        private static Guid _licenseMode;

        private static Assembly _licensedAssembly;
        private static Assembly _common;
        private static Version _version;
        /// <summary>
        /// Stays null when TEMP is unset or the file cannot be opened, and WriteLog then writes
        /// only to the console.
        /// </summary>
        private static StreamWriter _log;
        #endregion

        #region Constructor
        private Licenser()
		{
		}
		#endregion

        #region Static Methods - Helper Functions
        private static void CreateLogFile()
        {
            try
            {

                // For example, a TEMP value of "C:\Temp" gives "C:\Temp\" followed by LogFile.
                string tempPath = System.Environment.GetEnvironmentVariable(@"temp");
                if (tempPath != null)
                {

                    if (tempPath.EndsWith(@"\"))
                    {
                        tempPath += LogFile;
                    }
                    else
                    {
                        tempPath = tempPath + @"\" + LogFile;
                    }

                    // Passing false for append replaces the log left by a previous run.
                    _log = new System.IO.StreamWriter(tempPath, false);
                }
            }
            catch (Exception)
            {
                // Logging is optional, so a failure here never stops the run.
                _log = null;
            }
        }

        /// <summary>
        /// Non-fatal messages go only to the log file, and fatal ones also go to the console.
        /// </summary>
        public static void WriteLog(string message, bool exit)
        {
            if (exit)
                Console.WriteLine(message);

            if (_log != null)
                _log.WriteLine(message);

            if (exit)
            {
                if(_log!= null)
                    _log.Close();

                // Ends with exit code 0, the same code as a normal finish, so callers of WriteLog
                // never need to return after a fatal call.
                Environment.Exit(0);
            }
        }
        #endregion
        
        #region Static Methods - Main Functions
        private static void ValidateArgs(string [] args)
        {
            // The process exits on a wrong count, so the indexing below only runs with exactly
            // three arguments.
            if (args.Length != ValidArgsNumber)
            {
                string errorMessage = string.Format("Invalid Arguments\nProper usage {0}", Usage);
                WriteLog(errorMessage, true);
            }

            // A malformed GUID string makes the Guid constructor throw.
            _licenseMode = new Guid(args[0]);
            _licensedPath = args[1];
            _installDir = args[2];

            string logMessage = string.Format("Path = {0}", _licensedPath); 
            WriteLog(logMessage, false);
        }

        private static void LoadAssemblies()
        {
            try
            {
                _licensedAssembly = Assembly.LoadFrom(_licensedPath);
                // This version's Major and Minor go into every license text.
                _version = _licensedAssembly.GetName().Version;

                AssemblyName[] names = _licensedAssembly.GetReferencedAssemblies();
                foreach (AssemblyName assemblyName in names)
                {
                    // The first reference named NationalInstruments.Common is the one used.
                    if (string.Compare(assemblyName.Name, "NationalInstruments.Common") == 0)
                    {
                        // Loading by full name binds to the exact version the licensed assembly
                        // references.
                        _common = Assembly.Load(assemblyName.FullName);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog(e.Message, true);
            }

            // Reached only when loading succeeded but no matching reference was found.
            if (_common == null)
                WriteLog("The assembly does not reference NationalInstruments.Common", true);

            WriteLog("Successfully loaded required assemblies", false);
        }


        [STAThread]
        private static void Main(string[] args)
        {
            CreateLogFile();
            // The empty message writes a blank first line to the log.
            WriteLog("", false);
            ValidateArgs(args);

            // A missing assembly file ends the run quietly, with no message written.
            if (!File.Exists(_licensedPath))
                return;

            LoadAssemblies();

            // This helper type supplies the Encrypt method that every LicenseItem calls.
            Type licenserHelper = _common.GetType("NationalInstruments.Restricted.LicenserHelper");
            if (licenserHelper == null)
                WriteLog("Could not get LicenserHelper type", true);

            foreach (Type type in _licensedAssembly.GetTypes())
            {
                // IsSubclassOf also matches indirect subclasses, and each match gets its own
                // license file.
                if (type.IsSubclassOf(typeof(LicenseProvider)))
                {
                    LicenseItem item = new LicenseItem(type, licenserHelper, _version, _licenseMode, _installDir);
                    item.InstallLicenseFiles();

                    string logMessage = string.Format("Successfully licensed {0}", type.Name);
                    WriteLog(logMessage, false);
                }
            }

            // Closing here flushes buffered log output on a normal finish.
            if (_log != null)
                _log.Close();
        }
        #endregion
	}
}
