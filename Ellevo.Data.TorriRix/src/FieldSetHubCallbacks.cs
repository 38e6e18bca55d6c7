namespace Ellevo.Data.TorriRix
{
    /// <summary>A field set hub has loaded its field set.</summary>
    internal delegate void OnFieldSetLoadedCallback(StaticFieldSet fieldSet);

    /// <summary>A field set hub has lost its last user.</summary>
    internal delegate void OnFieldSetHubReleaseCallback();
}
