namespace Storm.UI.Forms
{
    internal static class FormAddWsOps
    {
        internal static readonly FFormAddWS thisForm = new FFormAddWS();
    }
}
