/*
 * Checks the mod's six hooks against stub game objects. xUnit builds a new class for each test, so
 * Load in the constructor and Unload in Dispose give every test freshly set hooks and a new level.
 * That level is in the B-side of the targeted area, with fixed bounds and two spawns. The last
 * theory changes the area or mode so that only the originals should run.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using Hook = On.Celeste;

namespace Celeste.Mod.Grim5.Tests;

public class MainTests : System.IDisposable
{
    readonly Main main = new();
    readonly Level level = new() { Session = new() { Area = new("Tordemex/sides/5", AreaMode.BSide) },
        Bounds = new(100, 40, 320, 180), Spawns = { new(10, 5), new(400, 60) } };

    public MainTests()
    {
        main.Load();
        // Celeste.Freeze keeps the larger of the old and new values, so a value left over from an
        // earlier test would hide this test's freeze.
        Celeste.Frozen = 0;
    }

    public void Dispose() => main.Unload();

    /// <summary>
    /// Takes the first Player in the tracker and checks room, position, intro type and first
    /// follower in a single tuple.
    /// </summary>
    void AssertArrival(string room, Vector2 spawn, Player.IntroTypes intro) {
        var player = level.Tracker.GetEntity<Player>();
        Assert.Equal((room, spawn, intro, "berry"), (level.Session.Level, player.Position, player.IntroType, player.Leader.Followers[0]));
    }

    [Fact]
    public void UnloadRemovesEveryHook()
    {
        main.Unload();
        Assert.All(new object[] { Hook.LevelEnter.Routine, Hook.TempleGate.TheoIsNearby, Hook.TempleMirrorPortal.OnSwitchHit,
            Hook.CS04_MirrorPortal.OnEnd, Hook.PlayerSeeker.End, Hook.CrystalStaticSpinner.Destroy }, Assert.Null);
    }

    [Fact]
    public void ChapterEntrySkipsTheIntroScreen()
    {
        // The hook reads this entry for the lightbar colour.
        AreaData.Areas["Tordemex/sides/5"] = new(Color.Teal);
        Coroutine.Run(Hook.LevelEnter.Routine(null, new(level.Session)));
        Assert.Equal((level.Session, Color.Teal), (((LevelLoader) Engine.Scene).Session, Input.Lightbar));
    }

    /// <summary>
    /// Rows are: no crystal; a crystal 60 below the gate's top, past its closed height of 48;
    /// crystals 64 and 8 to the right at rest; and crystals 3 and 10 to the right with the holder
    /// moving at -90 and 90.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData(9f, false, 60)]
    [InlineData(64f, false)]
    [InlineData(8f, false)]
    [InlineData(3f, true, 0, -90)]
    [InlineData(10f, true, 0, 90)]
    public void TempleGateSeesANearbyCrystal(float? x, bool near, float y = 0, float holderSpeed = 0)
    {
        // The gate only has Scene set and is never added, so the tracker holds at most the
        // crystal.
        var gate = new TempleGate { Scene = level, Position = new(100, 50), closedHeight = 48 };
        if (x != null) {
            level.Add(new TheoCrystal { Position = gate.Position + new Vector2(x.Value, y),
                Hold = { Holder = new() { Speed = new(holderSpeed, 0) } } });
        }
        // Every row expects width 8 after the call, whether or not a crystal is near.
        Assert.Equal((near, 8), (Hook.TempleGate.TheoIsNearby(null, gate), gate.Hitbox.Width));
    }

    [Fact]
    public void SwitchHitsLightTheTorchesAndTheSecondDropsTheCurtain()
    {
        var portal = new TempleMirrorPortal { Scene = level };
        Hook.TempleMirrorPortal.OnSwitchHit(null, portal, -1);
        Assert.Equal((0, false), (portal.leftTorch.Lit, portal.curtain.Dropped));
        Hook.TempleMirrorPortal.OnSwitchHit(null, portal, 1);
        // The stub's Emit adds one entry per call, so a count of 100 means 100 Emit calls.
        Assert.Equal((1, true, true, 100, true), (portal.rightTorch.Lit, portal.curtain.Dropped, portal.canTrigger,
            level.Particles.Count, level.Lighting.Alpha < -0.39f && Audio.Played != null));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MirrorCutsceneEndMovesToTheVoid(bool skipped)
    {
        var fader = new Fader();
        level.Add(fader);
        Hook.CS04_MirrorPortal.OnEnd(null, new() { fader = fader, player = new() { Leader = { Followers = { "berry" } } },
            WasSkipped = skipped }, level);
        // OnEnd leaves its room change here.
        level.OnEndOfFrame();
        AssertArrival("void", new(10, 5), Player.IntroTypes.TempleMirrorVoid);
        // An unskipped end finishes the fader, cancels the wipe and keeps the fader in the
        // tracker. A skipped end sets neither flag and leaves the fader out of the tracker.
        Assert.Equal((!skipped, !skipped, !skipped), (fader.Ended, level.Wipe.Cancelled, level.Tracker.Contains(fader)));
    }

    [Fact]
    public void SeekerChaseEndWakesUpInTheNextRoom()
    {
        // Leader.Stored is static; this entry should come back as the new player's follower.
        Leader.Stored.Add("berry");
        level.Add(new PlayerSeeker());
        Hook.PlayerSeeker.End(null, level.Tracker.GetEntity<PlayerSeeker>());
        level.OnEndOfFrame();
        AssertArrival("c-00b", new(400, 60), Player.IntroTypes.WakeUp);
        // Only the new player is left: the untagged seeker was unloaded with the old room.
        Assert.Equal((1, true), (level.Tracker.Count, level.CanRetry));
    }

    [Fact]
    public void SpinnerShatterFreezesAfterTheOriginal()
    {
        // -1 marks that the original never ran; the original records Frozen at the moment it is
        // called.
        float frozenInOriginal = -1;
        Hook.CrystalStaticSpinner.Destroy((self, boss) => frozenInOriginal = Celeste.Frozen, new() { Scene = level }, false);
        // The original saw 0, so the 0.01 freeze is applied after it.
        Assert.Equal((0, 0.01f), (frozenInOriginal, Celeste.Frozen));
    }

    [Theory]
    [InlineData("Tordemex/sides/5", AreaMode.Normal)]
    [InlineData("Other/sides/5", AreaMode.BSide)]
    public void OtherLevelsRunOnlyTheOriginals(string sid, AreaMode mode)
    {
        // One row keeps the targeted SID but uses the Normal mode, the other uses a different SID
        // in a B-side.
        level.Session.Area = new(sid, mode);
        int calls = 0;
        // This original returns an empty enumerator, so Run stops right after it.
        Coroutine.Run(Hook.LevelEnter.Routine(self => { calls++; return new object[0].GetEnumerator(); }, new(level.Session)));
        Hook.TempleGate.TheoIsNearby(self => ++calls > 0, new() { Scene = level });
        Hook.TempleMirrorPortal.OnSwitchHit((self, side) => calls++, new() { Scene = level }, 1);
        Hook.CS04_MirrorPortal.OnEnd((self, l) => calls++, null, level);
        Hook.PlayerSeeker.End(self => calls++, new() { Scene = level });
        Hook.CrystalStaticSpinner.Destroy((self, boss) => calls++, new() { Scene = level }, false);
        // Six calls means each original ran once, and Frozen 0 shows no freeze was added.
        Assert.Equal((6, 0), (calls, Celeste.Frozen));
    }
}
