// Stand-in for the game's assembly Assembly-CSharp-firstpass: the script classes the verified build lists.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public partial class GlobalFog : MonoBehaviour { }
}
namespace UnityStandardAssets.Water
{
    public partial class GerstnerDisplace : MonoBehaviour { }
    public partial class PlanarReflection : MonoBehaviour { }
    public partial class SpecularLighting : MonoBehaviour { }
    public partial class WaterBase : MonoBehaviour { }
    public partial class WaterTile : MonoBehaviour { }
}
