/*
 * Carries out the evrovia_one_hand binding. Once a run has a player, Begin pauses the game, frees
 * the cursor and OnGUI draws a full-screen prompt asking which hand to keep. Key 1 or 3, a button
 * click or a 60-second real-time timeout leads to Choose. Choose unpauses, restores the cursor,
 * disables the other hand and removes one pouch. Separately, a Harmony postfix on
 * Inventory.SwapHands calls SwapHands a second time after every swap while the binding is active.
 * Update starts Begin on its own when a run is under way and the instance is not yet active.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrisaVio
{
    /// <summary>
    /// One Hand: pauses on the first spawn to choose a hand with 1/3 (or a click); ONLY the kept hand stays
    /// usable at runtime by blocking every hand swap. One pouch is removed. Pause uses the real
    /// CL_GameManager pause via PauseState.
    /// </summary>
    internal class OneHandEffect : MonoBehaviour
    {
        /// <summary>
        /// Counted in unscaled seconds, because timeScale can be 0 while the prompt is shown.
        /// </summary>
        private const float ChoiceTimeout = 60f;

        /// <summary>
        /// Assigned in Awake, so it points at the most recently awakened instance.
        /// </summary>
        internal static OneHandEffect Instance;
        /// <summary>
        /// Static and never reset, so the swap-block message is logged only once.
        /// </summary>
        private static bool _loggedSwapBlock;

        private ENT_Player _player;
        private bool _active;
        private bool _choosing;
        private float _deadline;
        private float _nextPauseCheck;
        private GUIStyle _labelStyle;
        private GUIStyle _hintStyle;
        private GUIStyle _buttonStyle;
        private Font _font;
        /// <summary>
        /// Saved in Begin and written back by RestoreCursor, whether the prompt ends through Choose
        /// or through End.
        /// </summary>
        private bool _cursorVisibleBefore;
        private CursorLockMode _cursorLockBefore;
        private static MethodInfo _swapMethod;
        /// <summary>
        /// Re-entrancy guard. It is true while AfterSwap invokes SwapHands itself, so the postfix
        /// on that inner call returns at once instead of recursing.
        /// </summary>
        private static bool _reverting;

        /// <summary>
        /// If SwapHands cannot be found, _swapMethod stays null and no patch is installed, so
        /// swapping stays allowed.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo swap = AccessTools.Method("Inventory:SwapHands");
                if (swap == null)
                {
                    WKLog.Warn("One Hand: Inventory.SwapHands not found.");
                    return;
                }
                _swapMethod = swap;
                MethodInfo postfix = typeof(OneHandEffect).GetMethod("AfterSwap",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(swap, postfix: new HarmonyMethod(postfix));
                WKLog.Info("One Hand: patched Inventory.SwapHands (swap reverted).");
            }
            catch (Exception e)
            {
                WKLog.Warn("One Hand swap patch failed: " + e.Message);
            }
        }

        /// <summary>
        /// Postfix on SwapHands. It calls SwapHands once more on the same inventory, so every
        /// player swap is followed by a second one.
        /// </summary>
        private static void AfterSwap(Inventory __instance)
        {
            if (_reverting || __instance == null || !BindingState.IsActive("evrovia_one_hand"))
            {
                return;
            }
            if (!_loggedSwapBlock)
            {
                _loggedSwapBlock = true;
                WKLog.Info("One Hand: hand swapping is disabled for this run.");
            }
            _reverting = true;
            try
            {
                // An exception from the inner call is swallowed so the original swap is not
                // disturbed. The finally block clears the guard in every case.
                try { _swapMethod.Invoke(__instance, null); } catch { }
            }
            finally
            {
                _reverting = false;
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        internal void Begin(ENT_Player player)
        {
            _player = player;
            // With the binding off or no player, nothing is paused and no prompt is shown.
            _active = BindingState.IsActive("evrovia_one_hand");
            _choosing = false;
            if (!_active || player == null)
            {
                return;
            }
            _choosing = true;
            // Uses unscaled time so the deadline keeps running while the game is paused.
            _deadline = Time.unscaledTime + ChoiceTimeout;
            _cursorVisibleBefore = Cursor.visible;
            _cursorLockBefore = Cursor.lockState;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            PauseState.SetPaused(true);
            WKLog.Info("One Hand: paused for the hand choice (keys 1/3 or click).");
        }

        /// <summary>
        /// Pause and cursor are undone only while a prompt is still open, since Choose has already
        /// restored them otherwise. Clearing _active lets Update call Begin again later.
        /// </summary>
        internal void End()
        {
            if (_choosing)
            {
                PauseState.SetPaused(false);
                RestoreCursor();
            }
            _choosing = false;
            _active = false;
            _player = null;
        }

        private void Update()
        {
            // Late start: the first frame of a run with an existing player triggers Begin if it
            // has not taken effect yet.
            if (!_active && RunContext.InRun && BindingState.IsActive("evrovia_one_hand"))
            {
                ENT_Player found = ENT_Player.GetPlayer();
                if (found != null)
                {
                    Begin(found);
                }
            }
            if (!_choosing)
            {
                return;
            }
            // Every 0.5 real seconds, the pause is applied again if timeScale has risen above 0.01
            // during the prompt.
            if (Time.unscaledTime >= _nextPauseCheck)
            {
                _nextPauseCheck = Time.unscaledTime + 0.5f;
                if (Time.timeScale > 0.01f)
                {
                    PauseState.SetPaused(true);
                }
            }
            // Index 0 keeps the left hand and 1 keeps the right, matching the on-screen text.
            // Returning right after a choice skips the deadline check on that frame.
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1))
            {
                Choose(0);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3))
            {
                Choose(1);
                return;
            }
            // When the timeout expires with no input, the left hand is kept.
            if (Time.unscaledTime >= _deadline)
            {
                Choose(0);
            }
        }

        private void OnGUI()
        {
            if (!_choosing)
            {
                return;
            }
            EnsureStyles();
            // Draws a black full-screen backdrop by tinting whiteTexture. The color is then reset
            // so the text and buttons draw in normal colors.
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            float w = 760f;
            float h = 210f;
            // Centres a 760x210 panel. On a 1920x1080 screen its top-left corner is at (580, 435).
            Rect panel = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            GUI.Label(new Rect(panel.x, panel.y, w, 44f), "Only one hand remains.", _labelStyle);
            GUI.Label(new Rect(panel.x, panel.y + 56f, w, 30f), "Press [1] to keep the LEFT hand, [3] to keep the RIGHT hand.", _hintStyle);
            if (GUI.Button(new Rect(panel.x + 70f, panel.y + 130f, 230f, 48f), "1  Keep LEFT hand", _buttonStyle))
            {
                Choose(0);
            }
            // Placed 300 in from the panel's right edge, which mirrors the left button's 70 offset
            // plus its 230 width.
            if (GUI.Button(new Rect(panel.x + w - 300f, panel.y + 130f, 230f, 48f), "3  Keep RIGHT hand", _buttonStyle))
            {
                Choose(1);
            }
        }

        /// <summary>
        /// Called from OnGUI because GUI.skin is used here. A non-null label style means all three
        /// styles have already been built.
        /// </summary>
        private void EnsureStyles()
        {
            if (_labelStyle != null)
            {
                return;
            }
            _font = FindVanillaFont();
            _labelStyle = new GUIStyle(GUI.skin.label);
            _labelStyle.fontSize = 28;
            _labelStyle.alignment = TextAnchor.MiddleCenter;
            _labelStyle.normal.textColor = Color.white;
            _labelStyle.wordWrap = false;
            if (_font != null)
            {
                _labelStyle.font = _font;
            }
            _hintStyle = new GUIStyle(_labelStyle);
            _hintStyle.fontSize = 20;
            _hintStyle.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            _hintStyle.wordWrap = false;
            _buttonStyle = new GUIStyle(GUI.skin.button);
            _buttonStyle.fontSize = 22;
            if (_font != null)
            {
                _buttonStyle.font = _font;
            }
        }

        /// <summary>
        /// Returns the first loaded font whose lower-cased name contains neither "arial" nor
        /// "legacy". Fonts whose names do match are only remembered, the first one as a fallback.
        /// Returns null if no usable font exists or the search throws, and the styles then keep the
        /// skin's font.
        /// </summary>
        private static Font FindVanillaFont()
        {
            try
            {
                UnityEngine.Object[] fonts = Resources.FindObjectsOfTypeAll(typeof(Font));
                Font fallback = null;
                for (int i = 0; i < fonts.Length; i++)
                {
                    Font f = fonts[i] as Font;
                    if (f == null || string.IsNullOrEmpty(f.name))
                    {
                        continue;
                    }
                    string n = f.name.ToLowerInvariant();
                    if (n.Contains("arial") || n.Contains("legacy"))
                    {
                        if (fallback == null)
                        {
                            fallback = f;
                        }
                        continue;
                    }
                    WKLog.Info("One Hand: using font '" + f.name + "'.");
                    return f;
                }
                if (fallback != null)
                {
                    WKLog.Info("One Hand: only fallback font '" + fallback.name + "' available.");
                }
                return fallback;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The _choosing guard makes a key press and a button click on the same frame take effect
        /// once. Example: keepIndex 1 gives removeIndex 0, so hand 0 is disabled.
        /// </summary>
        private void Choose(int keepIndex)
        {
            if (!_choosing)
            {
                return;
            }
            _choosing = false;
            PauseState.SetPaused(false);
            RestoreCursor();
            int removeIndex = keepIndex == 0 ? 1 : 0;
            DisableHand(removeIndex);
            RemoveOnePouch();
            WKLog.Info("One Hand: kept hand " + keepIndex + ", removed hand " + removeIndex + " and one pouch.");
        }

        private void RestoreCursor()
        {
            Cursor.visible = _cursorVisibleBefore;
            Cursor.lockState = _cursorLockBefore;
        }

        // Removes the last of the player's pouches (dropping its items first). With one pouch or none, falls
        // back to the game's own RemoveExtraPouch().
        private void RemoveOnePouch()
        {
            try
            {
                // Prefers the static Inventory.instance and falls back to the player's inventory.
                Inventory inv = Inventory.instance != null ? Inventory.instance : ENT_Player.GetInventory();
                if (inv == null)
                {
                    WKLog.Warn("One Hand: no inventory, cannot remove a pouch.");
                    return;
                }
                Type t = typeof(Inventory);
                FieldInfo pouchesField = t.GetField("pouches", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                IList pouches = pouchesField == null ? null : pouchesField.GetValue(inv) as IList;
                // In this case the game's own removal is used instead. A logged count of -1 means
                // the pouches field was missing or not a list.
                if (pouches == null || pouches.Count <= 1)
                {
                    inv.RemoveExtraPouch();
                    WKLog.Warn("One Hand: no removable base pouch (count=" + (pouches == null ? -1 : pouches.Count) + ").");
                    return;
                }
                // Example: with three pouches, the one at index 2 is emptied and removed, leaving
                // two. The same object is also taken out of extraPouches if it is listed there.
                object target = pouches[pouches.Count - 1];
                DropPouchItems(target);
                pouches.Remove(target);
                FieldInfo extraPouchesField = t.GetField("extraPouches", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                IList extra = extraPouchesField == null ? null : extraPouchesField.GetValue(inv) as IList;
                if (extra != null)
                {
                    extra.Remove(target);
                }
                MethodInfo updatePouches = t.GetMethod("UpdatePouches", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (updatePouches != null)
                {
                    // Tries UpdatePouches(false) first and, if that call throws, retries with no
                    // arguments.
                    try { updatePouches.Invoke(inv, new object[] { false }); }
                    catch { updatePouches.Invoke(inv, null); }
                }
                WKLog.Info("One Hand: pouch removed, " + pouches.Count + " pouch(es) left.");
            }
            catch (Exception e)
            {
                WKLog.Warn("One Hand: removing a pouch failed: " + e.Message);
            }
        }

        // Drops every Item held in the pouch back into the world before the pouch is removed, so nothing is
        // deleted. Each item is spawned from its own drop object near the pouch's visual.
        private static void DropPouchItems(object pouch)
        {
            try
            {
                if (pouch == null)
                {
                    return;
                }
                Type pouchType = pouch.GetType();
                FieldInfo pouchItemsField = pouchType.GetField("pouchItems", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                IList items = pouchItemsField == null ? null : pouchItemsField.GetValue(pouch) as IList;
                if (items == null)
                {
                    return;
                }
                FieldInfo visualField = pouchType.GetField("pouchVisual", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object visual = visualField == null ? null : visualField.GetValue(pouch);
                Component visualComp = visual as Component;
                // All items share one drop point: the visual's position plus a random offset
                // within 0.3 units. When the pouch has no visual component, the drop point is the
                // world origin.
                Vector3 drop = visualComp == null ? Vector3.zero : visualComp.transform.position + UnityEngine.Random.insideUnitSphere * 0.3f;
                foreach (object o in items)
                {
                    Item item = o as Item;
                    if (item == null)
                    {
                        continue;
                    }
                    MethodInfo getDrop = typeof(Item).GetMethod("GetDropObject",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                        new[] { typeof(bool) }, null);
                    // Items that produce no Item_Object are skipped.
                    Item_Object dropObject = getDrop == null ? null : getDrop.Invoke(item, new object[] { true }) as Item_Object;
                    if (dropObject == null)
                    {
                        continue;
                    }
                    dropObject.gameObject.SetActive(true);
                    dropObject.transform.position = drop;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works on the player's hands array by index. A missing array, an out-of-range index or a
        /// null entry returns with nothing changed. The final step deactivates the hand's
        /// GameObject when the hand is a Component.
        /// </summary>
        private void DisableHand(int index)
        {
            try
            {
                FieldInfo handsField = typeof(ENT_Player).GetField("hands",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Array hands = handsField == null ? null : handsField.GetValue(_player) as Array;
                if (hands == null || index < 0 || index >= hands.Length)
                {
                    return;
                }
                object hand = hands.GetValue(index);
                if (hand == null)
                {
                    return;
                }
                MethodInfo disable = hand.GetType().GetMethod("Disable",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Move whatever item is in this hand out of it BEFORE disabling it, so the carried item is
                // not lost with the hand.
                try
                {
                    Inventory inv = Inventory.instance != null ? Inventory.instance : ENT_Player.GetInventory();
                    MethodInfo moveToInventory = typeof(Inventory).GetMethod("MoveItemFromHandToInventoryScreen",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                        new[] { typeof(Vector3), typeof(int) }, null);
                    if (inv != null && moveToInventory != null && _player != null)
                    {
                        // Passes the player's position and the hand index. A failure here is
                        // ignored so the hand is still disabled.
                        moveToInventory.Invoke(inv, new object[] { _player.transform.position, index });
                    }
                }
                catch
                {
                }
                if (disable != null)
                {
                    disable.Invoke(hand, null);
                }
                // Hide the hand's model and lock its input.
                try
                {
                    Type handType = hand.GetType();
                    FieldInfo modelField = handType.GetField("handModel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    Transform model = modelField == null ? null : modelField.GetValue(hand) as Transform;
                    if (model != null)
                    {
                        model.gameObject.SetActive(false);
                    }
                    FieldInfo canInteractField = handType.GetField("canInteract", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // Each field is set only when it exists and is a bool, so a hand type lacking
                    // these members is left as it is.
                    if (canInteractField != null && canInteractField.FieldType == typeof(bool))
                    {
                        canInteractField.SetValue(hand, false);
                    }
                    FieldInfo moveLockedField = handType.GetField("moveLocked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (moveLockedField != null && moveLockedField.FieldType == typeof(bool))
                    {
                        moveLockedField.SetValue(hand, true);
                    }
                    MethodInfo setCanInteract = handType.GetMethod("SetCanInteract", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (setCanInteract != null)
                    {
                        setCanInteract.Invoke(hand, new object[] { false });
                    }
                }
                catch
                {
                }
                Component handComponent = hand as Component;
                if (handComponent != null)
                {
                    handComponent.gameObject.SetActive(false);
                }
            }
            catch (Exception e)
            {
                WKLog.Warn("One Hand: disabling hand failed: " + e.Message);
            }
        }
    }
}
