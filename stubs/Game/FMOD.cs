// Stand-in for FMOD (FMOD Studio and its Unity integration, the audio middleware the game ships), with only what BoomOnline calls.
namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT }

    public struct EventInstance
    {
        private readonly string? _path;
        private bool _released;

        public EventInstance(string path) { _path = path; _released = false; }

        public bool isValid() => _path != null && !_released;

        public void stop(STOP_MODE mode) { }

        public void release() => _released = true;
    }
}

namespace FMODUnity
{
    // BoomOnline imports this namespace and calls nothing in it.
    public static class RuntimeManager { }
}
