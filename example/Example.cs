/*
 * Runs each of the mod's hooks once against stub game objects in a B-side session of the area the
 * hooks target, and prints what each one changed. Main.Load must come first so the hook fields are
 * set, and Main.Unload last, which leaves them null. Room changes wait in Level.OnEndOfFrame, so
 * the script invokes that itself.
 */
#:project ../src/Grim5.csproj
// Plays the host's part.
using Celeste;
using Monocle;
using Hook = On.Celeste;

var main = new Celeste.Mod.Grim5.Main();
main.Load();
var session = new Session { Area = new("Tordemex/sides/5", AreaMode.BSide) };
var level = new Level { Session = session, Spawns = { new(8, 160), new(300, 16) } };
AreaData.Areas[session.Area.SID] = new(new(255, 128, 0));
// The original is passed as null, as the tests do for this area, and Coroutine.Run finishes the
// routine before the next line reads Engine.Scene.
Coroutine.Run(Hook.LevelEnter.Routine(null, new(session)));
Console.WriteLine($"Chapter entry: {Engine.Scene}, lightbar {Input.Lightbar}");
var gate = new TempleGate { Scene = level };
level.Add(new TheoCrystal { Position = new(12, 0) });
Console.WriteLine($"Temple gate: crystal near {Hook.TempleGate.TheoIsNearby(null, gate)}, width {gate.Hitbox.Width}");
var portal = new TempleMirrorPortal { Scene = level };
// A left hit (-1) and then a right hit (1), the same order the tests use, in which the second hit
// drops the curtain.
Hook.TempleMirrorPortal.OnSwitchHit(null, portal, -1);
Hook.TempleMirrorPortal.OnSwitchHit(null, portal, 1);
Console.WriteLine($"Switches: torches {portal.leftTorch.Lit} {portal.rightTorch.Lit}, curtain {portal.curtain.Dropped}, trigger "
    + $"{portal.canTrigger}, lighting {level.Lighting.Alpha:0.0}, {level.Particles.Count} particles, {Audio.Played}");
Hook.CS04_MirrorPortal.OnEnd(null, new() { player = new() { Leader = { Followers = { "berry" } } } }, level);
// OnEnd leaves its room change in OnEndOfFrame, and nothing calls that here unless the script
// does.
level.OnEndOfFrame();
var player = level.Tracker.GetEntity<Player>();
Console.WriteLine($"Mirror end: {session.Level}, {player.IntroType}, strawberries {player.Leader.Followers.Count}");
Leader.StoreStrawberries(player.Leader);
// Clearing the earlier callback makes the invoke below run only what PlayerSeeker.End registers;
// the ?. skips it if End registers nothing.
level.OnEndOfFrame = null;
Hook.PlayerSeeker.End(null, new() { Scene = level });
level.OnEndOfFrame?.Invoke();
player = level.Tracker.GetEntity<Player>();
Console.WriteLine($"Seeker end: {session.Level} at {session.RespawnPoint}, dreaming {session.Dreaming}, strawberries {player.Leader.Followers.Count}");
// The original is an empty lambda, so any freeze printed next comes from the hook.
Hook.CrystalStaticSpinner.Destroy((self, boss) => { }, new() { Scene = level }, false);
Console.WriteLine($"Spinner shatter: freeze {Celeste.Celeste.Frozen} s");
main.Unload();
Console.WriteLine($"Unload: hooks cleared {Hook.LevelEnter.Routine == null}");
