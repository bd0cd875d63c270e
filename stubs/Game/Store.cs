// Stand-in for the game's traders and their store window (Trader, StoreGui), the HUD's build menu
// whose search box the shop copies (Hud, BuildUi), tooltips and gamepad hints.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Trader : MonoBehaviour
{
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
    public EffectList m_randomBuyFX = new EffectList();
    // Goods another mod adds to this trader's list, after the trader's own.
    public List<TradeItem> m_otherModItems = new List<TradeItem>();

    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public Sprite m_icon;
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    // The trader's own goods whose key is set, then what another mod adds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        var items = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))
                items.Add(item);
        items.AddRange(m_otherModItems);
        return items;
    }

    /// <summary>
    /// The player argument is ignored and the store always opens with true returned; the game's
    /// Trader.Interact takes a Humanoid along with hold and alt flags instead.
    /// </summary>
    public bool Interact(Player user)
    {
        StoreGui.instance.Show(this);
        return true;
    }

    public void OnBought(TradeItem item) => m_randomBuyFX.Create(transform.position, Quaternion.identity);
    public void OnSold() => m_randomBuyFX.Create(transform.position, Quaternion.identity);
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public Scrollbar m_listScroll;
    public ItemDrop m_coinPrefab;
    public TMP_Text m_coinText;
    public EffectList m_buyEffects = new EffectList();
    public EffectList m_sellEffects = new EffectList();
    public float m_hideDistance = 5f;
    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;
    private List<GameObject> m_itemList = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_rootPanel.SetActive(false);
        m_buyButton.onClick.AddListener(BuySelectedItem);
        m_sellButton.onClick.AddListener(OnSellItem);
    }

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    // Leaves on Esc or E, or once the player is too far from the trader; keeps Buy and the coins current.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_rootPanel.activeSelf) return;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || m_trader == null
            || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance
            || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.E))
        {
            Hide();
            return;
        }
        UpdateBuyButton();
        m_coinText.text = Coins().ToString();
    }

    private int Coins() => Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);

    // One element per line of the trader's list, in order; a click selects it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FillList()
    {
        foreach (GameObject element in m_itemList) Destroy(element);
        m_itemList.Clear();
        if (m_trader == null) return;
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        int coins = Coins();
        for (int i = 0; i < items.Count; i++)
        {
            Trader.TradeItem item = items[i];
            GameObject element = Instantiate(m_listElement, m_listRoot);
            element.SetActive(true);
            string name = item.m_prefab != null ? item.m_prefab.m_itemData.m_shared.m_name : item.m_name;
            TMP_Text text = element.transform.Find("name").GetComponent<TMP_Text>();
            text.text = Localization.instance.Localize(name) + (item.m_stack > 1 ? " x" + item.m_stack : "");
            TMP_Text price = element.transform.Find("price").GetComponent<TMP_Text>();
            price.text = item.m_price.ToString();
            price.color = item.m_price <= coins ? Color.white : new Color(1f, 0.3f, 0.3f);
            element.transform.Find("icon").GetComponent<Image>().sprite = item.m_prefab != null ? item.m_prefab.m_itemData.GetIcon() : item.m_icon;
            int index = i;
            element.GetComponent<Button>().onClick.AddListener(() => SelectItem(index, false));
            m_itemList.Add(element);
        }
        SelectItem(GetSelectedItemIndex(), false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int GetSelectedItemIndex() => Math.Max(0, m_trader.GetAvailableItems().IndexOf(m_selectedItem));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectItem(int index, bool center)
    {
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        m_selectedItem = index >= 0 && index < items.Count ? items[index] : null;
        for (int i = 0; i < m_itemList.Count; i++)
            m_itemList[i].transform.Find("selected").gameObject.SetActive(i == index);
        UpdateBuyButton();
    }

    // On when the player can pay and has room.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBuyButton()
    {
        UITooltip tip = m_buyButton.GetComponent<UITooltip>();
        Trader.TradeItem item = m_selectedItem;
        bool pay = item != null && Coins() >= item.m_price;
        bool room = item != null && (item.m_prefab == null || Player.m_localPlayer.GetInventory().CanAddItem(item.m_prefab.gameObject, item.m_stack));
        m_buyButton.interactable = pay && room;
        tip.m_text = item == null ? "" : !pay ? "$msg_missingrequirement" : !room ? "$inventory_full" : "";
    }

    // Takes the coins, puts the stack in the bag and thanks the trader.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuySelectedItem()
    {
        Trader.TradeItem item = m_selectedItem;
        Player player = Player.m_localPlayer;
        if (item == null || item.m_prefab == null || player == null || Coins() < item.m_price
            || !player.GetInventory().CanAddItem(item.m_prefab.gameObject, item.m_stack)) return;
        Inventory inventory = player.GetInventory();
        inventory.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, item.m_price);
        inventory.AddItem(item.m_prefab.gameObject.name, item.m_stack, item.m_prefab.m_itemData.m_quality, 0, player.GetPlayerID(), "");
        m_buyEffects.Create(transform.position, Quaternion.identity);
        item.m_buyPlayerEffects.Create(player.transform.position, Quaternion.identity);
        player.ShowPickupMessage(item.m_prefab.m_itemData, item.m_stack);
        m_trader.OnBought(item);
        FillList();
    }

    // The game's Sell button: one stack of valuables for its worth.
    private void OnSellItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_trader == null) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData valuable = inventory.GetAllItems().Find(i => i.m_shared.m_value > 0 && !player.IsItemEquiped(i));
        if (valuable == null) return;
        int worth = valuable.m_shared.m_value * valuable.m_stack;
        inventory.RemoveItem(valuable);
        inventory.AddItem(m_coinPrefab.gameObject.name, worth, 1, 0, 0L, "");
        m_sellEffects.Create(transform.position, Quaternion.identity);
        m_trader.OnSold();
        player.Message(MessageHud.MessageType.Center, "$msg_sold " + valuable.m_stack + " " + valuable.m_shared.m_name + ": " + worth + " $item_coins");
    }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;

    private void Awake() => instance = this;
}

public class BuildUi : MonoBehaviour
{
    internal TMP_InputField m_searchField;
}
