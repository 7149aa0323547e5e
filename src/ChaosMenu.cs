/*
 * Builds a two-pane lobby menu for the mod's settings, offered only to the host or in
 * singleplayer. Register adds a lobby button that calls Open. Open fills a fixed left page with
 * player settings and one button per category. Select rebuilds the right page from that category's
 * Build delegate. The builder helpers add to whichever page the shared target field points at, so
 * target must be set before anything is built. Controls write straight into their ConfigEntry, and
 * most call RefreshLabels so the category buttons show current on/off state and highlight the
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace ChaosParty;

internal static class ChaosMenu
{
    static REPOPopupPage left;
    static REPOPopupPage right;
    /// <summary>
    /// Page that Toggle, Label, Button, the sliders and TextInput add to; Open points it at the
    /// left page and Select at each new right page.
    /// </summary>
    static REPOPopupPage target;
    /// <summary>
    /// Rebuilt on every Open, so each Category's Button refers to the current left page only.
    /// </summary>
    static List<Category> categories;
    /// <summary>
    /// Kept between openings of the menu; Open clamps it to the category range before using it.
    /// </summary>
    static int selected;

    /// <summary>
    /// Orange label colour for the selected category button; the others use Normal.
    /// </summary>
    static readonly Color Selected = new(1f, 0.61f, 0f);
    static readonly Color Normal = Color.white;

    /// <summary>
    /// One right-page tab. Features lists the switches counted in its button label, Build adds its
    /// controls to target, and Button is assigned when Open creates the left-page entry.
    /// </summary>
    class Category
    {
        public string Name;
        public Func<ConfigEntry<bool>[]> Features;
        public Action Build;
        public REPOButton Button;
    }

    internal static void Register()
    {
        MenuAPI.AddElementToLobbyMenu(parent =>
        {
            // Non-hosts in multiplayer get no button at all, so only the host or a singleplayer
            // game can reach these settings.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            MenuAPI.CreateREPOButton("Chaos Party", Open, parent,
                new Vector2(Plugin.LobbyButtonX.Value, Plugin.LobbyButtonY.Value)).labelTMP.fontSize = 28f;
        });
    }

    static List<Category> Categories()
    {
        // A fresh list on each call, so Button starts null until Open assigns it, and Features
        // delegates read the live config entries each time they run.
        return new List<Category>
        {
            new Category
            {
                Name = "Presets",
                Features = () => new ConfigEntry<bool>[0],
                Build = () =>
                {
                    Label("Sets every gameplay setting at once. Lobby size, Base Players and the event list stay as they are.", 16f);
                    foreach (Preset preset in Presets.All)
                    {
                        // The green ACTIVE tag is only computed while the page is built;
                        // ApplyPreset rebuilds the page through Select so the tag moves to the
                        // applied preset.
                        string active = Presets.Matches(preset) ? "  <color=#3dff6e><size=70%>ACTIVE</size></color>" : "";
                        Button(preset.Name + active, () => ApplyPreset(preset));
                        Label("<color=#9a9a9a>" + preset.Description + "</color>", 15f);
                    }
                },
            },
            new Category
            {
                Name = "Difficulty",
                Features = () => new[] { Plugin.ScalingEnabled, Plugin.HealthEnabled, Plugin.HaulEnabled },
                Build = () =>
                {
                    Section("Party Scaling", Plugin.ScalingEnabled, null, kids =>
                    {
                        kids.Add(IntSlider("Base Players", "Scaling starts above this many players.", Plugin.BasePlayers, 1, 20));
                        // PercentSlider with max 50 offers +0% to +50%, stored as 0 to 0.5.
                        kids.Add(PercentSlider("Map Size", "Extra map size per player above Base Players.", Plugin.MapPerPlayer, 50));
                        kids.Add(PercentSlider("Enemies", "Extra enemies per player above Base Players.", Plugin.EnemyPerPlayer, 50));
                        kids.Add(PercentSlider("Loot", "Extra loot per player above Base Players. The haul goal follows it.", Plugin.LootPerPlayer, 50));
                    });
                    Section("Enemy Health", Plugin.HealthEnabled, null, kids =>
                    {
                        kids.Add(FloatSlider("Multiplier", "Base enemy health multiplier.", Plugin.HealthBase, 0.2f, 5f, "x", ""));
                        kids.Add(PercentSlider("Per Extra Player", "Extra enemy health per player above Base Players.", Plugin.HealthPerPlayer, 50));
                    });
                    Section("Haul Goal", Plugin.HaulEnabled, null, kids =>
                    {
                        kids.Add(FloatSlider("Multiplier", "Haul goal multiplier. Stacks with Party Scaling loot.", Plugin.HaulMultiplier, 0.2f, 5f, "x", ""));
                    });
                },
            },
            new Category
            {
                Name = "Upgrades",
                Features = () => new[] { Plugin.SharedUpgrades, Plugin.FullReroll, Plugin.ShopEnabled },
                Build = () =>
                {
                    Section("Shared Upgrades", Plugin.SharedUpgrades, null, kids =>
                    {
                        // Max 200 allows up to +200%, stored as 2.0, so a second player could
                        // triple the base price.
                        kids.Add(PercentSlider("Price Per Extra Player", "Each player above one adds this much of the base price.", Plugin.SharedUpgradeCostPerPlayer, 200));
                        kids.Add(PercentSlider("Price Per Level", "Each purchase of an upgrade raises its next price by this much of the base.", Plugin.SharedUpgradeCostPerLevel, 50));
                    });
                    Section("Full Shop Reroll", Plugin.FullReroll, null, kids =>
                    {
                        kids.Add(Toggle("Unlimited Rerolls", Plugin.UnlimitedRerolls, _ => RefreshLabels(), false));
                    });
                    Section("Bigger Shop", Plugin.ShopEnabled, null, kids =>
                    {
                        kids.Add(FloatSlider("Shop Size", "How much more the shop stocks (items, crystals, upgrades, health packs).", Plugin.ShopSize, 1f, 5f, "x", ""));
                    });
                },
            },
            new Category
            {
                Name = "Chaos",
                Features = () => new[] { Plugin.EventsEnabled, Plugin.BonusEnabled, Plugin.TotemEnabled, Plugin.RecapEnabled },
                Build = () =>
                {
                    Section("Random Events", Plugin.EventsEnabled, null, kids =>
                    {
                        kids.Add(IntSlider("Chance", "Chance per level that a random event happens.", Plugin.EventChance, 0, 100, "", "%"));
                        kids.Add(IntSlider("Boost Strength", "Upgrade levels given by temporary boost events.", Plugin.EventBoost, 1, 10, "+", ""));
                        kids.Add(Toggle("Announce Out Loud", Plugin.EventSpeak, null, false));
                    });
                    Section("Extraction Bonuses", Plugin.BonusEnabled, null, kids =>
                    {
                        kids.Add(IntSlider("Per Extraction", "Random upgrades for everyone per completed extraction.", Plugin.BonusPerExtraction, 0, 5));
                        kids.Add(IntSlider("Full Clear Bonus", "Extra random upgrades when every extraction is done.", Plugin.BonusFullClear, 0, 5));
                        kids.Add(Toggle("Same For Everyone", Plugin.BonusSameForAll, null, false));
                    });
                    Section("Totem of Undying", Plugin.TotemEnabled, null, kids =>
                    {
                        kids.Add(TextInput("Totem Item", Plugin.TotemItem, "Rubber Duck"));
                        kids.Add(IntSlider("Health", "Health you come back with.", Plugin.TotemHeal, 1, 200));
                        kids.Add(IntSlider("Speed Boost", "Speed levels on pop. They fade one by one.", Plugin.TotemSpeed, 0, 10, "+", ""));
                        kids.Add(FloatSlider("Speed Duration", "Seconds until the speed boost is gone.", Plugin.TotemSpeedDuration, 1f, 20f, "", "s"));
                        kids.Add(FloatSlider("Shield", "Seconds after the pop where deaths are undone.", Plugin.TotemShield, 0f, 5f, "", "s"));
                    });
                    Section("Level Recap", Plugin.RecapEnabled, null, kids =>
                    {
                        // The recap has no settings of its own, so a grey description label
                        // becomes the section's only child and hides or shows with the switch;
                        // info is read from the builder the same way the helpers return their
                        // element.
                        RectTransform info = null;
                        target.AddElementToScrollView(p =>
                        {
                            REPOLabel label = MenuAPI.CreateREPOLabel("<color=#9a9a9a>Awards after the last extraction: MVP, top hauler, kills, loot broken, deaths.</color>", p, default);
                            Wrap(label, 15f);
                            info = label.rectTransform;
                            return info;
                        }, 0f, 0f);
                        kids.Add(info);
                    });
                },
            },
            new Category
            {
                Name = "Events",
                Features = () => Events.All.Select(d => d.Enabled).Where(e => e != null).ToArray(),
                Build = () =>
                {
                    // A red warning is shown when the master Random Events switch on the Chaos
                    // page is off.
                    if (!Plugin.EventsEnabled.Value)
                        Label("<color=#ff7a6b>Random Events is OFF (Chaos page).</color>", 18f);
                    // Both buttons go through SetAllEvents, which rebuilds this page so every
                    // toggle shows its new value.
                    Button("All On", () => SetAllEvents(true));
                    Button("All Off", () => SetAllEvents(false));

                    (string Title, Func<Events.Def, bool> Match)[] groups =
                    {
                        ("Level Changes", d => d.Kind == default && d.Temp == null && d.Gifts == 0),
                        ("Boosts", d => d.Kind == default && d.Temp != null),
                        ("Gifts", d => d.Kind == default && d.Temp == null && d.Gifts > 0),
                        ("Special", d => d.Kind != default),
                    };
                    foreach (var group in groups)
                    {
                        List<Events.Def> defs = Events.All.Where(d => d.Enabled != null && group.Match(d)).ToList();
                        // Groups with no switchable events get no heading.
                        if (defs.Count == 0) continue;
                        Label(group.Title, 22f, 12f);
                        foreach (Events.Def def in defs)
                            Toggle(def.Name, def.Enabled, _ => RefreshLabels(), false);
                    }
                },
            },
        };
    }

    /// <summary>
    /// Select rebuilds the current right page so every control and the ACTIVE tag reflect the
    /// preset just applied.
    /// </summary>
    static void ApplyPreset(Preset preset)
    {
        Presets.Apply(preset);
        Select(selected);
    }

    /// <summary>
    /// Only events with an Enabled entry are changed; the page is then rebuilt so the toggles show
    /// the new values.
    /// </summary>
    static void SetAllEvents(bool on)
    {
        foreach (Events.Def def in Events.All)
        {
            if (def.Enabled != null) def.Enabled.Value = on;
        }
        Select(selected);
    }

    static void Open()
    {
        // Closes pages left open on top before new ones are created.
        MenuAPI.CloseAllPagesAddedOnTop();
        categories = Categories();
        // Clamping keeps a remembered index valid if the category count is smaller than before.
        selected = Mathf.Clamp(selected, 0, categories.Count - 1);

        left = MenuAPI.CreateREPOPopupPage($"Chaos Party <size=45%><color=#9a9a9a>v{Plugin.DisplayVersion}</color></size>", REPOPopupPage.PresetSide.Left, false, true, 4f);
        // Escape on the left page closes all pages added on top, so the right page goes with it.
        left.onEscapePressed = () =>
        {
            MenuAPI.CloseAllPagesAddedOnTop();
            return true;
        };
        left.AddElement(p => MenuAPI.CreateREPOButton("Back", () => left.ClosePage(true), p, new Vector2(66f, 18f)));

        // The left page's own sections must be built while target is the left page, before Select
        // points it at a right page.
        target = left;
        // Switching Unlimited Players, or moving Max Players, calls Players.SyncLiveRoom at once.
        Section("Unlimited Players", Plugin.PlayersEnabled, _ => Players.SyncLiveRoom("Menu"), kids =>
        {
            kids.Add(IntSlider("Max Players", $"Up to {Players.SliderMax} (server limit). Applies right away.", Plugin.MaxPlayers, 2, Players.SliderMax, "", "",
                _ => Players.SyncLiveRoom("Menu")));
        });

        // Max Upgrades is kept out of the Late Join children list, so Section does not control it;
        // showKitMax shows it only while both Late Join and Starter Kit are on.
        List<RectTransform> kitMax = new();
        Action showKitMax = () => SetVisible(kitMax, Plugin.LateJoinEnabled.Value && Plugin.StarterKitEnabled.Value);
        Section("Late Join", Plugin.LateJoinEnabled, _ => showKitMax(), kids =>
        {
            kids.Add(Toggle("Starter Kit", Plugin.StarterKitEnabled, _ => showKitMax(), false));
            kitMax.Add(IntSlider("Max Upgrades", "One upgrade per 3 levels, up to this many.", Plugin.StarterKitMax, 0, 10, "+", ""));
        });
        // Sets the starting visibility after Section applied its own, since Section does not
        // control kitMax.
        showKitMax();

        for (int i = 0; i < categories.Count; i++)
        {
            // Copies the loop variable so each button's closure selects its own category rather
            // than the last one.
            int index = i;
            Category category = categories[i];
            left.AddElementToScrollView(p =>
            {
                category.Button = MenuAPI.CreateREPOButton(category.Name, () => Select(index), p, default);
                return category.Button.rectTransform;
            }, i == 0 ? 20f : 0f, 0f);
        }

        left.OpenPage(false);
        // Builds the right page for the remembered category once the left page is open.
        Select(selected);
    }

    /// <summary>
    /// Called by the category buttons, by preset application and by All On/All Off; each call
    /// throws away the right page and builds it again.
    /// </summary>
    static void Select(int index)
    {
        selected = index;
        Category category = categories[index];
        // Closes pages added on top, which removes the previous right page before its replacement
        // is created.
        MenuAPI.CloseAllPagesAddedOnTop();

        right = MenuAPI.CreateREPOPopupPage(category.Name, REPOPopupPage.PresetSide.Right, false, false, 2f);
        right.scrollView.scrollSpeed = 3f;
        target = right;
        category.Build();
        // A 10-unit spacer after the last element leaves room at the bottom of the scroll view.
        right.AddElementToScrollView(p => MenuAPI.CreateREPOSpacer(p, default, new Vector2(0f, 10f)).rectTransform, 0f, 0f);
        right.OpenPage(true);
        // Updates button highlights so the newly selected category turns orange.
        RefreshLabels();
    }

    /// <summary>
    /// Rewrites each category button as "Name  state". With several features the state is the count
    /// turned on, for example 2 of 3 gives "2/3". With one feature it is ON or OFF. With none, as
    /// for Presets, it is the active preset's name or "Custom".
    /// </summary>
    static void RefreshLabels()
    {
        // Controls can call this before Open has built any categories; nothing is updated then.
        if (categories == null) return;

        for (int i = 0; i < categories.Count; i++)
        {
            Category category = categories[i];
            // Skips buttons that Open has not created yet.
            if (category.Button == null || category.Button.labelTMP == null) continue;

            ConfigEntry<bool>[] features = category.Features();
            int on = features.Count(f => f.Value);
            string state;
            if (features.Length != 0)
                state = features.Length > 1 ? $"{on}/{features.Length}" : on > 0 ? "ON" : "OFF";
            else
                state = Presets.Active()?.Name ?? "Custom";

            category.Button.labelTMP.text = category.Name + "  <size=70%>" + state + "</size>";
            category.Button.labelTMP.color = i == selected ? Selected : Normal;
        }
    }

    /// <summary>
    /// Adds a bold switch with 8 units of top padding as a header. The children are built after it,
    /// and their visibility follows the switch. A change then runs onChanged and refreshes the
    /// category labels.
    /// </summary>
    static void Section(string name, ConfigEntry<bool> enabled, Action<bool> onChanged, Action<List<RectTransform>> buildChildren)
    {
        List<RectTransform> children = new();
        Toggle(name, enabled, on =>
        {
            SetVisible(children, on);
            onChanged?.Invoke(on);
            RefreshLabels();
        }, true, 8f);
        buildChildren?.Invoke(children);
        // Sets the starting visibility from the stored value, so a section that is off opens
        // collapsed.
        SetVisible(children, enabled.Value);
    }

    /// <summary>
    /// Skips null elements. Elements without a REPOScrollViewElement are left unchanged; only the
    /// scroll view's visibility flag is set.
    /// </summary>
    static void SetVisible(List<RectTransform> elements, bool visible)
    {
        foreach (RectTransform element in elements)
        {
            if (element == null) continue;
            REPOScrollViewElement scrollElement = element.GetComponent<REPOScrollViewElement>();
            if (scrollElement != null) scrollElement.visibility = visible;
        }
    }

    /// <summary>
    /// Adds an ON/OFF toggle that starts at the entry's value. A change writes the entry before
    /// onChanged runs. The returned RectTransform is the one assigned inside the builder delegate.
    /// </summary>
    static RectTransform Toggle(string label, ConfigEntry<bool> entry, Action<bool> onChanged, bool bold, float topPadding = 0f)
    {
        RectTransform result = null;
        target.AddElementToScrollView(p =>
        {
            REPOToggle toggle = MenuAPI.CreateREPOToggle(label, on =>
            {
                entry.Value = on;
                onChanged?.Invoke(on);
            }, p, default, "ON", "OFF", entry.Value);
            // Clears only the Bold bit, so any other font styles stay.
            if (!bold) toggle.labelTMP.fontStyle &= ~FontStyles.Bold;
            result = toggle.rectTransform;
            return result;
        }, topPadding, 0f);
        return result;
    }

    static void Label(string text, float fontSize, float topPadding = 0f)
    {
        target.AddElementToScrollView(p =>
        {
            REPOLabel label = MenuAPI.CreateREPOLabel(text, p, default);
            Wrap(label, fontSize);
            return label.rectTransform;
        }, topPadding, 0f);
    }

    /// <summary>
    /// Width is the target page's mask width minus 20 when the mask is wider than 100, otherwise
    /// 260. Height is the larger of fontSize + 6 and the text's preferred height + 4. For example,
    /// fontSize 16 with a 300-wide mask gives width 280, and a one-line preferred height of 20
    /// gives height max(22, 24) = 24.
    /// </summary>
    static void Wrap(REPOLabel label, float fontSize)
    {
        RectTransform mask = target != null ? target.maskRectTransform : null;
        float width = mask != null && mask.sizeDelta.x > 100f ? mask.sizeDelta.x - 20f : 260f;
        label.labelTMP.fontSize = fontSize;
        label.labelTMP.textWrappingMode = TextWrappingModes.Normal;
        float height = Mathf.Max(fontSize + 6f, label.labelTMP.GetPreferredValues(label.labelTMP.text, width, 0f).y + 4f);
        Vector2 size = new(width, height);
        label.rectTransform.sizeDelta = size;
        label.labelTMP.rectTransform.sizeDelta = size;
    }

    static void Button(string text, Action onClick)
    {
        target.AddElementToScrollView(p => MenuAPI.CreateREPOButton(text, onClick, p, default).rectTransform, 0f, 0f);
    }

    /// <summary>
    /// The starting value is clamped into min..max, so a stored 25 on a 1–20 slider shows as 20;
    /// the entry itself changes only when the slider moves.
    /// </summary>
    static RectTransform IntSlider(string label, string description, ConfigEntry<int> entry, int min, int max, string prefix = "", string postfix = "", Action<int> onChanged = null)
    {
        RectTransform result = null;
        target.AddElementToScrollView(p =>
        {
            REPOSlider slider = MenuAPI.CreateREPOSlider(label, description, (int v) =>
            {
                entry.Value = v;
                onChanged?.Invoke(v);
                RefreshLabels();
            }, p, default, min, max, Mathf.Clamp(entry.Value, min, max), prefix, postfix, REPOSlider.BarBehavior.UpdateWithValue);
            result = slider.rectTransform;
            return result;
        }, 0f, 0f);
        return result;
    }

    /// <summary>
    /// Unlike IntSlider, this has no onChanged hook; a change only writes the entry and refreshes
    /// the labels.
    /// </summary>
    static RectTransform FloatSlider(string label, string description, ConfigEntry<float> entry, float min, float max, string prefix = "x", string postfix = "")
    {
        RectTransform result = null;
        target.AddElementToScrollView(p =>
        {
            REPOSlider slider = MenuAPI.CreateREPOSlider(label, description, (float v) => { entry.Value = v; RefreshLabels(); },
                p, default, min, max, 1, Mathf.Clamp(entry.Value, min, max), prefix, postfix, REPOSlider.BarBehavior.UpdateWithValue);
            result = slider.rectTransform;
            return result;
        }, 0f, 0f);
        return result;
    }

    /// <summary>
    /// Blank or whitespace-only input is ignored, so the old value stays; other input is stored
    /// trimmed, turning "  Rubber Duck " into "Rubber Duck".
    /// </summary>
    static RectTransform TextInput(string label, ConfigEntry<string> entry, string placeholder)
    {
        RectTransform result = null;
        target.AddElementToScrollView(p =>
        {
            REPOInputField input = MenuAPI.CreateREPOInputField(label, v =>
            {
                if (!string.IsNullOrWhiteSpace(v)) entry.Value = v.Trim();
            }, p, default, true, placeholder, entry.Value);
            result = input.rectTransform;
            return result;
        }, 0f, 0f);
        return result;
    }

    /// <summary>
    /// Shows a fraction as a whole percent. A stored 0.25 shows as 25; a stored 0.8 with max 50
    /// shows as 50; moving the slider to 30 stores 0.3.
    /// </summary>
    static RectTransform PercentSlider(string label, string description, ConfigEntry<float> entry, int max = 50)
    {
        RectTransform result = null;
        target.AddElementToScrollView(p =>
        {
            int current = Mathf.Clamp(Mathf.RoundToInt(entry.Value * 100f), 0, max);
            REPOSlider slider = MenuAPI.CreateREPOSlider(label, description, (int v) => { entry.Value = v / 100f; RefreshLabels(); },
                p, default, 0, max, current, "+", "%", REPOSlider.BarBehavior.UpdateWithValue);
            result = slider.rectTransform;
            return result;
        }, 0f, 0f);
        return result;
    }
}
