/*
 * Reads installation-related paths from the LocalMachine registry and expands paths that begin
 * with a %Name% meta prefix, using built-in defaults when values are missing.
 */
namespace BelneVel.KRCModel
{
    using System;
    using System.Data;
    using System.IO;
    using System.Windows.Forms;
    using System.Text.RegularExpressions;

    using Microsoft.Win32;

    /// <summary>
    /// Zugriff auf allgemeine Informationen des Systems
    /// </summary>
    public sealed class SystemInfo
    {
        private SystemInfo()
        {
        }

        /// <summary>
        /// Any missing key or value surfaces as NullReferenceException and yields "", which callers
        /// treat as not set.
        /// </summary>
        public static string GetMetaString(string name)
        {
            string meta = "";

            try
            {
                RegistryKey versionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE").OpenSubKey(@"LANDALIA Roboter GmbH").OpenSubKey(@"Version");
                meta = versionKey.GetValue(name).ToString();
                versionKey.Close();
            }
            catch (NullReferenceException)
            {
            }

            return meta;
        }

        public static string InstallationPath
        {
            get
            {
                string instDir = GetMetaString ("InstallationDir");

				if (instDir.Length == 0)
					instDir = @"C:\KRC";

                return instDir;
            }
        }

        /// <summary>
        /// Robotermanager Datenbank Pfad für das aktive Mapping
        /// </summary>
        public static string KRCMirrorPath
        {
            // A missing key gives the default root, and a value that is found is meta-expanded.
            // Either way "KRC" is appended, so C:\KRC\ROBOTER becomes C:\KRC\ROBOTER\KRC.
            get
            {
                string path = "";

                try
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE")
                        .OpenSubKey(@"LANDALIA Roboter GmbH")
                        .OpenSubKey(@"Cross3")
                        .OpenSubKey(@"Manager")
                        .OpenSubKey(@"File");

                    path = key.GetValue("MirrorPath").ToString();
                    key.Close();
                }
                catch (NullReferenceException)
                {
                }

                if (path == string.Empty)
                    path = @"C:\KRC\ROBOTER";
                else 
                    path = ExpandMetaPath(path);

                return System.IO.Path.Combine(path, @"KRC");
            }
        }
        
        /// <summary>
        /// Example: "%InstallationDir%\data\x.mdb" splits into meta InstallationDir and path
        /// data\x.mdb, which is combined with that registry value; an unknown meta leaves the input
        /// unchanged. Without a match the path is combined with InstallationPath, and Path.Combine
        /// returns a rooted path such as D:\x as is.
        /// </summary>
        public static string ExpandMetaPath(string pathName)
        {
            Match m = regex.Match(pathName);
            string res = pathName;

            if (m.Success)
            {
                string meta = m.Groups["Meta"].Value;
                string pathEx = m.Groups["Path"].Value;
                string path = GetMetaString(meta);

                if (path.Length != 0)
                {
                    res = Path.Combine(path, pathEx);
                }
            }
            else
            {
                res = Path.Combine(InstallationPath, pathName);
            }

            return res;
        }

        /// <summary>
        /// The pattern is unanchored, so a match may start at any % in the string, and any text
        /// before it is dropped from the result.
        /// </summary>
        private static Regex regex = new Regex(@"%(?<Meta>\S+)%[\\/](?<Path>.+)", RegexOptions.Compiled);
    }
}
