// Stand-in for the game's screens as its scene builds them: the GUI canvas with the store window
// (list, Buy button, the Sell button alone on its tab, coins), and the HUD's build menu with its
// search box. Plain GameObject trees; nothing is drawn.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class Screen
{
    private static GameObject Part(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, params Type[] components)
    {
        var types = new Type[components.Length + 1];
        types[0] = typeof(RectTransform);
        components.CopyTo(types, 1);
        var go = new GameObject(name, types);
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return go;
    }

    private static TMP_Text Text(string name, Transform parent, string text, Vector2 pos, Vector2 size)
    {
        TMP_Text t = Part(name, parent, new Vector2(0.5f, 0.5f), pos, size, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        t.text = text;
        return t;
    }

    // The canvas, the store window on it, and the HUD's build menu.
    internal static void Build(ItemDrop coins)
    {
        GameObject gui = Part("GUI", null, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1920f, 1080f), typeof(Canvas));
        ((RectTransform)gui.transform).pivot = Vector2.zero;

        GameObject store = Part("Store", gui.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1920f, 1080f));
        store.SetActive(false);
        GameObject panel = Part("StorePanel", store.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600f, 700f), typeof(Image));
        Text("topic", panel.transform, "$store_topic", new Vector2(0f, 320f), new Vector2(500f, 40f));
        GameObject list = Part("ListArea", panel.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 20f), new Vector2(560f, 520f), typeof(Image), typeof(Mask));
        GameObject root = Part("ListRoot", list.transform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(560f, 0f));
        GameObject scroll = Part("Scrollbar", panel.transform, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(16f, 520f), typeof(Scrollbar));
        TMP_Text coinText = Text("coins", panel.transform, "0", new Vector2(-200f, -300f), new Vector2(150f, 40f));

        GameObject tooltip = Part("Tooltip", store.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, 100f));
        tooltip.SetActive(false);
        GameObject buy = Part("BuyButton", panel.transform, new Vector2(0.5f, 0f), new Vector2(120f, 40f), new Vector2(200f, 48f), typeof(Image), typeof(Button), typeof(UITooltip), typeof(UIGamePad));
        Text("Text", buy.transform, "$store_buy", Vector2.zero, new Vector2(200f, 48f));
        buy.GetComponent<UITooltip>().m_tooltipPrefab = tooltip;
        buy.GetComponent<UIGamePad>().m_hint = Part("gamepad_hint", buy.transform, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(32f, 32f), typeof(Image));

        GameObject sellTab = Part("SellPanel", panel.transform, new Vector2(0f, 0f), new Vector2(-60f, 40f), new Vector2(64f, 64f), typeof(Image));
        GameObject sell = Part("SellButton", sellTab.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(56f, 56f), typeof(Image), typeof(Button), typeof(UITooltip));
        sell.GetComponent<UITooltip>().m_text = "$store_sell";
        Text("Text", sell.transform, "$store_sell", Vector2.zero, new Vector2(56f, 20f)).gameObject.SetActive(false);
        Part("Image", sell.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(40f, 40f), typeof(Image));
        Part("gamepad_hint", sell.transform, new Vector2(1f, 1f), Vector2.zero, new Vector2(24f, 24f), typeof(Image));

        GameObject element = Part("ItemElement", store.transform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(540f, 40f), typeof(Image), typeof(Button));
        element.SetActive(false);
        Text("name", element.transform, "", new Vector2(-60f, 0f), new Vector2(360f, 40f));
        Text("price", element.transform, "", new Vector2(230f, 0f), new Vector2(80f, 40f));
        Part("icon", element.transform, new Vector2(0f, 0.5f), new Vector2(20f, 0f), new Vector2(32f, 32f), typeof(Image));
        Part("selected", element.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(540f, 40f), typeof(Image)).SetActive(false);

        StoreGui gui_ = store.AddComponent<StoreGui>();
        gui_.m_rootPanel = panel;
        gui_.m_buyButton = buy.GetComponent<Button>();
        gui_.m_sellButton = sell.GetComponent<Button>();
        gui_.m_listRoot = (RectTransform)root.transform;
        gui_.m_listElement = element;
        gui_.m_listScroll = scroll.GetComponent<Scrollbar>();
        gui_.m_coinPrefab = coins;
        gui_.m_coinText = coinText;
        store.SetActive(true);

        GameObject hud = Part("Hud", gui.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1920f, 1080f));
        hud.SetActive(false);
        GameObject buildHud = Part("BuildHud", hud.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(800f, 600f));
        GameObject search = Part("SearchField", buildHud.transform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(300f, 32f), typeof(Image), typeof(TMP_InputField), typeof(UIGamePad), typeof(LayoutElement));
        search.SetActive(false);
        GameObject area = Part("Text Area", search.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(280f, 28f), typeof(RectMask2D));
        TMP_InputField field = search.GetComponent<TMP_InputField>();
        field.textViewport = (RectTransform)area.transform;
        field.placeholder = Text("Placeholder", area.transform, "$hud_search", Vector2.zero, new Vector2(280f, 28f));
        field.textComponent = Text("Text", area.transform, "", Vector2.zero, new Vector2(280f, 28f));
        search.GetComponent<UIGamePad>().m_hint = Part("gamepad_hint", search.transform, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(24f, 24f), typeof(Image));
        BuildUi buildUi = buildHud.AddComponent<BuildUi>();
        buildUi.m_searchField = field;
        hud.AddComponent<Hud>().m_buildUi = buildUi;
        hud.SetActive(true);
    }
}
