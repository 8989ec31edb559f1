/*
 * Tests for the once-per-load cleanup of stray hires and crops. StrayCleanupFirst is the
 * assembly's collection orderer, so this class runs before any other and its hall is the world's
 * first ward. Saved creates persistent ZDOs with no GameObject, like leftovers from a saved world.
 * RunUntilGone steps frames until a ZDO is invalid or time runs out, and both tests check what the
 * cleanup removed and what it left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("BlueCollarTrolls.Tests.StrayCleanupFirst", "BlueCollarTrolls.Tests")]

namespace BlueCollarTrolls.Tests;

// The stray-hire cleanup runs once per load, for the first ward loaded: these tests place the world's first ward.
public class StrayCleanupFirst : ITestCollectionOrderer
{
    /// <summary>
    /// Collections whose name ends in ".StrayCleanupTests" get key 0 and the rest 1. Ties are
    /// broken by UniqueID compared case-insensitively, which keeps the order stable.
    /// </summary>
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.EndsWith(".StrayCleanupTests") ? 0 : 1)
            .ThenBy(c => c.UniqueID.ToString(), StringComparer.OrdinalIgnoreCase);
}

public class StrayCleanupTests
{
    public StrayCleanupTests() { TestWorld.Ensure(); }

    private static ZDO Saved(string prefab, Vector3 pos)
    {
        // The ZDO is keyed by the prefab name's stable hash at the given position.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, prefab.GetStableHashCode());
        zdo.Persistent = true;
        return zdo;
    }

    // Frames until the ZDO is gone or the time is up.
    private static void RunUntilGone(ZDO zdo, float seconds)
    {
        // Steps of 0.25 s, so 11 s allows at most 44 frames.
        for (float t = 0f; t < seconds && zdo.IsValid(); t += 0.25f) PlayerLoop.Frame(0.25f);
    }

    [Fact]
    public void First_cleanup_destroys_owned_stray_hires_near_a_ward_only()
    {
        Vector3 at = new Vector3(-720f, 0f, -560f);
        // The near ZDO is 2 m from the ward and the far one 20 m; the foreign one is also 2 m
        // away.
        ZDO near = Saved("Troll", at + new Vector3(2f, 0f, 0f));
        ZDO far = Saved("Troll", at + new Vector3(20f, 0f, 0f));
        ZDO foreign = Saved("Troll", at + new Vector3(0f, 0f, 2f));
        foreign.SetOwner(ZDOMan.GetSessionID() + 1);   // another peer's: not ours to remove
        try
        {
            PlayerLoop.Run(1f);
            // A second with no ward leaves the near one in place.
            Assert.True(near.IsValid());   // no ward loaded yet
            TestWorld.Place("BCT_UnionHall", at);
            PlayerLoop.Frame(0.25f);
            // The hall's own troll, found before the cleanup runs so it can be checked afterwards.
            Character troll = UnityEngine.Object.FindObjectsOfType<Character>().Single(c => c.name == "HiredTroll" && Vector3.Distance(c.transform.position, at) < 5f);
            TrolwardRep rep = UnityEngine.Object.FindObjectsOfType<TrolwardRep>().Single(r => Vector3.Distance(r.transform.position, at) < 0.01f);
            // Captures the console output while waiting up to 11 s for the near ZDO to go.
            string log = TestWorld.Logged(() => RunUntilGone(near, 11f));
            // GetZDO returning null means the ZDO was destroyed.
            Assert.Null(ZDOMan.instance.GetZDO(near.m_uid));
            Assert.Same(far, ZDOMan.instance.GetZDO(far.m_uid));
            Assert.Same(foreign, ZDOMan.instance.GetZDO(foreign.m_uid));
            // The hall's own troll and rep stand inside the radius too, but they were never saved: they stay.
            Assert.Contains("removed 1 stray hire(s)", log);
            Assert.True(troll != null && troll.GetComponent<ZNetView>().IsValid());
            Assert.True(rep != null && rep.GetComponent<ZNetView>().IsValid());
        }
        finally
        {
            // These ZDOs have no GameObject in TestWorld's list, so Clear would not remove them.
            ZDOMan.instance.DestroyZDO(far);
            ZDOMan.instance.DestroyZDO(foreign);
            TestWorld.Clear();
        }
    }

    [Fact]
    public void Crop_cleanup_removes_persistent_saplings_without_a_creator()
    {
        Vector3 at = new Vector3(-760f, 0f, -640f);
        try
        {
            GameObject stray = TestWorld.Place("sapling_carrot", at);
            GameObject planted = TestWorld.Place("sapling_carrot", at + new Vector3(2f, 0f, 0f));
            GameObject farmed = TestWorld.Place("sapling_carrot", at + new Vector3(4f, 0f, 0f));
            // Gives it a creator, another player's ID, so it is not a stray.
            planted.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID() + 1L);
            farmed.GetComponent<ZNetView>().GetZDO().Persistent = false;   // as FarmPlot plants them
            // Waits up to 12.5 s for the stray's ZDO to go.
            RunUntilGone(stray.GetComponent<ZNetView>().GetZDO(), 12.5f);
            // One more frame lets the stray's GameObject be destroyed before it is checked.
            PlayerLoop.Frame(0.25f);
            Assert.True(stray == null);
            Assert.True(planted != null && planted.GetComponent<ZNetView>().IsValid());
            Assert.True(farmed != null && farmed.GetComponent<ZNetView>().IsValid());
        }
        finally { TestWorld.Clear(); }
    }
}
