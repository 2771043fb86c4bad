// The player's hands in a match: the game's input acting on its objects, and what this machine sees.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoomOnline;
using BoomOnline.Game;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class MatchCommands
{
    public const string Help = "act <object> <method> [args], act Adapter <member> [args], move <player> <x> <y>, see";

    public static bool Try(string command)
    {
        string[] w = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            if (w[0] == "act" && w.Length >= 3) Act(w[1], w[2], w[3..]);
            else if (w[0] == "move" && w.Length == 4) Move(w[1], F(w[2]), F(w[3]));
            else if (w[0] == "see") See();
            else return false;
        }
        catch (Exception e)
        {
            Console.WriteLine($"{command}: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
        }
        return true;
    }

    // Calls a method (of any visibility) on one of the object's components, as the game calls it
    // on the player's input: "act Player0 ThrowDisc", "act Game EndRound true",
    // "act Obstacle0 TakeDamage 1,0", "act Player1 CollectPowerup Powerup(Clone)#42",
    // "act RoundEndMenu UIResponse_Continue". A returned routine runs as a coroutine. "Adapter" is the
    // plug-in's adapter, as a dev console in the game calls it ("act Adapter DebugSetScoreGoal 2"),
    // and a public flag of it is set: "act Adapter AutoFightLocal true".
    static void Act(string target, string method, string[] args)
    {
        GameObject? go = target == "Adapter" ? null : Find(target) ?? throw new ArgumentException("no object " + target);
        foreach (object c in go != null ? go.GetComponentsInChildren<Component>(true).Where(c => c.gameObject == go).Cast<object>() : new object[] { Plugin.Instance.Adapter })
        {
            if (c.GetType().GetField(method) is FieldInfo flag && args.Length == 1)
            {
                flag.SetValue(c, Arg(args[0], flag.FieldType));
                Console.WriteLine($"{target} {method}: {flag.GetValue(c)}");
                return;
            }
            MethodInfo? m = Methods(c.GetType()).FirstOrDefault(m => m.Name == method
                && args.Length <= m.GetParameters().Length && args.Length >= m.GetParameters().Count(p => !p.IsOptional));
            if (m == null) continue;
            object?[] values = m.GetParameters().Select((p, i) => i < args.Length ? Arg(args[i], p.ParameterType) : p.DefaultValue).ToArray();
            object? result = m.Invoke(c, values);
            if (result is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
            else if (m.ReturnType != typeof(void)) Console.WriteLine($"{target} {method}: {Show(result)}");
            return;
        }
        throw new ArgumentException($"no method {method} on {target}");
    }

    // A value on one line: a list's or a dictionary's items, nested ones included.
    static string Show(object? value) => value switch
    {
        null => "null",
        string s => s,
        IDictionary d => "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => $"{k}: {Show(d[k])}")) + "}",
        IEnumerable items => "[" + string.Join(", ", items.Cast<object?>().Select(Show)) + "]",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    static IEnumerable<MethodInfo> Methods(Type? t)
    {
        for (; t != null; t = t.BaseType)
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                yield return m;
    }

    static object? Arg(string s, Type t)
    {
        if (t == typeof(string)) return s;
        if (t.IsEnum) return Enum.Parse(t, s, true);
        float[] v = t == typeof(Vector2) || t == typeof(Vector3) ? s.Split(',').Select(F).ToArray() : Array.Empty<float>();
        if (t == typeof(Vector2)) return new Vector2(v[0], v[1]);
        if (t == typeof(Vector3)) return new Vector3(v[0], v[1], v.Length > 2 ? v[2] : 0f);
        if (!typeof(Object).IsAssignableFrom(t)) return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        GameObject? go = Find(s);
        return t == typeof(GameObject) ? go : go?.GetComponentsInChildren<Component>(true).FirstOrDefault(t.IsInstanceOfType);
    }

    // An object by its name (active ones first), or by the #id that "see" prints after it.
    static GameObject? Find(string name)
    {
        GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
        int hash = name.IndexOf('#');
        if (hash >= 0) return all.FirstOrDefault(g => g.GetInstanceID().ToString() == name[(hash + 1)..]);
        return all.Where(g => g.name == name).OrderBy(g => g.activeInHierarchy ? 0 : 1).FirstOrDefault();
    }

    // The player's controller pushes the stick toward the spot, and the player gets there.
    static void Move(string name, float x, float y)
    {
        Player p = Find(name)?.GetComponent<Player>() ?? throw new ArgumentException("no player " + name);
        if (p.playerInput != null) p.playerInput.inputMove = (new Vector2(x, y) - (Vector2)p.transform.position).normalized;
        p.transform.position = new Vector3(x, y, p.transform.position.z);
    }

    // The round (its night and sudden death), its points and the match's winners, the players (with
    // their stick and buttons while set), then the discs, decoys, powerups, floors and obstacles
    // this machine shows.
    static void See()
    {
        GameManager? gm = Singleton<GameManager>.Instance;
        LevelManager? lm = Singleton<LevelManager>.Instance;
        if (gm != null)
            Console.WriteLine($"round {gm.roundNumber} ({gm.gameState}){(lm?.level?.isDarkLevel == true ? ", night" : "")}"
                + $"{(lm?.isLevelBoundaryShrinking == true ? ", sudden death: the arena shrinks" : "")}"
                + $", points {string.Join(", ", gm.matchScores.Select(s => $"Player{s.Key} {s.Value.Points}"))}"
                + (gm.matchWinners.Count > 0 ? ", winners " + string.Join(" ", gm.matchWinners.Select(w => "Player" + w)) : ""));
        foreach (Player p in gm?.players.Where(p => p != null) ?? Enumerable.Empty<Player>())
            Console.WriteLine($"{p.name}{(p.GetComponent<RemotePlayerMarker>() != null ? " (remote)" : "")} {Pos(p)} {p.actorState}"
                + $" discs {p.HasDiscs}{(p.IsShielded ? " shielded" : "")}{(p.activePowerup != 0 ? " " + p.activePowerup : "")}"
                + $"{(p.IsDashing ? " dashing" : "")}{(p.IsInvulnerable ? " invulnerable" : "")}{Input(p.playerInput)} \"{p.alertBar?.text?.text}\"{(p.awards.Count > 0 ? " awards: " + string.Join(", ", p.awards.Select(a => a.title)) : "")}");
        foreach (Disc d in Object.FindObjectsOfType<Disc>())
            Console.WriteLine($"{Id(d)} {Pos(d)} {d.movement} owner {(d.DiscOwner != null ? d.DiscOwner.name : "-")}");
        foreach (Decoy d in Object.FindObjectsOfType<Decoy>()) Console.WriteLine($"{Id(d)} {Pos(d)} {d.actorState}");
        foreach (Powerup b in Object.FindObjectsOfType<Powerup>()) Console.WriteLine($"{Id(b)} {Pos(b)} {b.power}");
        Level? level = lm?.level;
        if (level == null) return;
        foreach (FallingFloor f in level.allFallingFloors) Console.WriteLine($"{f.name} {f.fallState}");
        foreach (DestructableObstacle o in level.allInteractiveObstacles.OfType<DestructableObstacle>())
            Console.WriteLine($"{o.name} {(o.gameObject.activeSelf ? o.hitsLeft + " hits left" : "destroyed")}");
    }

    static string Input(PlayerInput? i) => i == null ? ""
        : (i.inputMove != Vector2.zero ? string.Format(CultureInfo.InvariantCulture, " stick ({0:0.##},{1:0.##})", i.inputMove.x, i.inputMove.y) : "")
        + (i.inputAttack ? " attack" : "") + (i.inputDash ? " dash" : "") + (i.inputThrowHeld ? " throw held" : "") + (i.inputThrow ? " throw" : "");

    static string Id(Component c) => c.name + "#" + c.gameObject.GetInstanceID();

    static string Pos(Component c) => string.Format(CultureInfo.InvariantCulture, "({0:0.##},{1:0.##})", c.transform.position.x, c.transform.position.y);

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
