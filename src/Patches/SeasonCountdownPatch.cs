using System;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Util;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Patches
{
    /// <summary>
    /// The "Show season countdown" toggle in Valheim's own Gameplay settings. It is
    /// cloned from the row of the skip-intro, build-author or tutorials toggle.
    /// </summary>
    public static class SeasonSettings
    {
        private const string RowName = "ClanWars_SeasonCountdown";

        private static Toggle _toggle;
        private static bool   _toldLayout;

        public static void Attach(Valheim.SettingsGui.GameplaySettings tab)
        {
            if (tab == null) return;

            try
            {
                Toggle template = TemplateToggle(tab);
                if (template == null) return;

                // A missing layout is logged only once per session, not on every open of the tab.
                Transform row = RowOf(template);
                if (row == null)
                {
                    if (!_toldLayout)
                        Log.Info("The Gameplay settings tab is not laid out as expected; the season countdown toggle is left out.");
                    _toldLayout = true;
                    return;
                }

                // Valheim keeps the tab alive between opens, so the row may already be
                // there, and copying it again would stack a second row on top.
                Transform existing = row.parent.Find(RowName);
                if (existing != null)
                {
                    // The existing row is re-bound and synced to the saved value, so Save reads
                    // the live toggle.
                    _toggle = existing.GetComponentInChildren<Toggle>(includeInactive: true);
                    if (_toggle != null) _toggle.SetIsOnWithoutNotify(SeasonCountdown.Wanted);
                    return;
                }

                GameObject clone = UnityEngine.Object.Instantiate(row.gameObject, row.parent);
                clone.name = RowName;
                // The clone sits directly below the template row.
                clone.transform.SetSiblingIndex(row.GetSiblingIndex() + 1);

                // Valheim's CreateToggle runs Localize and the toolbox's tooltip
                // scripts on its rows: the first clears the clone's label back to
                // its key, the second answers a hover by asking the game's
                // localisation about a key it was never given (a null action). The
                // copy does not need either.
                foreach (MonoBehaviour script in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (script == null) continue;
                    string kind = script.GetType().Name;
                    // Scripts are matched by type name because neither type is referenced here;
                    // DestroyImmediate removes them before they can run this frame.
                    if (kind == "Localize" || kind.IndexOf("Tooltip", StringComparison.Ordinal) >= 0)
                        UnityEngine.Object.DestroyImmediate(script);
                }

                Toggle toggle = clone.GetComponentInChildren<Toggle>(includeInactive: true);
                if (toggle == null)
                {
                    // A clone with no toggle cannot hold the setting, so it is removed and nothing
                    // is bound.
                    UnityEngine.Object.Destroy(clone);
                    return;
                }

                // The clone's listeners are cleared so changing it does not fire the template's
                // setting; the value is only saved on OK.
                toggle.onValueChanged = new UnityEngine.UI.Toggle.ToggleEvent();
                toggle.SetIsOnWithoutNotify(SeasonCountdown.Wanted);

                TMP_Text label = LabelOf(clone, toggle);
                if (label != null) LocalizationRuntime.SetLocalizedText(label, "Show season countdown");

                Link(template, toggle);
                _toggle = toggle;
            }
            catch (Exception e)
            {
                Log.Warn($"The season countdown toggle could not be added to the Gameplay settings: {e.Message}");
            }
        }

        public static void Save()
        {
            // If the row was never added, the saved value is left as it was.
            if (_toggle == null) return;

            try { SeasonCountdown.Wanted = _toggle.isOn; }
            catch (Exception e) { Log.Warn($"The season countdown setting could not be kept: {e.Message}"); }
        }

        /// <summary>
        /// The fields are tried in order; the first one present supplies the row to copy.
        /// </summary>
        private static readonly string[] TemplateFields =
            { "m_skipIntroCinematic", "m_showBuildPieceAuthor", "m_tutorialsEnabled" };

        private static Toggle TemplateToggle(Valheim.SettingsGui.GameplaySettings tab)
        {
            foreach (string field in TemplateFields)
            {
                Toggle toggle = Traverse.Create(tab).Field(field).GetValue<Toggle>();
                if (toggle != null) return toggle;
            }
            return null;
        }

        /// <summary>the nearest ancestor whose parent lays its children out for us</summary>
        private static Transform RowOf(Toggle toggle)
        {
            Transform node = toggle.transform;
            // Only four levels are climbed, so an unexpected hierarchy ends in null rather than in
            // some distant container.
            for (int hops = 0; node != null && node.parent != null && hops < 4; node = node.parent, hops++)
            {
                if (node.parent.GetComponent<VerticalLayoutGroup>() != null
                    || node.parent.GetComponent<GridLayoutGroup>()   != null)
                    return node;
            }
            return null;
        }

        /// <summary>the row's text that is not the toggle's own field label</summary>
        private static TMP_Text LabelOf(GameObject row, Toggle toggle)
        {
            TMP_Text best = null;
            foreach (TMP_Text text in row.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text == null) continue;
                if (toggle.graphic != null && text.transform.IsChildOf(toggle.graphic.transform)) continue;
                if (toggle.targetGraphic != null && text.transform.IsChildOf(toggle.targetGraphic.transform)) continue;
                // The longest text is taken as the row's label.
                if (best == null || text.text.Length > best.text.Length) best = text;
            }
            return best;
        }

        /// <summary>splice the clone into the template's column, keeping arrow order</summary>
        private static void Link(Selectable above, Selectable added)
        {
            Navigation outer = above.navigation;
            // Automatic navigation already takes in the new row; only explicit links need
            // splicing.
            if (outer.mode != UnityEngine.UI.Navigation.Mode.Explicit) return;

            Selectable below = outer.selectOnDown;

            Navigation mine = added.navigation;
            mine.mode         = UnityEngine.UI.Navigation.Mode.Explicit;
            mine.selectOnUp   = above;
            mine.selectOnDown = below;
            added.navigation  = mine;

            outer.selectOnDown = added;
            above.navigation   = outer;

            if (below == null) return;

            // only the lower neighbour points at us going up; other columns are theirs
            Navigation back = below.navigation;
            // The lower neighbour is relinked only if it pointed up at the template, so other
            // explicit routes are kept.
            if (back.mode == UnityEngine.UI.Navigation.Mode.Explicit && back.selectOnUp == above)
            {
                back.selectOnUp = added;
                below.navigation = back;
            }
        }
    }

    /// <summary>
    /// A postfix on the tab's Initialize adds the row; a prefix on OnOkAsync saves the
    /// toggle before the game tears the tab down. A failed patch leaves the tab
    /// untouched, which is the same as the feature not being there.
    /// </summary>
    public static class SeasonSettingsHooks
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                var tab  = AccessTools.TypeByName("Valheim.SettingsGui.GameplaySettings");
                var init = tab != null ? AccessTools.Method(tab, "Initialize") : null;
                var ok   = tab != null ? AccessTools.Method(tab, "OnOkAsync")  : null;
                // Both methods must exist; one without the other could add the row but never save
                // it.
                if (init == null || ok == null)
                {
                    Log.Warn("Valheim's Gameplay settings are not laid out as Clan Wars expects; the Show season countdown setting is left out and the countdown stays on.");
                    return;
                }

                // The save prefix is patched before the initializer, so the row is never added
                // without its save hook.
                harmony.Patch(ok,
                    prefix: new HarmonyMethod(typeof(SeasonSettingsHooks), nameof(BeforeOk)));
                harmony.Patch(init,
                    postfix: new HarmonyMethod(typeof(SeasonSettingsHooks), nameof(AfterInitialize)));
            }
            catch (Exception e)
            {
                Log.Warn($"The Show season countdown setting could not be added to Valheim's settings: {e.Message}. The countdown stays on.");
            }
        }

        private static void AfterInitialize(Valheim.SettingsGui.GameplaySettings __instance)
            => SeasonSettings.Attach(__instance);

        private static void BeforeOk() => SeasonSettings.Save();
    }
}
