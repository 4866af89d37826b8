using MelonLoader;

namespace BluePrinceNotes.Features;

public abstract class Feature
{
    public abstract string Name { get; }
    protected virtual string Description => "";
    protected virtual bool DefaultEnabled => true;

    internal int Errors;
    private MelonPreferences_Entry<bool> _enabled;
    private bool _wasEnabled;

    /// <summary>
    /// Valid only after Init; before that the entry is null and this throws.
    /// </summary>
    public bool Enabled => _enabled.Value;

    public void Init()
    {
        _enabled = Core.Prefs.CreateEntry(Name + "_Enabled", DefaultEnabled, Name + ": enabled", Description);
        // The starting value seeds the edge check, so a feature off at load gets no OnTurnedOff.
        _wasEnabled = _enabled.Value;
        CreatePrefs();
    }

    internal void PollEnabled()
    {
        bool now = _enabled.Value;
        // Only an on-to-off change triggers it; turning on again calls nothing here.
        if (_wasEnabled && !now) Core.Run(this, OnTurnedOff);
        _wasEnabled = now;
    }

    protected virtual void CreatePrefs() { }

    /// <summary>
    /// Runs once when the feature's enabled entry goes from on to off; this is how a
    /// feature undoes what it did while it was on.
    /// </summary>
    protected virtual void OnTurnedOff() { }

    public virtual void OnSceneLoaded(string sceneName) { }
    public virtual void OnUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnQuit() { }
}
