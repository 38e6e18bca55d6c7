namespace QuadeRex;

//
// Tells one kind of Exception<TArgs> from another; derived classes may carry the details of the failure.
//

public abstract class ExceptionArgs
{
}
