/*
 * Holds the SQL Server connection settings and target database names that DeployParametersParser
 * fills from name=value lines and the validator checks.
 */
using System.Collections.Generic;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    public class DeployParameters
    {
        public string SqlServer { get; set; }
        public bool WindowsAuthentication { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public List<string> Databases { get; set; } 
    }
}
