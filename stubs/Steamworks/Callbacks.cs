// Stand-in for the Steam client API (Steamworks): call results and callbacks, delivered only by
// SteamAPI.RunCallbacks on the caller's thread, to the running user that registered them.
using System.Collections.Generic;

namespace Steamworks;

public static class SteamAPI
{
    /// <summary>Delivers what is due for the current user (BOOM_STEAM_ID); nothing when Steam isn't running.</summary>
    public static void RunCallbacks()
    {
        var user = Local.CurrentUserOrNull();
        if (user == null) return;
        user.Pump();
        // What a delivery queues waits for the next call.
        for (int n = user.Due.Count; n > 0; n--)
            user.Due.Dequeue()();
    }
}

public sealed class CallResult<T> where T : struct
{
    public delegate void APIDispatchDelegate(T param, bool bIOFailure);

    private static readonly Dictionary<ulong, CallResult<T>> Waiting = new Dictionary<ulong, CallResult<T>>();
    private APIDispatchDelegate? _func;
    private ulong _handle;

    private CallResult(APIDispatchDelegate? func) { _func = func; }

    public static CallResult<T> Create(APIDispatchDelegate? func = null) => new CallResult<T>(func);

    public void Set(SteamAPICall_t call, APIDispatchDelegate? func = null)
    {
        Cancel();
        if (func != null) _func = func;
        _handle = call.Handle;
        Waiting[_handle] = this;
    }

    public bool IsActive() => _handle != 0;

    public void Cancel()
    {
        if (_handle == 0) return;
        Waiting.Remove(_handle);
        _handle = 0;
    }

    internal static void Deliver(ulong handle, T result)
    {
        if (!Waiting.Remove(handle, out var target)) return;
        target._handle = 0;
        target._func?.Invoke(result, false);
    }
}

public sealed class Callback<T> where T : struct
{
    public delegate void DispatchDelegate(T param);

    private static readonly List<Callback<T>> All = new List<Callback<T>>();
    private readonly string? _owner;
    private readonly DispatchDelegate _func;

    private Callback(string? owner, DispatchDelegate func) { _owner = owner; _func = func; }

    /// <summary>Registers for the user running when it is created.</summary>
    public static Callback<T> Create(DispatchDelegate func)
    {
        var cb = new Callback<T>(Local.CurrentUserOrNull()?.Key, func);
        All.Add(cb);
        return cb;
    }

    public void Dispose() => All.Remove(this);

    internal static void Raise(string owner, T value)
    {
        foreach (var cb in All.ToArray())
            if (cb._owner == owner && All.Contains(cb)) cb._func(value);
    }
}
