/*
 * Hooks several vanilla Celeste methods and, only when the current session is the B-side of one
 * specific map, replaces their behavior; every hook on any other session calls the original
 * unchanged. Load registers six hooks and Unload removes the same six. On the target map, level
 * entry goes straight to the loader, the temple gate uses its own Theo-proximity test, and mirror
 * switches run a custom coroutine. The mirror cutscene's end and the seeker chase's end queue room
 * changes for the end of the frame. Destroying a crystal spinner adds a brief freeze.
 */
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.Grim5;

public class Main : EverestModule
{

    public override void Load()
    {
        On.Celeste.LevelEnter.Routine += OnLevelEnter;
        On.Celeste.TempleGate.TheoIsNearby += OnTheoIsNearby;
        On.Celeste.TempleMirrorPortal.OnSwitchHit += OnSwitchHit;
        On.Celeste.CS04_MirrorPortal.OnEnd += OnCSEnd;
        On.Celeste.PlayerSeeker.End += OnPlayerSeekerEnd;
        On.Celeste.CrystalStaticSpinner.Destroy += OnCrystalShatter;
    }

    /// <summary>
    /// Must detach exactly the handlers attached in Load so that no hook outlives the module.
    /// </summary>
    public override void Unload()
    {
        On.Celeste.LevelEnter.Routine -= OnLevelEnter;
        On.Celeste.TempleGate.TheoIsNearby -= OnTheoIsNearby;
        On.Celeste.TempleMirrorPortal.OnSwitchHit -= OnSwitchHit;
        On.Celeste.CS04_MirrorPortal.OnEnd -= OnCSEnd;
        On.Celeste.PlayerSeeker.End -= OnPlayerSeekerEnd;
        On.Celeste.CrystalStaticSpinner.Destroy -= OnCrystalShatter;
    }

    /// <summary>
    /// Both checks must pass, so the A-side and C-side of the same map keep vanilla behavior.
    /// </summary>
    private static bool IsGrim5BSide(Session session) {
        return session.Area.GetSID() == "Tordemex/sides/5" && session.Area.Mode == AreaMode.BSide;
    }

    private static IEnumerator OnLevelEnter(On.Celeste.LevelEnter.orig_Routine orig, LevelEnter self)
    {
        // The original entry routine never runs here: the lightbar is set from the area's title
        // color and the loader scene is installed directly.
        if (IsGrim5BSide(self.session)) {
            Input.SetLightbarColor(AreaData.Get(self.session.Area).TitleBaseColor);
            Engine.Scene = new LevelLoader(self.session);
        } else {
            yield return new SwapImmediately(orig(self));
        }
    }

    private static bool OnTheoIsNearby(On.Celeste.TempleGate.orig_TheoIsNearby orig, TempleGate self) {
        if (!IsGrim5BSide(((Level) self.Scene).Session)) {
            return orig(self);
        }
        // The gate's hitbox width is forced to 8 on every call.
        self.Hitbox.Width = 8f;
        TheoCrystal crystal = self.Scene.Tracker.GetEntity<TheoCrystal>();
        if (crystal == null)
        {
            return false;
        }
        Vector2 holderSpeed = crystal.Hold.Holder?.Speed ?? Vector2.Zero;
        Logger.Log(LogLevel.Warn, "5Grim", $"y={crystal.Y}, bottom={crystal.Bottom}, top={crystal.Top}");
        // The crystal counts as nearby only while it is above the closed gate's bottom plus 12 and
        // less than 64 px to the right of the gate's X.
        if (crystal.Y >= self.Y + self.closedHeight + 12f || crystal.X >= self.X + 64f) {
            return false;
        }
        // A holder moving left lowers the threshold by speed×0.0667. For example, a speed X of -90
        // moves the threshold from X+8 to X+2.
        return crystal.X > self.X + 8f + (holderSpeed.X < 0f ? holderSpeed.X * 0.0666667 : 0.0);
    }

    private static void OnSwitchHit(On.Celeste.TempleMirrorPortal.orig_OnSwitchHit orig, TempleMirrorPortal self, int side) {
        if (!IsGrim5BSide(((Level) self.Scene).Session)) {
            orig(self, side);
            return;
        }
        // Runs as a coroutine on the portal so the waits below span frames.
        self.Add(new Coroutine(OnSwitchRoutine(self, side)));
    }

    private static IEnumerator OnSwitchRoutine(TempleMirrorPortal self, int side) {
        yield return 0.4f;
        (side < 0 ? self.leftTorch : self.rightTorch).Light(self.switchCounter++);
        Level level = self.Scene as Level;
        LightingRenderer lighting = level.Lighting;
        float lightTarget = lighting.Alpha - 0.2f;
        // Subtracts before comparing, so the final alpha can land slightly under the target.
        while ((lighting.Alpha -= Engine.DeltaTime) > lightTarget) {
            yield return null;
        }
        yield return 0.15f;
        // Only the second or a later hit reveals the mirror.
        if (self.switchCounter < 2) {
            yield break;
        }
        yield return 0.1f;
        Audio.Play("event:/game/05_mirror_temple/mainmirror_reveal", self.Position);
        self.curtain.Drop();
        self.canTrigger = true;
        yield return 0.1f;
        // Emits on a 10×10 grid, k from 0 to 108 and l from 0 to 54, around the curtain.
        for (int k = 0; k < 120; k += 12) {
            for (int l = 0; l < 60; l += 6) {
                level.Particles.Emit(TempleMirrorPortal.P_CurtainDrop, 1, self.curtain.Position + new Vector2(-57 + k, -27 + l), new Vector2(6f, 3f));
            }
        }
    }

    private static void OnCSEnd(On.Celeste.CS04_MirrorPortal.orig_OnEnd orig, CS04_MirrorPortal self, Level level) {
        if (!IsGrim5BSide(level.Session)) {
            orig(self, level);
            return;
        }

        level.OnEndOfFrame += delegate {
            if (self.fader != null && !self.WasSkipped) {
                // The Global tag keeps the fader alive through UnloadLevel; it is removed again
                // after the reload.
                self.fader.Tag = (int)Tags.Global;
                self.fader.Target = 0f;
                self.fader.Ended = true;
            }
            // Strawberries are stored before the player is removed and then reattached to the
            // player created by LoadLevel.
            Leader.StoreStrawberries(self.player.Leader);
            level.Remove(self.player);
            level.UnloadLevel();
            level.Session.Level = "void";
            level.Session.RespawnPoint = level.GetSpawnPoint(Vector2.Zero);
            level.LoadLevel(Player.IntroTypes.TempleMirrorVoid);
            Leader.RestoreStrawberries(level.Tracker.GetEntity<Player>().Leader);
            if (!self.WasSkipped && level.Wipe != null) {
                level.Wipe.Cancel();
            }
            if (self.fader != null) {
                self.fader.RemoveTag((int)Tags.Global);
            }
        };
    }

    private static void OnPlayerSeekerEnd(On.Celeste.PlayerSeeker.orig_End orig, PlayerSeeker self) {
        Level level = self.Scene as Level;
        if (!IsGrim5BSide(level.Session)) {
            orig(self);
            return;
        }
        // The reset and reload run at the end of the frame, after the current update finishes.
        level.OnEndOfFrame += delegate {
            Glitch.Value = 0f;
            Distort.Anxiety = 0f;
            Engine.TimeRate = 1f;
            level.UnloadLevel();
            level.Session.Dreaming = false;
            level.CanRetry = true;
            level.Session.Level = "c-00b";
            // Respawns at the spawn point nearest the current room's top-right corner.
            level.Session.RespawnPoint = level.GetSpawnPoint(new Vector2(level.Bounds.Right, level.Bounds.Top));
            level.LoadLevel(Player.IntroTypes.WakeUp);
            Leader.RestoreStrawberries(level.Tracker.GetEntity<Player>().Leader);
        };
    }

    private static void OnCrystalShatter(On.Celeste.CrystalStaticSpinner.orig_Destroy orig, CrystalStaticSpinner self, bool boss) {
        orig(self, boss);
        if (IsGrim5BSide(((Level) self.Scene).Session)) {
            // Freezes only after the original destroy has run.
            Celeste.Freeze(0.01f);
        }
    }
}
