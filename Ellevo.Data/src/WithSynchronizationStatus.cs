using System.ComponentModel;

namespace Ellevo.Data
{
  public interface WithSynchronizationStatus : INotifyPropertyChanged
  {
    SynchronizationStatus Status { get; }

    // User readable message, because in some cases there
    // are useful localized messages that can be presented.
    // Would be null typically when there was no error 
    // during inititalization.
    string ErrorMessage { get; }
  }
}
