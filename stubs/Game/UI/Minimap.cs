// Stand-in for the game's Minimap (assembly_valheim), written from the mod's calls: map mode, a list of pins
// (AddPin/RemovePin), world<->map conversions and the private members the mod reaches by reflection or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinNameData
    {
        public TMP_Text PinNameText;
        public GameObject PinNameGameObject;
        public RectTransform PinNameRectTransform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextAndGameObject(GameObject text)
        {
            PinNameGameObject = text;
            PinNameText = text != null ? text.GetComponentInChildren<TMP_Text>() : null;
            PinNameRectTransform = text != null ? text.GetComponent<RectTransform>() : null;
        }
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public RectTransform m_uiElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap m_instance;
    public static Minimap instance => m_instance;

    public MapMode m_mode;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootLarge;
    public TMP_Text m_biomeNameLarge;
    public RectTransform m_largeMarker;
    public RectTransform m_largeShipMarker;
    public RectTransform m_windMarker;
    public RectTransform m_gamepadCrosshair;
    public GameObject m_sharedMapHint;
    public List<GameObject> m_hints = new List<GameObject>();
    public Toggle m_publicPosition;
    public Image m_selectedIcon0;
    public Image m_selectedIcon1;
    public Image m_selectedIcon2;
    public Image m_selectedIcon3;
    public Image m_selectedIcon4;
    public Image m_selectedIconDeath;
    public Image m_selectedIconBoss;
    public Image m_selectedIconPing;
    public float m_pinSizeSmall = 32f;
    public float m_textureSize = 256f;
    public float m_pixelSize = 64f;
    public float m_largeZoom = 0.1f;
    public bool[] m_explored;

    private List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;
    private GuiInputField m_nameInput;
    private float m_gamepadMoveSpeed = 0.33f;
    private PinData m_randEventAreaPin;
    private PinData m_randEventPin;
    private Vector3 m_mapOffset;

    public float LargeZoom { get => m_largeZoom; set => m_largeZoom = value; }

    private void Awake()
    {
        m_instance = this;
        m_explored = new bool[(int)m_textureSize * (int)m_textureSize];
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        UpdateMap(Player.m_localPlayer, Time.deltaTime, true);
        UpdatePins();
        UpdateEventPin();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (!takeInput) return;
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        if (ZInput.GetButtonUp("MapZoomOut")) m_largeZoom = Mathf.Min(1f, m_largeZoom * 2f);
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel != 0f) m_largeZoom = Mathf.Clamp(m_largeZoom - wheel * 0.1f, 0.01f, 1f);
    }

    /// <summary>
    /// Only clears the flag here, unlike the game, which creates and places the pins' icons on the
    /// map.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        m_pinUpdateRequired = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEventPin()
    {
    }

    public static bool IsOpen() => m_instance != null && m_instance.m_mode == MapMode.Large;

    /// <summary>
    /// Always false in this stub, unlike the game, which returns true while the pin name field is
    /// being typed in.
    /// </summary>
    public static bool InTextInput() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        CenterMap(point);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    /// <summary>
    /// Empty in this stub, unlike the game, where clicks on the large map act on pins.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
    }

    /// <summary>
    /// Empty in this stub, unlike the game, where a double click on the large map adds a pin.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick()
    {
    }

    /// <summary>
    /// Always false in this stub, unlike the game, which removes a pin near the pointer and reports
    /// whether it did.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePinUnderPointer()
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(Vector3 p, float radius)
    {
        WorldToPixel(p, out int px, out int py);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        bool changed = false;
        for (int y = py - r; y <= py + r; y++)
            for (int x = px - r; x <= px + r; x++)
                if (Explore(x, y)) changed = true;
        return changed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Explore(int x, int y)
    {
        int size = (int)m_textureSize;
        if (x < 0 || y < 0 || x >= size || y >= size || m_explored[y * size + x]) return false;
        m_explored[y * size + x] = true;
        return true;
    }

    private void WorldToPixel(Vector3 p, out int px, out int py)
    {
        int half = (int)m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    private void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float span = m_textureSize * m_pixelSize;
        mx = p.x / span + 0.5f;
        my = p.z / span + 0.5f;
    }

    private Vector2 MapPointToLocalGuiPos(float mx, float my, RawImage img)
    {
        Rect rect = img != null ? img.rectTransform.rect : new Rect(0f, 0f, 1f, 1f);
        return new Vector2((mx - 0.5f) * rect.width, (my - 0.5f) * rect.height);
    }

    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        float span = m_textureSize * m_pixelSize;
        return new Vector3(m_mapOffset.x + (mousePos.x / Mathf.Max(1, Screen.width) - 0.5f) * span * m_largeZoom, 0f,
            m_mapOffset.z + (mousePos.y / Mathf.Max(1, Screen.height) - 0.5f) * span * m_largeZoom);
    }

    private void CenterMap(Vector3 centerPoint)
    {
        m_mapOffset = centerPoint;
    }

    /// <summary>
    /// Both lookups return null in this stub, unlike the game, which returns the icon sprite for
    /// the pin type or location.
    /// </summary>
    private Sprite GetSprite(PinType type) => null;

    private Sprite GetLocationIcon(string name) => null;
}
