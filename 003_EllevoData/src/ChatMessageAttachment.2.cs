namespace Ellevo.Data
{
}
