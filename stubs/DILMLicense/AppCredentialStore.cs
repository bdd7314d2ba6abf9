// Stand-in for the maker's credential store: reads the stand-in's own plain key=value credentials
// file (see stubs/DILMSuiteAzureFunctionCredentials.enc), not the maker's encrypted format.
using System;
using System.IO;

namespace DILMLicense
{
    public static class AppCredentialStore
    {
        public static void LoadCredentials(string path, out string functionUrl, out string functionKey, out string apimKey)
        {
            functionUrl = functionKey = apimKey = null;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#") || eq <= 0)
                    continue;
                string value = line.Substring(eq + 1).Trim();
                switch (line.Substring(0, eq).Trim().ToLowerInvariant())
                {
                    case "functionurl": functionUrl = value; break;
                    case "functionkey": functionKey = value; break;
                    case "apimkey": apimKey = value; break;
                }
            }
        }
    }
}
