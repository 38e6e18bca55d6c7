/*
 * Holds immutable settings: a category name, paths and file names, two URIs, a version and a
 * timeout. Values are fixed at construction through init-only setters, and each setter checks its
 * input: strings must be non-blank and are trimmed, URIs and the version must be non-null, and the
 * timeout must not be negative.
 */
using System;
using QuadeRex.Diagnostics;

namespace Ellevo.Windows.Controls.Data;

public sealed class ReleaseNotesServiceSettings
{
    /// <summary>
    /// Fields without an initializer stay null if the matching property is left out of the object
    /// initializer, because the checks run only inside the init setters.
    /// </summary>
    private readonly string _fileServiceCategoryName;
    private readonly string _dismissedNotesVersionPath;
    private readonly string _releaseNotesFileName;
    private readonly Uri _releaseNotesManifestLocation;
    private readonly Uri _dataSetsBaseLocation;
    private readonly Version _currentVersion;
    /// <summary>
    /// These defaults apply unless an initializer overrides them, and any override still goes
    /// through ValidateString.
    /// </summary>
    private readonly string _dismissedDataSetsName = "DismissedDataSets.txt";
    private readonly string _dataSetsManifestName = "manifest.txt";
    /// <summary>
    /// Defaults to 30000 milliseconds, which is 30 seconds.
    /// </summary>
    private readonly int _timeoutInMillis = 30000;

    public string FileServiceCategoryName
    {
        get => _fileServiceCategoryName;
        init => _fileServiceCategoryName = ValidateString(value);
    }

    public string DismissedNotesVersionPath
    {
        get => _dismissedNotesVersionPath;
        init => _dismissedNotesVersionPath = ValidateString(value);
    }

    public string ReleaseNotesFileName
    {
        get => _releaseNotesFileName;
        init => _releaseNotesFileName = ValidateString(value);
    }

    public Uri ReleaseNotesManifestLocation
    {
        get => _releaseNotesManifestLocation;
        init
        {
            ExceptionHelpers.ThrowIfNull(value, nameof(ReleaseNotesManifestLocation));
            _releaseNotesManifestLocation = value;
        }
    }

    public Uri DataSetsBaseLocation
    {
        get => _dataSetsBaseLocation;
        init
        {
            ExceptionHelpers.ThrowIfNull(value, nameof(DataSetsBaseLocation));
            _dataSetsBaseLocation = value;
        }
    }

    public Version CurrentVersion
    {
        get => _currentVersion;
        init
        {
            ExceptionHelpers.ThrowIfNull(value, nameof(CurrentVersion));
            _currentVersion = value;
        }
    }

    public string DismissedDataSetsName
    {
        get => _dismissedDataSetsName;
        init => _dismissedDataSetsName = ValidateString(value);
    }

    public string DataSetsManifestName
    {
        get => _dataSetsManifestName;
        init => _dataSetsManifestName = ValidateString(value);
    }

    public int TimeoutInMilis
    {
        get => _timeoutInMillis;
        init
        {
            // Zero passes this check, and only values below zero throw.
            ExceptionHelpers.ThrowIfNegative(value, nameof(TimeoutInMilis));
            _timeoutInMillis = value;
        }
    }

    /// <summary>
    /// Rejects null, empty or whitespace-only input and returns the trimmed value, so " notes.md "
    /// is stored as "notes.md".
    /// </summary>
    private static string ValidateString(string val)
    {
        ExceptionHelpers.ThrowIfNullOrWhiteSpace(val, nameof(val));
        return val.Trim();
    }
}
