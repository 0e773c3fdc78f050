/*
 * Names every request the Themes window can make of the back end, plus the one message the back
 * end pushes to it, as strings of the form area.verb.
 */
namespace Bridge.Themes;

/// <summary>The methods the Themes window can call.</summary>
public sealed class Methods : Kit.Ipc.Methods
{
    /// <summary>
    /// ThemesChanged below is sent by BackEnd.Changed with a fresh State() whenever the watcher
    /// reports a change, so the window needn't poll this one.
    /// </summary>
    public const string ThemesState = "themes.state";
    public const string ThemesApply = "themes.apply";
    public const string ThemesRead = "themes.read";
    public const string ThemesResolve = "themes.resolve";
    public const string ThemesSave = "themes.save";
    public const string ThemesCreate = "themes.create";
    public const string ThemesDelete = "themes.delete";
    public const string ThemesPicture = "themes.picture";
    public const string ThemesExport = "themes.export";
    public const string ThemesImport = "themes.import";
    public const string ThemesLive = "themes.live";
    public const string ThemesSet = "themes.set";
    public const string ThemesFollow = "themes.follow";
    public const string ThemesUseLayout = "themes.useLayout";
    public const string ThemesPopOut = "themes.popOut";
    public const string StoreRequest = "store.request";
    public const string StoreInstall = "store.install";
    public const string ThemesKeep = "themes.keep";
    public const string ThemesRevert = "themes.revert";
    public const string ThemesReset = "themes.reset";
    public const string ThemesPicked = "themes.picked";

    /// <summary>Pushed to the window, with the new state, when the theme files change.</summary>
    public const string ThemesChanged = "themes.changed";

    /// <summary>
    /// Private, so the class only holds names and is never created.
    /// </summary>
    Methods() { }
}
