/*
 * Defines a serializable exception that carries an ErrorMessage and uses that message's text as
 * the exception message.
 */
namespace Ellevo.Connectivity.IpcClient
{
  using QuadeRex.Diagnostics;
  using System;
  using System.Runtime.Serialization;

  [Serializable]
  public sealed class DownloadStatusErrorException : Exception
  {
    public ErrorMessage ErrorDescription { get; }

    /// <summary>
    /// Leaves ErrorDescription null.
    /// </summary>
    public DownloadStatusErrorException()
    {
    }

    public DownloadStatusErrorException(ErrorMessage errorDescription)
      : base(errorDescription?.ToString())
    {
      ExceptionHelpers.ThrowIfNull<ErrorMessage>(errorDescription, nameof (errorDescription));
      this.ErrorDescription = errorDescription;
    }

    public DownloadStatusErrorException(ErrorMessage errorDescription, Exception innerException)
      : base(errorDescription?.ToString(), innerException)
    {
      // A null description throws ArgumentNullException after the base constructor has already
      // run.
      this.ErrorDescription = errorDescription ?? throw new ArgumentNullException(nameof (errorDescription));
    }

    /// <summary>
    /// Restores only the base exception state, so ErrorDescription is null after deserialization.
    /// </summary>
    private DownloadStatusErrorException(SerializationInfo serializationInfo, StreamingContext streamingContext)
      : base(serializationInfo, streamingContext)
    {
    }
  }
}
