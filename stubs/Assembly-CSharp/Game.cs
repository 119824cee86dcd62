// Stand-in for the game's assembly Assembly-CSharp: nested types of the game's classes.
public partial class ItemManager { public enum ItemSyncType { Character, World, Container, Deleted } }
public partial class GlobalAudioManager { public enum Sounds { none = 0, CierzoDay, CierzoNight, ChersoneseDay, ChersoneseNight } }
public class Effect : UnityEngine.MonoBehaviour { }
