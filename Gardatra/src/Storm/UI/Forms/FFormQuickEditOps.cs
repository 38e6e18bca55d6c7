namespace Storm.UI.Forms
{
    internal static class FFormQuickEditOps
    {
        internal static readonly FFormQuickEdit thisForm = new FFormQuickEdit();
    }
}
