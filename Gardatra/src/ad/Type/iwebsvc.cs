namespace ad.Type
{
    using Storm.Types;

    internal static class iwebsvc
    {
        // Web method nodes order by method name, then by service address.
        internal static int compareWebMethodNodes(WebMethodNode left, WebMethodNode right)
        {
            int res = string.CompareOrdinal(left.Name, right.Name);
            return res != 0 ? res : string.CompareOrdinal(left.WebServiceConfig.Url, right.WebServiceConfig.Url);
        }
    }
}
