// Stand-in for the game's assembly Unity.Postprocessing.Runtime: the script classes the verified build lists.
using UnityEngine;

namespace UnityEngine.Rendering.PostProcessing
{
    public partial class PostProcessLayer : MonoBehaviour { }
    public partial class PostProcessVolume : MonoBehaviour { }
}
