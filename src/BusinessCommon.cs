namespace Torvoza.Eip.BusinessCommon
{
    /// <summary>
    /// The program's business-common namespace, which the SafeLog files import; none of the types
    /// it holds in the program is used by this library, so only this marker stands in it here.
    /// </summary>
    internal static class BusinessCommonNamespace
    {
    }
}
