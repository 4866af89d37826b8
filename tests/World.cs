using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2Cpp;
using MelonLoader.Utils;
using Stubs;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

// The stand-in engine is static, so tests run one after another; FsmHooks installs once in a
// process, so the collections run by name and its test comes first.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BluePrinceNotes.Tests.ByName", "BluePrinceNotes.Tests")]

namespace BluePrinceNotes.Tests;

public sealed class ByName : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        => collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
}

/// <summary>
/// A fresh stand-in world with the mod loaded by the host, notes kept in a temporary UserData
/// folder, and the log read from standard output.
/// </summary>
internal sealed class World : IDisposable
{
    public const string PlayerPath = "__SYSTEM/FPS Home/FPSController - Prince";

    public readonly Host Host;
    public readonly string UserData = Path.Combine(Path.GetTempPath(), "notes-tests-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter _log = new();
    private readonly TextWriter _out = Console.Out;

    public World()
    {
        MelonEnvironment.UserDataDirectory = UserData;
        Console.SetOut(_log);
        Host = new Host(typeof(Core).Assembly);
    }

    public string Log => _log.ToString();
    public string NotesFile => Path.Combine(UserData, "BluePrinceNotes", "notes.json");
    public string Notes => File.Exists(NotesFile) ? File.ReadAllText(NotesFile) : "";
    public List<(int X, int Y, string Text)> Lines => Host.Show();
    public string Screen => string.Join("\n", Lines.Select(l => l.Text));
    public PlayMakerFSM PlayerFsm => GameObject.Find(PlayerPath).GetComponent<PlayMakerFSM>();
    public string PlayerState => PlayerFsm.ActiveStateName;

    /// <summary>The line showing <paramref name="text"/>, to click on.</summary>
    public (int X, int Y, string Text) Line(string text) => Lines.First(l => l.Text == text);

    /// <summary>The player free long enough, then the hotkey.</summary>
    public void Open()
    {
        Host.Wait(1.2);
        Host.Key("F2");
    }

    /// <summary>A note written from the list and left again.</summary>
    public void Write(string text)
    {
        Host.Key("Ctrl+N");
        Host.Type(text);
        Host.Key("Escape");
    }

    public void Dispose()
    {
        Console.SetOut(_out);
        try { Directory.Delete(UserData, true); } catch (IOException) { }
    }
}
