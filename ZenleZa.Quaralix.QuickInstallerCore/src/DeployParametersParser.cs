/*
 * Turns lines of name=value text into DeployParameters. Each matching line is stored under its
 * name and line index, so a name may repeat. Each single-valued setting takes the first key with
 * that name that is found, and every non-blank BazaDanych line adds a database. Missing settings
 * stay null, and WindowsAuthentication is true only for the value "Tak", compared ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    internal static class DeployParametersParser
    {
        /// <summary>
        /// Matches "name = value". The name is word characters at line start and may be empty. The
        /// value is everything after the first '=' and the whitespace that follows it, so
        /// "Serwer = X" yields "X".
        /// </summary>
        private const string ParamValueRegex = @"^(?<param>\w*)\s*=\s*(?<value>.*)";

        internal static DeployParameters Parse(params string[] paramLines)
        {
            var deployParameters = new DeployParameters();

            var parameters = MatchParams(paramLines);

            deployParameters.SqlServer = GetParamValueOrDefault(parameters, "Serwer");
            deployParameters.WindowsAuthentication = String.Equals("Tak", GetParamValueOrDefault(parameters, "UwierzytelnianieWindows"), StringComparison.InvariantCultureIgnoreCase);
            deployParameters.User = GetParamValueOrDefault(parameters, "Uzytkownik");
            deployParameters.Password = GetParamValueOrDefault(parameters, "Haslo");

            var dbKeys = parameters.Keys.Where(k => k.Item1 == "BazaDanych");

            // Databases stays null when there is no BazaDanych line, but becomes an empty list
            // when all such lines are blank. The validator rejects both cases.
            if (dbKeys.Any())
            {
                deployParameters.Databases = new List<string>();
                foreach (var paramKey in dbKeys)
                {
                    var dbParam = parameters[paramKey];

                    if (!String.IsNullOrWhiteSpace(dbParam))
                        deployParameters.Databases.Add(dbParam);
                }
            }

            return deployParameters;
        }

        /// <summary>
        /// The line index in the key keeps repeated names from colliding in Add. Blank lines are
        /// skipped, as are lines where '=' does not follow the leading name. Values keep their
        /// trailing whitespace, so "Haslo = x " yields "x ", and "Serwer = a=b" yields "a=b".
        /// </summary>
        private static Dictionary<(string, int), string> MatchParams(string[] paramLines)
        {
            var parameters = new Dictionary<(string, int), string>();
            for (var i = 0; i < paramLines.Length; i++)
            {
                var line = paramLines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;

                var lineMatch = Regex.Match(line, ParamValueRegex);

                if (lineMatch.Success)
                {
                    parameters.Add((lineMatch.Groups["param"].Value, i), lineMatch.Groups["value"].Value);
                }
            }
            return parameters;
        }

        private static string GetParamValueOrDefault(Dictionary<(string, int), string> parameters, string paramName)
        {
            // Returns the value of the first key with this name in the dictionary's enumeration,
            // or null when no line used the name.
            if (parameters.Keys.Any(k => k.Item1 == paramName))
            {
                var paramKey = parameters.Keys.First(k => k.Item1 == paramName);
                return parameters[paramKey];
            }

            return null;
        }

    }
}
