/*
 * Carries one status or result text for the Info and DeployerStatusChanged events.
 */
using System;

namespace ZenleZa.Quaralix.QuickInstallerCore
{
    public class MessageEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
