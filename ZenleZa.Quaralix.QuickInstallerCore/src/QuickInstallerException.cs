/*
 * Exception type for installer failures, e.g. ResourceReader throws it for a missing embedded
 * resource. The three constructors follow the usual Exception pattern.
 */
using System;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    /// <summary>
    /// Wyjątek QuickInstallera.
    /// </summary>
    public class QuickInstallerException : Exception
    {
        #region Constructors

        public QuickInstallerException()
        {
        }

        public QuickInstallerException(string message)
            : base(message)
        {
        }

        public QuickInstallerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion Constructors
    }
}
