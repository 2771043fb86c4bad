// Stand-in for I2 Localization (the localization middleware the game ships), with only what BoomOnline calls.
namespace I2.Loc
{
    public class Localize : UnityEngine.MonoBehaviour
    {
        public void OnLocalize(bool force) { }
    }
}
