// Stand-in for the game's map: its mode, pins, the land explored (circles around the spots seen),
// and the clicks on the large map (a click toggles the pin under it, a double click adds a pin).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_checked;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    // The large map's centre in the world, and metres per screen point; the screen is 1920 x 1080.
    public Vector3 m_mapCenter;
    public float m_pixelSize = 8f;
    private List<PinData> m_pins = new List<PinData>();
    private List<KeyValuePair<Vector3, float>> m_explored = new List<KeyValuePair<Vector3, float>>();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode) => m_mode = mode;

    public List<PinData> GetPins() => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "" };
        m_pins.Add(pin);
        return pin;
    }

    // A pin of the kind and name already there says false.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        if (m_pins.Any(p => p.m_type == type && p.m_name == name && Vector3.Distance(p.m_pos, pos) < 1f)) return false;
        AddPin(pos, type, name);
        if (showMap) SetMapMode(MapMode.Large);
        return true;
    }

    internal void Explore(Vector3 p, float radius)
    {
        if (!m_explored.Any(e => Vector3.Distance(e.Key, p) + radius <= e.Value)) m_explored.Add(new KeyValuePair<Vector3, float>(p, radius));
    }

    public bool IsExplored(Vector3 p) => m_explored.Any(e => Flat(e.Key, p) <= e.Value);

    private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

    private Vector3 ScreenToWorldPoint(Vector3 screen) =>
        m_mapCenter + new Vector3((screen.x - 960f) * m_pixelSize, 0f, (screen.y - 540f) * m_pixelSize);

    public Vector3 WorldToScreenPoint(Vector3 world) =>
        new Vector3(960f + (world.x - m_mapCenter.x) / m_pixelSize, 540f + (world.z - m_mapCenter.z) / m_pixelSize, 0f);

    private PinData GetClosestPin(Vector3 pos, float radius, bool mergeEqual = true) =>
        m_pins.Where(p => Flat(p.m_pos, pos) < radius).OrderBy(p => Flat(p.m_pos, pos)).FirstOrDefault();

    private float PinInteractRadius => 16f * m_pixelSize;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        if (m_mode != MapMode.Large) return;
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick()
    {
        if (m_mode == MapMode.Large) AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Icon0, "");
    }
}
