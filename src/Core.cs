/*
 * Entry point of the MelonLoader mod: it builds the list of features once, then passes scene
 * loads, every frame's update and late update, and quit on to each feature. Each of those calls
 * goes through Run, so an exception in one feature is counted and logged without stopping the
 * others. FsmHooks is scheduled on scene load and ticked every frame with the mod's Harmony
 * instance.
 */
using System;
using System.Collections.Generic;
using BluePrinceNotes.Features;
using MelonLoader;

[assembly: MelonInfo(typeof(BluePrinceNotes.Core), "BluePrinceNotes", "1.0.0", "")]

namespace BluePrinceNotes;

public class Core : MelonMod
{
    internal static MelonLogger.Instance Log = null!;
    internal static MelonPreferences_Category Prefs = null!;

    private readonly List<Feature> _features = new();

    public override void OnInitializeMelon()
    {
        // Log and Prefs are assigned before any feature's Init runs, because features read them.
        Log = LoggerInstance;
        Prefs = MelonPreferences.CreateCategory("BluePrinceNotes");

        _features.Add(new NotepadFeature());

        foreach (var f in _features) f.Init();
        Log.Msg($"Loaded {_features.Count} feature(s)");
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        Util.FsmHooks.OnSceneLoaded();
        foreach (var f in _features)
            Run(f, () => f.OnSceneLoaded(sceneName));
    }

    public override void OnUpdate()
    {
        Util.FsmHooks.Tick(HarmonyInstance);
        foreach (var f in _features)
        {
            // PollEnabled runs before the Enabled check, so any change it makes applies on this
            // same frame.
            f.PollEnabled();
            if (f.Enabled) Run(f, f.OnUpdate);
        }
    }

    public override void OnApplicationQuit()
    {
        foreach (var f in _features) Run(f, f.OnQuit);
    }

    public override void OnLateUpdate()
    {
        foreach (var f in _features)
            if (f.Enabled) Run(f, f.OnLateUpdate);
    }

    internal static void Run(Feature f, System.Action a)
    {
        try { a(); }
        catch (Exception ex)
        {
            // Errors is counted per feature, and only the first three errors are logged in full.
            // For example, the third error logs the exception and a suppression notice, and a
            // fourth only raises the count to 4.
            f.Errors++;
            if (f.Errors <= 3) Log.Error($"[{f.Name}] {ex}");
            if (f.Errors == 3) Log.Error($"[{f.Name}] further errors suppressed");
        }
    }
}
