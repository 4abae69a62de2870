using System;
using System.IO;
using System.Reflection;

namespace QuadeVan.Data
{
    /// <summary>
    /// The app data folder and the program's version.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// The program's folder under the user's application data, created when missing.
        /// </summary>
        public static string GetUserAppDataPath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "QuadeVan");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The version of the running program, e.g. "1.2.0.0".
        /// </summary>
        public static string GetAssemblyVersion()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Compares dotted versions part by part as numbers, a missing part counting as 0:
        /// negative when a is older than b, 0 when equal, positive when newer.
        /// For example "1.10" is newer than "1.9", and "2.0" equals "2".
        /// </summary>
        public static int CompareVersionStrings(string a, string b)
        {
            string[] partsA = (a ?? "").Split('.');
            string[] partsB = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
            {
                int numA = 0, numB = 0;
                if (i < partsA.Length) int.TryParse(partsA[i], out numA);
                if (i < partsB.Length) int.TryParse(partsB[i], out numB);
                if (numA != numB)
                    return numA.CompareTo(numB);
            }
            return 0;
        }
    }
}
