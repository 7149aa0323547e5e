// Stand-in for MenuLib, the game's menu-building library, which can't be had here: it builds pages
// and elements as GameObjects with components, keeps the open pages and each page's elements in order,
// and lets a test press, flip, move and type into the elements. It draws and lays out nothing:
// positions, paddings, spacing, page dimmers and the toggle, slider and input field display texts are
// taken and not used.
//
// Pages: the open pages are a stack, bottom first. OpenPage(false) opens a base page: every other
// open page is closed and it sits at the bottom. OpenPage(true) adds the page on top of those open.
// CloseAllPagesAddedOnTop closes every page added on top, leaving the base page; ClosePage(true)
// closes the page and the pages added on top after it; PressEscape runs onEscapePressed and closes the
// page alone unless that returned false. A closed page is hidden at once and, unless cached, destroyed
// (at the end of the frame, as Unity does). So a left page opened with false is the base and a right
// page opened with true is on top of it: closing the pages on top drops the right page and keeps the
// left one.
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        private static readonly List<Action<Transform>> lobbyBuilders = new List<Action<Transform>>();
        internal static readonly List<REPOPopupPage> openPages = new List<REPOPopupPage>();

        // The pages open now, bottom first.
        public static IReadOnlyList<REPOPopupPage> OpenPages => openPages.Where(p => p != null).ToList().AsReadOnly();

        public static void AddElementToLobbyMenu(Action<Transform> builder) => lobbyBuilders.Add(builder);

        // Called by the game's lobby menu when it opens: runs every lobby builder, in the order added.
        public static void OpenLobbyMenu(Transform parent)
        {
            foreach (Action<Transform> builder in lobbyBuilders.ToList()) builder(parent);
        }

        public static void CloseAllPagesAddedOnTop()
        {
            foreach (REPOPopupPage page in openPages.Where(p => p != null && p.addedOnTop).ToList()) page.ClosePage(false);
        }

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool shouldCachePage, bool pageDimmerVisibility, float spacing)
        {
            var page = new GameObject(headerText, typeof(RectTransform)).AddComponent<REPOPopupPage>();
            page.cached = shouldCachePage;
            var mask = new GameObject("Mask", typeof(RectTransform));
            mask.transform.SetParent(page.transform);
            page.maskRectTransform = (RectTransform)mask.transform;
            // The stand-in's page size.
            page.maskRectTransform.sizeDelta = new Vector2(300f, 360f);
            var scroll = new GameObject("Scroll View", typeof(RectTransform));
            scroll.transform.SetParent(mask.transform);
            page.scrollView = scroll.AddComponent<REPOScrollView>();
            return page;
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition)
        {
            REPOButton button = CreateElement<REPOButton>("Button - " + text, parent, localPosition);
            button.labelTMP = CreateText(button, text);
            button.onClick = onClick;
            return button;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition)
        {
            REPOLabel label = CreateElement<REPOLabel>("Label - " + text, parent, localPosition);
            label.labelTMP = CreateText(label, text);
            return label;
        }

        public static REPOSpacer CreateREPOSpacer(Transform parent, Vector2 localPosition, Vector2 size)
        {
            REPOSpacer spacer = CreateElement<REPOSpacer>("Spacer", parent, localPosition);
            spacer.rectTransform.sizeDelta = size;
            return spacer;
        }

        // Toggle labels start bold.
        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition, string leftButtonText, string rightButtonText, bool defaultValue)
        {
            REPOToggle toggle = CreateElement<REPOToggle>("Toggle - " + text, parent, localPosition);
            toggle.labelTMP = CreateText(toggle, text);
            toggle.labelTMP.fontStyle = FontStyles.Bold;
            toggle.onToggle = onToggle;
            toggle.SetState(defaultValue, false);
            return toggle;
        }

        // A whole-number slider.
        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent, Vector2 localPosition, int min, int max, int defaultValue, string prefix, string postfix, REPOSlider.BarBehavior barBehavior)
        {
            REPOSlider slider = CreateElement<REPOSlider>("Slider - " + text, parent, localPosition);
            slider.labelTMP = CreateText(slider, text);
            slider.Setup(min, max, 0, v => onValueChanged?.Invoke((int)v), defaultValue);
            return slider;
        }

        // A slider whose values are rounded to `precision` decimals.
        public static REPOSlider CreateREPOSlider(string text, string description, Action<float> onValueChanged, Transform parent, Vector2 localPosition, float min, float max, int precision, float defaultValue, string prefix, string postfix, REPOSlider.BarBehavior barBehavior)
        {
            REPOSlider slider = CreateElement<REPOSlider>("Slider - " + text, parent, localPosition);
            slider.labelTMP = CreateText(slider, text);
            slider.Setup(min, max, precision, onValueChanged, defaultValue);
            return slider;
        }

        public static REPOInputField CreateREPOInputField(string labelText, Action<string> onValueChanged, Transform parent, Vector2 localPosition, bool onlyNotifyOnSubmit, string placeholder, string defaultValue)
        {
            REPOInputField input = CreateElement<REPOInputField>("Input Field - " + labelText, parent, localPosition);
            input.labelTMP = CreateText(input, labelText);
            input.onValueChanged = onValueChanged;
            input.SetValue(defaultValue, false);
            return input;
        }

        private static T CreateElement<T>(string name, Transform parent, Vector2 localPosition) where T : REPOElement
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent);
            ((RectTransform)go.transform).anchoredPosition = localPosition;
            return go.AddComponent<T>();
        }

        // The element's text, on a child object with its own RectTransform.
        private static TextMeshProUGUI CreateText(REPOElement element, string text)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(element.transform);
            var tmp = go.GetComponent<TextMeshProUGUI>();
            tmp.text = text;
            return tmp;
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public abstract class REPOElement : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide { Left, Right }

        private readonly List<RectTransform> elements = new List<RectTransform>();
        internal bool addedOnTop, cached;

        public REPOScrollView scrollView;
        public RectTransform maskRectTransform;
        // Runs on Escape; returning false keeps the page open.
        public Func<bool> onEscapePressed;

        // Every element added, in order.
        public IReadOnlyList<RectTransform> Elements => elements.AsReadOnly();

        // The builder gets the page as parent; the elements it adds there are kept.
        public void AddElement(Action<Transform> builder)
        {
            builder(transform);
            elements.AddRange(GetComponentsInChildren<REPOElement>(true)
                .Where(e => e.transform.parent == transform && !elements.Contains(e.rectTransform))
                .Select(e => e.rectTransform));
        }

        // The builder runs now, with the scroll view as parent; the element it returns is kept and
        // gets a REPOScrollViewElement.
        public void AddElementToScrollView(Func<Transform, RectTransform> builder, float topPadding = 0f, float bottomPadding = 0f)
        {
            RectTransform element = builder(scrollView.transform);
            if (element == null) return;
            if (element.GetComponent<REPOScrollViewElement>() == null) element.gameObject.AddComponent<REPOScrollViewElement>();
            elements.Add(element);
        }

        public void OpenPage(bool openOnTop)
        {
            if (!openOnTop)
                foreach (REPOPopupPage page in MenuAPI.openPages.Where(p => p != this).ToList()) page.ClosePage(false);
            MenuAPI.openPages.Remove(this);
            addedOnTop = openOnTop;
            gameObject.SetActive(true);
            MenuAPI.openPages.Add(this);
        }

        public void ClosePage(bool closePagesAddedOnTop)
        {
            int index = MenuAPI.openPages.IndexOf(this);
            if (closePagesAddedOnTop && index >= 0)
                foreach (REPOPopupPage page in MenuAPI.openPages.Skip(index + 1).Where(p => p != null && p.addedOnTop).ToList()) page.ClosePage(false);
            MenuAPI.openPages.Remove(this);
            gameObject.SetActive(false);
            if (!cached) Destroy(gameObject);
        }

        public void PressEscape()
        {
            if (onEscapePressed == null || onEscapePressed()) ClosePage(false);
        }
    }

    public class REPOScrollView : MonoBehaviour
    {
        public float scrollSpeed = 1f;
    }

    // Hiding an element deactivates its object.
    public class REPOScrollViewElement : MonoBehaviour
    {
        public bool visibility
        {
            get => gameObject.activeSelf;
            set => gameObject.SetActive(value);
        }
    }

    public class REPOButton : REPOElement
    {
        public TextMeshProUGUI labelTMP;
        internal Action onClick;

        public void Press() => onClick?.Invoke();
    }

    public class REPOLabel : REPOElement
    {
        public TextMeshProUGUI labelTMP;
    }

    public class REPOSpacer : REPOElement
    {
    }

    public class REPOToggle : REPOElement
    {
        public TextMeshProUGUI labelTMP;
        internal Action<bool> onToggle;

        public bool state { get; private set; }

        public void SetState(bool value, bool invokeCallback)
        {
            state = value;
            if (invokeCallback) onToggle?.Invoke(value);
        }
    }

    public class REPOSlider : REPOElement
    {
        public enum BarBehavior { UpdateWithValue, StaticAtMinimum, StaticAtMaximum }

        public TextMeshProUGUI labelTMP;
        private Action<float> onValueChanged;
        private int precision;

        public float value { get; private set; }
        public float min { get; private set; }
        public float max { get; private set; }

        internal void Setup(float min, float max, int precision, Action<float> onValueChanged, float defaultValue)
        {
            this.min = min;
            this.max = max;
            this.precision = precision;
            this.onValueChanged = onValueChanged;
            SetValue(defaultValue, false);
        }

        // Kept within min..max and rounded to the slider's decimals (none for whole-number sliders).
        public void SetValue(float value, bool invokeCallback)
        {
            float rounded = (float)Math.Round(Mathf.Clamp(value, min, max), precision);
            this.value = Mathf.Clamp(rounded, min, max);
            if (invokeCallback) onValueChanged?.Invoke(this.value);
        }
    }

    public class REPOInputField : REPOElement
    {
        public TextMeshProUGUI labelTMP;
        internal Action<string> onValueChanged;

        public string value { get; private set; }

        public void SetValue(string value, bool invokeCallback)
        {
            this.value = value;
            if (invokeCallback) onValueChanged?.Invoke(value);
        }
    }
}
