namespace Storm.Layout
{
}
