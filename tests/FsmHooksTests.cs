/*
 * Checks FsmHooks inside a World: before the install delay no state entry reaches subscribers;
 * after it the patch installs once, and every BeforeEnter and AfterEnter subscriber sees the
 * player enter QUICK FROZEN, while a throwing handler is logged instead of stopping the rest.
 */
using System;
using System.Collections.Generic;
using BluePrinceNotes.Util;
using Il2CppHutongGames.PlayMaker;
using Xunit;

namespace BluePrinceNotes.Tests;

// Runs first of the tests that load a scene: FsmHooks installs once a process, 5 s after the
// first scene load, and only if someone has subscribed by then.
public class FsmHooksTests
{
    [Fact]
    public void Job17_SubscribersSeeEachStateEntryOnceInstalledAndOneThrowingHandlerDoesNotStopTheRest()
    {
        var before = new List<string>();
        var after = new List<string>();
        // Counts how often InstallPatches is raised, so Assert.Equal(1, installs) shows the
        // install ran exactly once.
        int installs = 0;
        Action<FsmState> thrower = _ => throw new InvalidOperationException("handler fault");
        Action<FsmState> recordBefore = s => before.Add(s.Name);
        Action<FsmState> recordAfter = s => after.Add(s.Name);
        Action<HarmonyLib.Harmony> install = _ => installs++;
        FsmHooks.BeforeEnter += thrower;
        FsmHooks.BeforeEnter += recordBefore;
        FsmHooks.AfterEnter += recordAfter;
        FsmHooks.InstallPatches += install;
        // The events are static, so the finally removes these handlers even when an assert fails,
        // which keeps them out of later tests in the process.
        try
        {
            using var world = new World();
            // 4.5 s is still short of the delay, so the state change below reaches no subscriber;
            // the later 0.6 s brings the total to 5.1 s.
            world.Host.Wait(4.5);
            world.Host.Player("State 1", false);
            Assert.Empty(before);

            world.Host.Wait(0.6);
            Assert.True(FsmHooks.Installed);
            Assert.Equal(1, installs);
            world.Host.Key("F2");
            Assert.Equal("QUICK FROZEN", world.PlayerState);
            Assert.Contains("QUICK FROZEN", before);
            Assert.Contains("QUICK FROZEN", after);
            Assert.Contains("FSM hook", world.Log);
            Assert.Contains("handler fault", world.Log);
        }
        finally
        {
            FsmHooks.BeforeEnter -= thrower;
            FsmHooks.BeforeEnter -= recordBefore;
            FsmHooks.AfterEnter -= recordAfter;
            FsmHooks.InstallPatches -= install;
        }
    }
}
