/*
 * Lists three product variants, numbered 0, 1 and 2 in declared order.
 */
namespace ZenleZa.Quaralix.QuickInstallerCore;

internal enum Product
{
    Nexo,
    Navireo,
    NexoAlfa
}
