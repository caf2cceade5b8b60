// Stand-in for the game, its engine and its mod loader, for src/Main.cs and its host. No clock runs here.
using System.Collections;
using Microsoft.Xna.Framework;

namespace Monocle
{
public static class Engine { public static Scene Scene; public static float DeltaTime = 1 / 60f, TimeRate = 1; }

public class Scene
{
    public Tracker Tracker = new();
    /// <summary>
    /// Monocle invokes and then clears this at the end of each frame; this stub never does.
    /// </summary>
    public Action OnEndOfFrame;
    /// <summary>
    /// Monocle queues added entities until the scene's next update; here they join the tracker at
    /// once.
    /// </summary>
    public void Add(Entity entity) {
        entity.Scene = this;
        Tracker.Add(entity);
    }
    public void Remove(Entity entity) => Tracker.Remove(entity);
}

public class Tracker : List<Entity> { public T GetEntity<T>() => this.OfType<T>().FirstOrDefault(); }

public class Entity
{
    public Scene Scene;
    public Vector2 Position;
    public Hitbox Hitbox = new();
    public int Tag;
    public float X => Position.X;
    public float Y => Position.Y;
    public float Top => Y;
    public float Bottom => Y + Hitbox.Height;
    public void RemoveTag(int tag) => Tag &= ~tag;
    /// <summary>
    /// Monocle adds the coroutine as a component ticked each frame; here it runs to its end during
    /// this call.
    /// </summary>
    public void Add(Coroutine coroutine) => Coroutine.Run(coroutine.Routine);
}
public class Hitbox { public float Width, Height; }
public class SwapImmediately(IEnumerator inner) { public IEnumerator Inner = inner; }

public class Coroutine(IEnumerator routine)
{
    public IEnumerator Routine = routine;
    /// <summary>
    /// Runs the whole routine now, descending into SwapImmediately; Monocle instead steps once per
    /// frame and honours yielded wait times, which this ignores.
    /// </summary>
    public static void Run(IEnumerator routine) {
        while (routine.MoveNext()) {
            if (routine.Current is SwapImmediately swap) {
                Run(swap.Inner);
            }
        }
    }
}
}

namespace Celeste.Mod
{
public abstract class EverestModule { public abstract void Load(); public abstract void Unload(); }
public enum LogLevel { Warn }

public static class Logger { public static void Log(LogLevel level, string tag, string message) => Console.WriteLine(message); }
}

namespace Celeste
{
using Monocle;

public enum AreaMode { Normal, BSide }
public enum Tags { Global = 1 }
public record AreaKey(string SID, AreaMode Mode) { public string GetSID() => SID; }

public record AreaData(Color TitleBaseColor)
{
    public static Dictionary<string, AreaData> Areas = new();
    public static AreaData Get(AreaKey area) => Areas[area.SID];
}

public static class Input { public static Color Lightbar; public static void SetLightbarColor(Color color) => Lightbar = color; }

public class Session { public AreaKey Area; public string Level; public Vector2 RespawnPoint; public bool Dreaming; }
public class LevelEnter(Session session) { public Session session = session; }
public class LevelLoader(Session session) : Scene { public Session Session = session; }

public class Level : Scene
{
    public Session Session;
    public Rectangle Bounds;
    public List<Vector2> Spawns = new();
    public LightingRenderer Lighting = new();
    public ParticleSystem Particles = new();
    public ScreenWipe Wipe = new();
    public bool CanRetry;
    public Vector2 GetSpawnPoint(Vector2 from) => Spawns.MinBy(spawn => Vector2.DistanceSquared(spawn, from));
    public void UnloadLevel() => Tracker.RemoveAll(entity => (entity.Tag & (int)Tags.Global) == 0);
    public void LoadLevel(Player.IntroTypes intro) => Add(new Player { Position = Session.RespawnPoint, IntroType = intro });
}

public class LightingRenderer { public float Alpha; }
public class ParticleType { }

public class ParticleSystem : List<Vector2>
{
    /// <summary>
    /// Adds one entry per call, ignoring amount and range; Celeste emits amount particles.
    /// </summary>
    public void Emit(ParticleType type, int amount, Vector2 position, Vector2 range) => Add(position);
}

public class ScreenWipe { public bool Cancelled; public void Cancel() => Cancelled = true; }

public class Leader
{
    public static List<object> Stored = new();
    public List<object> Followers = new();
    public static void StoreStrawberries(Leader leader) => (Stored, leader.Followers) = (leader.Followers, new());
    public static void RestoreStrawberries(Leader leader) => (leader.Followers, Stored) = (Stored, new());
}

public class Player : Entity
{
    public enum IntroTypes { TempleMirrorVoid, WakeUp }
    public IntroTypes IntroType;
    public Vector2 Speed;
    public Leader Leader = new();
}

public class Holdable { public Player Holder; }
public class TheoCrystal : Entity { public Holdable Hold = new(); }
public class TempleGate : Entity { public float closedHeight; }
public class TemplePortalTorch { public int? Lit; public void Light(int index) => Lit = index; }
public class Curtain : Entity { public bool Dropped; public void Drop() => Dropped = true; }

public class TempleMirrorPortal : Entity
{
    public static ParticleType P_CurtainDrop = new();
    public TemplePortalTorch leftTorch = new(), rightTorch = new();
    public Curtain curtain = new();
    public int switchCounter;
    public bool canTrigger;
}

public class Fader : Entity { public float Target; public bool Ended; }
public class CS04_MirrorPortal { public Fader fader; public Player player; public bool WasSkipped; }
public class PlayerSeeker : Entity { }
public class CrystalStaticSpinner : Entity { }
public static class Glitch { public static float Value; }
public static class Distort { public static float Anxiety; }
public static class Audio { public static string Played; public static void Play(string path, Vector2 position) => Played = path; }

public static class Celeste
{
    public static float Frozen;
    public static void Freeze(float time) => Frozen = Math.Max(Frozen, time);
}
}

namespace On.Celeste
{
using C = global::Celeste;

public static class LevelEnter
{
    public delegate IEnumerator orig_Routine(C.LevelEnter self);
    public static Func<orig_Routine, C.LevelEnter, IEnumerator> Routine;
}
public static class TempleGate
{
    public delegate bool orig_TheoIsNearby(C.TempleGate self);
    public static Func<orig_TheoIsNearby, C.TempleGate, bool> TheoIsNearby;
}
public static class TempleMirrorPortal
{
    public delegate void orig_OnSwitchHit(C.TempleMirrorPortal self, int side);
    public static Action<orig_OnSwitchHit, C.TempleMirrorPortal, int> OnSwitchHit;
}
public static class CS04_MirrorPortal
{
    public delegate void orig_OnEnd(C.CS04_MirrorPortal self, C.Level level);
    public static Action<orig_OnEnd, C.CS04_MirrorPortal, C.Level> OnEnd;
}
public static class PlayerSeeker
{
    public delegate void orig_End(C.PlayerSeeker self);
    public static Action<orig_End, C.PlayerSeeker> End;
}
public static class CrystalStaticSpinner
{
    public delegate void orig_Destroy(C.CrystalStaticSpinner self, bool boss);
    public static Action<orig_Destroy, C.CrystalStaticSpinner, bool> Destroy;
}
}
