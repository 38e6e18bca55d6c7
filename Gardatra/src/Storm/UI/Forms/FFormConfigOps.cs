namespace Storm.UI.Forms
{
    internal static class FFormConfigOps
    {
        internal static readonly FFormConfig thisForm = new FFormConfig();
    }
}
