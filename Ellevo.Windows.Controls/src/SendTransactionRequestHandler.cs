namespace Ellevo.Windows.Controls
{
    public delegate void SendTransactionRequestHandler(object sender, SendTransactionRequestEventArgs e);
}
