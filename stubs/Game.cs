// Stand-ins for the game's own classes that the mod reads or switches: the pointer renderer, the
// code-entry behaviours and the menu base class. Plain fields, set by the host's scene.
using UnityEngine;

namespace Il2Cpp
{
    public sealed class CustomCursorRenderer : MonoBehaviour
    {
        public static bool DrawCursor { get; set; }
    }

    public sealed class StatsDisplay : MonoBehaviour { public int _resetCodeIndex; }
    public sealed class UITradingPost : MonoBehaviour { public int _debugCodeIndex; }
    public sealed class UIEventManager : MonoBehaviour { public int _debugCodeIndex; }
}

namespace Il2CppSummertimeMadness
{
    public sealed class SteamHelper : MonoBehaviour { public int _resetCodeIndex; }
}

namespace Il2CppBluePrince.UI
{
    public class UIScreen : MonoBehaviour
    {
        public static bool AnyOpened { get; set; }
    }
}
