/*
 * Locates the W7CallerID.sdf database and builds connection strings for it, and separately lists
 * transformed network adapter addresses. Both connection methods rely on the two FileExists
 * helpers, which set their out parameter to the candidate path whether or not the file exists.
 * GetConnectionString wraps that path for Entity Framework with SQL Server Compact, while
 * GetConfigFilePath returns a bare Data Source string and also tries the executable's folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using NLog;

namespace Utilities
{
    class SystemHelper
    {
	    #region Logging

		/// <summary>Logger instance.</summary>
		private static Logger log = NLog.LogManager.GetCurrentClassLogger();

        #endregion Logging

        /// <summary>
        /// Checks only the public documents folder; when the file is missing it logs and shows a
        /// message box, yet still returns a string built from the expected path there.
        /// </summary>
        public static string GetConnectionString()
        {
            string e;
            bool success = FileExistsInCommonDocuments( "W7CallerID.sdf", out e );
            if (!success) {
                string msg = "unable to find DB file ";
	            log.Error( msg );
                System.Windows.Forms.MessageBox.Show( msg );
            }
            // Entity Framework format: model metadata files, the SQL Server Compact 4.0
            // provider, and the inner provider string wrapped in escaped quotes.
            return "Metadata=assembly.csdl"
                    + "|assembly.ssdl"
                    + "|assembly.msl;"
                    + "provider=System.Data.SqlServerCe.4.0;"
                    + "provider connection string=\""
						+ "Data Source=" + e + ";" 
						+ "max database size=4091"//in megabytes
					+ "\"";
        }

        /// <summary>
        /// The shared documents copy wins when both copies exist; if neither exists,
        /// ApplicationException is thrown instead of a string being returned.
        /// </summary>
        public static string GetConfigFilePath()
        {
            string e;
            bool success = FileExistsInCommonDocuments( "W7CallerID.sdf", out e );

            if (!success) {
                success = FileExistsInAppDirectory( "W7CallerID.sdf", out e );
            }
            if (!success) {
                string msg = "Unable to find DB file";
                throw new ApplicationException( msg );
            }
            return "Data Source=" + e;
        }

        /// <summary>
        /// Each Ethernet adapter's hex hardware address is parsed as a 64-bit number, XORed with a
        /// fixed constant, written in decimal padded to twelve digits and hyphenated after every
        /// two characters; a result of 42 becomes "000000000042" and then "00-00-00-00-00-42-".
        /// </summary>
        public static List<string> GetMacAddresses(ref string e)
        {
            List<string> macList = new List<string>();
            string macAddresses = "";
            long a = 0;
            try
            {
                IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                Console.WriteLine("Interface information for {0}.{1}     ",
                        computerProperties.HostName, computerProperties.DomainName);
                if (nics == null || nics.Length < 1)
                {
                    Console.WriteLine("  No network interfaces found.");
                }

                foreach (NetworkInterface adapter in nics)
                {

                    string type = adapter.NetworkInterfaceType.ToString();
                    string id = adapter.Name.ToString();
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    macAddresses = adapter.GetPhysicalAddress().ToString();
                    if (type == "Ethernet")
                    {
                        a = Int64.Parse(macAddresses, System.Globalization.NumberStyles.AllowHexSpecifier);
                        a = a ^= 284632837344;
                        macAddresses = a.ToString("000000000000");
                        //putting back in right format
                        macAddresses = Regex.Replace(macAddresses, ".{2}", "$0-");
                        
                        macList.Add(macAddresses);
                        // The ref value keeps the last Ethernet adapter whose name contains
                        // vEthernet or Wireless, since later matches overwrite earlier ones.
                        if (id.Contains("vEthernet") || id.Contains("Wireless"))
                        {
                            e = macAddresses;

                        }
                    }
                }
                // This runs only when an empty string was passed in and no named match was found;
                // it then takes the final adapter's value, which is the raw hex address if that
                // adapter was not Ethernet.
                if (e == string.Empty)
                {
                    e = macAddresses;
                }
            }
            catch
            {
                // Any exception, such as parsing an empty hardware address, ends here: entries
                // already collected stay, the ref value is untouched, and one entry derived from
                // this fixed hex string is appended.
                macAddresses = "000C5E753020";
                a = Int64.Parse(macAddresses, System.Globalization.NumberStyles.AllowHexSpecifier);
                a = a ^= 284632837344;
                macAddresses = a.ToString("000000000000");
                //putting back in right format
                macAddresses = Regex.Replace(macAddresses, ".{2}", "$0-");
                macList.Add(macAddresses);
            }
            return macList;
        }

        /// <summary>
        /// pathFile is set even when the file is absent, so callers can reuse the expected
        /// location.
        /// </summary>
        public static bool FileExistsInCommonDocuments(string fileName, out string pathFile)
        {

            string commonDoc = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            pathFile = Path.Combine(commonDoc, fileName);

            bool found = File.Exists(pathFile);
            string dbNotFound = found ? string.Empty : "NOT";
	        string.Format( "Data file {0} was {1} found.", fileName, dbNotFound );
	        return found;
        }

        public static bool FileExistsInAppDirectory(string fileName, out string pathFile)
        {

            string codeDirectory = Path.GetDirectoryName( Assembly.GetEntryAssembly().Location );
            // Path.GetDirectoryName returns null for a root path, so the method throws here
            // instead of combining with it.
            if (codeDirectory == null) {
                string msg = "directory for executable code is null";
                throw new ApplicationException( msg );
            }
            pathFile = Path.Combine(codeDirectory, fileName);
            bool found = File.Exists( pathFile );
            string dbNotFound = found ? string.Empty : "NOT";
	        string.Format( "Data file {0} was {1} found.", fileName, dbNotFound );
	        return found;
        }
    }
}
